/*
 * Program.Start hands AssignHeaders to the host as its AfterRequest handler.
 */
namespace MivoRia.Hawk.Agent.Service.Api.NancyModules
{
    public interface INancyHeaders
    {
        void AssignHeaders(Nancy.NancyContext Context);
    }
}
