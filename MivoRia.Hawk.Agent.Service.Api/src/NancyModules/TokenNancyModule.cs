/*
 * Issues, inspects and revokes API access tokens. A form post with a client id gets a new token
 * back as plain text. GET and DELETE take the bearer token from the Authorization header and
 * return the token model's answer as JSON.
 */
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using System;
using Nancy;

namespace MivoRia.Hawk.Agent.Service.Api.NancyModules
{
    public class TokenNancyModule : BaseNancyModule, ITokenNancyModule
    {
        #region Class Properties
        ITokenModel _TokenModel { get; set; }
        #endregion
        #region Class Constructor
        public TokenNancyModule(ITestMediator testModerator, ITokenService tokenService, ILoggerWrapper loggerWrapper, ITokenModel tokenModel) : base(testModerator, tokenService, loggerWrapper)
        {
            #region Properties
            _TokenModel = tokenModel;
            #endregion
            #region Routes
            Post["token"] = _ => {
                // The form value is percent-decoded once more, so an id sent in the body as
                // a%2520b reaches the model as "a b".
                string clientId = Uri.UnescapeDataString(Request.Form.client_id);
                string strTokenResponse = _TokenModel.NewApiTokenAccessRequest(clientId);
                return base.Response.AsText(strTokenResponse);
                };
            Get["token"] = _ =>
            {
                // An absent header gives an empty token, which is still passed to the model.
                var accessToken = GetBearerToken();
                return base.Response.AsJson(_TokenModel.GetApiTokenStatus(accessToken));
            };
            Delete["token"] = _ =>
            {
                var accessToken = GetBearerToken();
                return base.Response.AsJson(_TokenModel.DeleteApiToken(accessToken));
            };
            #endregion
        }   
        #endregion
    }
}
