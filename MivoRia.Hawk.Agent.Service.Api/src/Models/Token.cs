using MivoRia.Common.Shared.Core.Utility;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using System;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
    /// <summary>
    /// Token
    /// </summary>
    public class Token : IToken
    {
        /// <summary>
        /// The agent info.
        /// </summary>
        public AgentInfo AgentInfo { get; set; }

        /// <summary>
        /// The token string.
        /// </summary>
        public Guid BearerToken { get;set; } 

        /// <summary>
        /// When the token expires.
        /// </summary>
        public DateTime ExpiryTime { get; set; }
    }
}
