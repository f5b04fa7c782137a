/*
 * Registers GET error, which calls ErrorSimulator.ThrowError; the null return is reached only if
 * that call does not throw.
 */
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;
using Nancy;

namespace MivoRia.Hawk.Agent.Service.Api.NancyModules
{
    public class ErrorNancyModule : BaseNancyModule
    {
        public ErrorNancyModule(ILoggerWrapper loggerWrapper) : base(null, null, loggerWrapper)
        {
            Get["error"] = _ =>
            {
                ErrorSimulator.ThrowError();
                return null;
            };
        }
    }
}
