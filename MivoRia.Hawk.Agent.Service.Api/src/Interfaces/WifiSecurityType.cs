/*
 * The members take the default values zero to five, with None as zero, so reordering them changes
 * their numbers.
 */
namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public enum WifiSecurityType
    {
        None,
        Wep,
        WpaPersonal,
        Wpa2Personal,
        WpaEnterprise,
        Wpa2Enterprise
    }
}
