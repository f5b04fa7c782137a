using System;
using System.IO;
using System.Linq;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using Mivoria.Hawk.Agent.Common;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
    /// <summary>
    /// Represents the current DNS configuration.
    /// </summary>
    public partial class DnsConfiguration: IDnsConfiguration
    {
        /// <summary>
        /// Determines whether or not the Hawk DNS client is used.
        /// </summary>
        public bool use_dns_client { get; set; }

        /// <summary>
        /// Determines whether this Hawk installation has DNS server
        /// capability.
        /// </summary>
        public bool has_local_dns_server { get; set; }

        /// <summary>
        /// Determines whether the node is configured to use its own DNS server resolver auth.
        /// </summary>
        public bool use_local_dns_server { get; set; }

        /// <summary>
        /// Determines whether the DNS servers assigned via DHCP are to be used by Hawk.
        /// </summary>
        public bool use_dhcp_dns_addresses { get; set; }

        /// <summary>
        /// Output only.  Lists the IP addresses of the DNS servers Hawk is configured to use.
        /// </summary>
        public string ip_addresses { get; set; }

        /// <summary>
        /// Equality
        /// </summary>
        /// <param name="other"></param>
        /// <returns>True if equal.</returns>
        private bool Equals(IDnsConfiguration other)
        {
            // Null never equals an instance, and the reference check skips the field comparison
            // when both sides are the same object.
            if (other == null) { return false; }
            if (ReferenceEquals(other, this)) { return true; }

            // Address lists compare ignoring case, so "FE80::1" and "fe80::1" count as equal; two
            // null lists also count as equal.
            return (use_dns_client == other.use_dns_client)
                   && (has_local_dns_server == other.has_local_dns_server)
                   && (use_local_dns_server == other.use_local_dns_server)
                   && (use_dhcp_dns_addresses == other.use_dhcp_dns_addresses)
                   && string.Equals(ip_addresses, other.ip_addresses, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Equality
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj == null) { return false; }
            if (ReferenceEquals(this, obj)) { return true; }
            // An exact runtime type match is required, so a derived instance never equals a base
            // instance even when the fields agree.
            if (obj.GetType() != GetType()) { return false; }
            return Equals(obj as DnsConfiguration);
        }

        /// <summary>
        /// Creates a new instance from the current network settings.
        /// </summary>
        /// <returns>A new instance.</returns>
        public static DnsConfiguration FromNetworkSettingsFile()
        {
            // Reads the whole settings file on every call; a missing or unreadable file throws
            // from File.ReadAllText instead of returning null.
            return FromJson(File.ReadAllText(NetworkSettingsConstants.SettingsFilePath));
        }
    }
}
