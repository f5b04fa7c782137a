/*
 * Issues bearer tokens to a client whose clientId decodes and verifies against the default shared
 * secret and names this machine, then answers later validity checks for those tokens. CreateToken
 * stores each issued token with its expiry in a static table shared by every TokenService
 * instance. ValidateToken reads that table, and DeleteToken removes entries from it, all under a
 * lock on the table.
 */
using MivoRia.Common.Shared.Core.Utility;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace MivoRia.Hawk.Agent.Service.Api.Servers
{
    public class TokenService : ITokenService
    {
        private ILoggerWrapper        _Logger { get; set; }

        /// <summary>
        /// Keyed by the Base64 bearer text that CreateToken returns. Entries stay here until
        /// DeleteToken removes them, even after they expire.
        /// </summary>
        private static Dictionary<String, IToken>       _TokenTable { get; } = new Dictionary<String, IToken>();

        public TokenService(ILoggerWrapper loggerWrapper)
        {
            _Logger = loggerWrapper;
        }

        /// <summary>
        /// On any failure this returns null, leaves expiresIn at 0 and appends one ErrorEntry with
        /// code 1 to errorAccumulator.
        /// </summary>
        public String CreateToken( IErrorAccumulator    errorAccumulator
                                 , String               clientId
                                 , out Int32            expiresIn
                                 )
        {
            String bearerTokenText = null;
            expiresIn = 0;

            var sharedSecretText = TokenUtility<AgentInfo, AesManaged>.DefaultSharedSecret;
            // Item1 reports success, Item2 carries the failure message and Item3 the decoded
            // AgentInfo.
            var ret = TokenUtility<AgentInfo, AesManaged>.DecodeAndVerify(clientId, sharedSecretText, 256);
            if(ret.Item1)
            {
                var bearerToken = Guid.Empty;
                AgentInfo agentInfo = null;
                DateTime expiryTime = DateTime.MaxValue;

                agentInfo = ret.Item3;
                // Upper-casing both names makes the match case-insensitive.
                if (Environment.MachineName.ToUpper() == agentInfo.MachineName.ToUpper())
                {
                    expiresIn = agentInfo.Lifetime;
                    // For example, a Lifetime of 3600 gives expiresIn 3600 and an expiry one hour
                    // after the current UTC time.
                    expiryTime = DateTime.UtcNow.AddSeconds(agentInfo.Lifetime);
                    bearerToken = Guid.NewGuid();
                    // The 16 GUID bytes encode to a 24-character string, which is both the table
                    // key and the returned token.
                    bearerTokenText = Convert.ToBase64String(bearerToken.ToByteArray());

                    lock (_TokenTable)
                    {
                        _TokenTable.Add(bearerTokenText, new Token()
                        {
                            AgentInfo = agentInfo,
                            BearerToken = bearerToken,
                            ExpiryTime = expiryTime,
                        });
                    }
                }
                else
                {
                    var errorEntry = new ErrorEntry()
                    {
                        code = 1,
                        message = "error: the token is not for this machine. " + String.Format("Environment.MachineName={0} ", Environment.MachineName.ToUpper())
                                                                                + String.Format("agentInfo.MachineName={0}", agentInfo.MachineName.ToUpper()),
                    };
                    _Logger.Error(errorEntry);
                    errorAccumulator.Errors.Add(errorEntry);
                }
            }
            else
            {
                var errorEntry = new ErrorEntry() { code = 1, message = ret.Item2 };
                _Logger.Error(errorEntry);
                errorAccumulator.Errors.Add(errorEntry);
            }

            return bearerTokenText;
        }

        public void DeleteToken(String bearerToken)
        {
            lock (_TokenTable)
            {
                // An unknown token is a no-op rather than an error.
                if(_TokenTable.ContainsKey(bearerToken))
                {
                    _TokenTable.Remove(bearerToken);
                }
            }
        }

        public Boolean ValidateToken(String bearerToken)
        {
            lock (_TokenTable)
            {
                IToken token = null;
                if (_TokenTable.TryGetValue(bearerToken, out token))
                {
                    // The comparison is strict, so a token checked at exactly its ExpiryTime is
                    // already invalid.
                    return DateTime.UtcNow < token.ExpiryTime;
                }
            }
            // Tokens that were never issued, or were deleted, are reported invalid.
            return false;
        }
    }
}
