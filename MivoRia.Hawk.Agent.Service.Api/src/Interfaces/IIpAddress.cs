/*
 * Holds an IP address string with its prefix length, as in CIDR notation.
 */
namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface IIpAddress
    {
        string address { get; set; }
        int prefix_length { get; set; }
    }
}
