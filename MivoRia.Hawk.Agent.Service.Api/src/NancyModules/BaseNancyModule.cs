/*
 * Base for the service's Nancy modules. It keeps the mediator, token service and logger passed up
 * by each derived constructor, answers OPTIONS on any path, and gives derived routes a helper that
 * takes the access token from the Authorization header.
 */
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using System;
using Nancy;

namespace MivoRia.Hawk.Agent.Service.Api.NancyModules
{
    public abstract class BaseNancyModule : NancyModule
    {
        #region Class Properties
        ITestMediator _TestMediator { get; set; }
        ITokenService _TokenService { get; set; }
        protected ILoggerWrapper Logger { get; set; }
        #endregion
        #region Class Constructor
        /// <summary>
        /// Registers a catch-all OPTIONS route answering 202 Accepted, which every derived module
        /// inherits.
        /// </summary>
        public BaseNancyModule(ITestMediator testOrchestrator, ITokenService tokenService, ILoggerWrapper loggerWrapper)
        {
            _TestMediator = testOrchestrator;
            _TokenService = tokenService;
            Logger = loggerWrapper;
            //Default Route
            this.Options["/{catchAll*}"] = _ => new Response() { StatusCode = HttpStatusCode.Accepted };
        }
        #endregion

        protected string GetBearerToken()
        {
            string strReturn = "";
            // Several Authorization values are joined with spaces. A missing header gives an empty
            // string, and so an empty result.
            string strAccessToken = String.Join(" ", Context.Request.Headers[Constants.Authorization]);

            if (!String.IsNullOrEmpty(strAccessToken))
            {
                // Skips as many characters as Constants.Bearer has, plus one separator, and
                // returns the rest unchanged.
                strReturn = strAccessToken.Substring(Constants.Bearer.Length+1);
            }

            return strReturn;
        }
    }
}
