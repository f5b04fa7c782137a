/*
 * Declares no members, so implementing it requires nothing of a type.
 */
namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface ITestsNancyModule
    {
    }
}
