/*
 * Exposes network settings over HTTP as transactions, and every route hands its work to
 * INetworkModel. GET network returns the current settings. POST network/changes deserializes a
 * JSON object from the body and begins a change transaction. GET, DELETE or PUT on
 * network/{changeId} reads, aborts or commits that transaction.
 */
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;
using Nancy;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace MivoRia.Hawk.Agent.Service.Api.NancyModules
{
    public class NetworkNancyModule : BaseNancyModule, INetworkNancyModule
    {
        private INetworkModel _networkModel { get; set; }

        public NetworkNancyModule(ILoggerWrapper loggerWrapper, INetworkModel networkModel) : base(null, null, loggerWrapper)
        {
            _networkModel = networkModel;
            Get["network"] = _ => Response.AsJson(_networkModel.GetNetworkSettings());
            Post["network/changes"] = _ =>
            {
                Dictionary<string, dynamic> changes;
                using (var streamReader = new StreamReader(this.Request.Body))
                {
                    changes = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(streamReader.ReadToEnd());
                }

                // Each model result is cast to Results before it is serialized, and a result of
                // any other type throws InvalidCastException.
                return Response.AsJson((Results)_networkModel.BeginNetworkSettingsChangeTransaction(changes));
            };
            // Because of the guid constraint, a changeId that is not a GUID matches none of these
            // three routes.
            Get["network/{changeId:guid}"] = parameters => Response.AsJson((Results)_networkModel.GetNetworkChangeTransactionSettings(parameters.changeId));
            Delete["network/{changeId:guid}"] = parameters => Response.AsJson((Results)_networkModel.AbortNetworkSettingsChangeTransaction(parameters.changeId));
            Put["network/{changeId:guid}"] = parameters => Response.AsJson((Results)_networkModel.CommitNetworkSettingsChangeTransaction(parameters.changeId));
        }
    }
}
