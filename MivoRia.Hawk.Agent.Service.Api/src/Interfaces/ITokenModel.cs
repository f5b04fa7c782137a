/*
 * NewApiTokenAccessRequest returns a plain string, while the status and delete operations return
 * IResults.
 */
namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface ITokenModel
    {
        string NewApiTokenAccessRequest(string clientId);
        IResults GetApiTokenStatus(string bearerToken);
        IResults DeleteApiToken(string bearerToken);
    }
}
