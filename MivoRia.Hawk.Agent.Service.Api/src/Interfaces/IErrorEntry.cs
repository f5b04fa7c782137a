/*
 * Pairs a numeric error code with its message text.
 */
namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface IErrorEntry
    {
        int code { get; set; }
        string message { get; set; }
    }
}
