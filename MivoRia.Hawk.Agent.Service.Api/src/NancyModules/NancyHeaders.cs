/*
 * Adds CORS and version headers to a Nancy response. The allowed methods, credentials, request
 * headers and version are always sent, while Access-Control-Allow-Origin echoes the request's
 * Origin only when it exactly matches a configured origin.
 */
using Nancy;
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;

namespace MivoRia.Hawk.Agent.Service.Api.NancyModules
{
    public class NancyHeaders : INancyHeaders
    {
        private string _Version { get; set; }

        // Browser origins trusted with the API's responses, from the AllowedOrigins setting
        // (separated by spaces or commas); no other origin is named in Access-Control-Allow-Origin.
        private string[] _AllowedOrigins { get; } = (ConfigurationManager.AppSettings["AllowedOrigins"] ?? "")
            .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

        public NancyHeaders()
        {
            _Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public void AssignHeaders(NancyContext Context)
        {
            // Several Origin values are joined with spaces into one string, which then matches no
            // single configured origin. A missing header joins to an empty string, and
            // RemoveEmptyEntries keeps empty strings out of the allowed list.
            string origin = string.Join(" ", Context.Request.Headers[Constants.Origin]);
            if (_AllowedOrigins.Contains(origin))
                Context.Response.Headers.Add(Constants.HeaderAccessControlAllowOrigin, origin);
            Context.Response.Headers.Add(Constants.HeaderAccessControlAllowMethods, Constants.Methods);
            Context.Response.Headers.Add(Constants.HeaderAccessControlAllowCredentials, Constants.True);
            Context.Response.Headers.Add(Constants.HeaderAccessControlAllowHeaders, Constants.Allowed);
            Context.Response.Headers.Add(Constants.HeaderHawkSyntheticNodeVersion, _Version);
        }
    }
}
