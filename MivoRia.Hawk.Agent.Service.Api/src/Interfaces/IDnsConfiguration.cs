/*
 * Carries DNS client settings as boolean flags, plus IP addresses held in a single string.
 */
namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface IDnsConfiguration
    {
        bool use_dns_client { get; set; }
        bool has_local_dns_server { get; set; }
        bool use_local_dns_server { get; set; }
        bool use_dhcp_dns_addresses { get; set; }
        string ip_addresses { get; set; }
    }
}
