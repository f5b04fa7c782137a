/*
 * Turns unhandled exceptions into a uniform JSON 500 response. It logs the exception, adds a
 * generic entry to the request's error accumulator, and replaces the response with a Results body
 * listing those errors. It then adds the CORS and version headers.
 */
using Autofac;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;
using Nancy;
using Nancy.ErrorHandling;
using Nancy.Extensions;
using Nancy.Responses;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MivoRia.Hawk.Agent.Service.Api.NancyModules
{
    public class SimpleInternalErrorHandler : IStatusCodeHandler
    {
        private INancyHeaders _NancyHeaders { get; set; }
        private ILoggerWrapper _Logger { get; set; }

        public SimpleInternalErrorHandler(INancyHeaders nancyHeaders, ILoggerWrapper loggerWrapper)
        {
            _NancyHeaders = nancyHeaders;
            _Logger = loggerWrapper;
        }

        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            // A 500 that has no stored exception is left to other handlers.
            return statusCode == HttpStatusCode.InternalServerError && context.GetException() != null;
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            var exception = context.GetException();

            var error = new ErrorEntry()
            {
                message = "Unhandled exception.",
                code = 500
            };

            _Logger?.Error(() => { return $"Unhandled exception caught by Nancy: {exception?.ToString() ?? "unknown"}"; });

            // The accumulator comes from the request's Autofac scope, so entries other code
            // recorded during the request appear beside this one.
            IErrorAccumulator errorAccumulator = ((ILifetimeScope)context.Items[Constants.RequestContainer]).Resolve<IErrorAccumulator>();

            errorAccumulator.Errors.Add(error);

            Response response = new JsonResponse(new Results { results = new Dictionary<string, object> { { "dictionary", "" } }, errors = errorAccumulator.GetErrors() }, new DefaultJsonSerializer());
            response.StatusCode = HttpStatusCode.InternalServerError;

            context.Response = response;

            // This call must come after context.Response is replaced, because AssignHeaders writes
            // into Context.Response.Headers; called earlier, the headers would land on the
            // discarded response.
            _NancyHeaders.AssignHeaders(context);
        }
    }
}
