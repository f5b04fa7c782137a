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
            string origin = string.Join(" ", Context.Request.Headers["Origin"]);
            if (_AllowedOrigins.Contains(origin))
                Context.Response.Headers.Add("Access-Control-Allow-Origin", origin);
            Context.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
            Context.Response.Headers.Add("Access-Control-Allow-Credentials", "true");
            Context.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, x-requested-with, Authorization, Accept, Origin");
            Context.Response.Headers.Add(Constants.HeaderHawkSyntheticNodeVersion, _Version);
        }
    }
}
