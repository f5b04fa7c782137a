/*
 * Exposes test runs over HTTP: listing runs, fetching and deleting a run by execution id, starting
 * a run from a JSON body, and accepting one run instance's result. Every route except the result
 * post passes the caller's bearer token to the tests model and serialises what it returns as JSON.
 * The result post instead relies on the caller's address.
 */
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;
using Nancy;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace MivoRia.Hawk.Agent.Service.Api.NancyModules
{
    public class TestsNancyModule : BaseNancyModule, ITestsNancyModule
    {
        #region Class Properties
        ITestsModel _testsModel { get; set; }
        #endregion
        #region Class Constructor
        public TestsNancyModule(ITestMediator testOrchestrator, ITokenService tokenService, ILoggerWrapper loggerWrapper, ITestsModel testsModel) : base(testOrchestrator, tokenService, loggerWrapper)
        {
            #region Properties
            _testsModel = testsModel;
            #endregion
            #region Routes
            Get["tests"] = _ => base.Response.AsJson(_testsModel.GetTests(GetBearerToken()));
            Get["tests/{testExecutionId:guid}"] = parameters =>
            {
                var results = _testsModel.GetTest(GetBearerToken(), new TestId(parameters.TestExecutionId));
                // Defaults to 200, and the first error carrying an HTTP code overrides it; for
                // example, errors with codes 2 then 404 return 404.
                var statusCode = 200;
                foreach (var err in results.errors)
                {
                    // Only HTTP status codes become the status; the API's own codes 1 to 4 do not.
                    if (err.code >= 100)
                    {
                        statusCode = err.code;
                        break;
                    }
                }
                return base.Response.AsJson<Results>((Results)results, (HttpStatusCode)statusCode);
            };
            Delete["tests/{testExecutionId:guid}"] = parameters => base.Response.AsJson<Results>((Results)_testsModel.DeleteTest(GetBearerToken(), new TestId(parameters.TestExecutionId)));
            Post["tests/async"] = _ =>
            {
                var body = "";
                using (var reader = new StreamReader(Request.Body))
                {
                    body = reader.ReadToEnd();
                }
                // The body must be a flat JSON object such as {"a":"1"}; nested objects make
                // deserialisation throw.
                Dictionary<string, string> values = JsonConvert.DeserializeObject<Dictionary<string, string>>(body);
                return base.Response.AsJson((Results)_testsModel.TestAsync(GetBearerToken(), values));
            };
            Post["tests/result/{testExecutionId:guid}/{testInstance:int}"] = parameters =>
            {
                // Only loopback callers, by name or by IPv4/IPv6 address, may post a result. Any
                // other caller gets 500, and its body is never read.
                string strRemoteAddress = Request.UserHostAddress;

                if (strRemoteAddress == "localhost" ||
                    strRemoteAddress == "127.0.0.1" ||
                    strRemoteAddress == "::1")
                {
                    var body = "";
                    using (var reader = new StreamReader(Request.Body))
                    {
                        body = reader.ReadToEnd();
                    }
                    // The model's return value is sent back as the response directly, without JSON
                    // wrapping.
                    return _testsModel.PostTestResult(new TestId(parameters.testExecutionId), parameters.testInstance, body);
                }

                return HttpStatusCode.InternalServerError;
            };
            #endregion
        }   
        #endregion
    }
}
