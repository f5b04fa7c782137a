// Stand-in for Nancy's self host with its Autofac bootstrapper, on HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Autofac;
using Nancy.ErrorHandling;
using Nancy.Extensions;

namespace Nancy.Hosting.Self
{
    /// <summary>
    /// Serves the modules registered in the container under a base address. Each request gets its
    /// own lifetime scope, stored in the context's items; the modules and status-code handlers are
    /// resolved from it.
    /// </summary>
    public class NancyHost : IDisposable
    {
        /// <summary>The context item that holds the request's lifetime scope.</summary>
        public static readonly string RequestContainerKey = typeof(ILifetimeScope).FullName + "BootstrapperChildContainer";

        private readonly ILifetimeScope _container;
        private readonly Uri _baseUri;
        private readonly HttpListener _listener = new HttpListener();

        public NancyHost(ILifetimeScope container, Uri baseUri)
        {
            _container = container;
            _baseUri = baseUri;
            _listener.Prefixes.Add(baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
        }

        /// <summary>Runs after a route answered without throwing, before the response is sent.</summary>
        public Action<NancyContext> AfterRequest { get; set; }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = nameof(NancyHost) }.Start();
        }

        public void Stop() => _listener.Close();

        public void Dispose() => Stop();

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext listenerContext)
        {
            try
            {
                NancyContext context = Handle(ToRequest(listenerContext.Request));
                Send(context.Response, listenerContext.Response);
            }
            catch (Exception)
            {
                try
                {
                    listenerContext.Response.StatusCode = 500;
                    listenerContext.Response.Close();
                }
                catch (ObjectDisposedException)
                {
                    // The listener has answered this request itself (411 for a POST or PUT with no
                    // body) and closed its response: that answer stays.
                }
            }
        }

        private NancyContext Handle(Request request)
        {
            var context = new NancyContext { Request = request };
            using (ILifetimeScope scope = _container.BeginLifetimeScope())
            {
                context.Items[RequestContainerKey] = scope;
                try
                {
                    context.Response = Dispatch(scope, context);
                    AfterRequest?.Invoke(context);
                }
                catch (Exception ex)
                {
                    context.Items[ContextExtensions.ExceptionKey] = ex;
                    context.Response = HttpStatusCode.InternalServerError;
                }
                IStatusCodeHandler handler = scope.Resolve<IEnumerable<IStatusCodeHandler>>()
                    .FirstOrDefault(h => h.HandlesStatusCode(context.Response.StatusCode, context));
                handler?.Handle(context.Response.StatusCode, context);
            }
            return context;
        }

        private static Response Dispatch(ILifetimeScope scope, NancyContext context)
        {
            // Routes are tried in module order and the first match wins, whereas Nancy itself
            // ranks all matching routes and picks the best-scoring one.
            foreach (NancyModule module in scope.Resolve<IEnumerable<NancyModule>>())
            {
                foreach (Route route in module.Routes)
                {
                    DynamicDictionary parameters = route.Match(context.Request.Method, context.Request.Path);
                    if (parameters != null)
                    {
                        module.Context = context;
                        return ToResponse(route.Action(parameters));
                    }
                }
            }
            return HttpStatusCode.NotFound;
        }

        private static Response ToResponse(object result)
        {
            if (result == null)
            {
                return new Response();
            }
            if (result is Response)
            {
                return (Response)result;
            }
            if (result is HttpStatusCode || result is int)
            {
                return (HttpStatusCode)Convert.ToInt32(result);
            }
            // Any other result is sent as its ToString text, whereas Nancy hands such objects to
            // its response processors for content negotiation, JSON for example.
            return result.ToString();
        }

        private Request ToRequest(HttpListenerRequest request)
        {
            var headers = new RequestHeaders();
            foreach (string name in request.Headers.AllKeys)
            {
                foreach (string value in request.Headers.GetValues(name))
                {
                    headers.Add(name, value);
                }
            }
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            string path = request.Url.AbsolutePath.Substring(Math.Min(_baseUri.AbsolutePath.TrimEnd('/').Length, request.Url.AbsolutePath.Length));
            return new Request(request.HttpMethod, path, headers, body.ToArray(), request.RemoteEndPoint?.Address.ToString());
        }

        private static void Send(Response response, HttpListenerResponse output)
        {
            output.StatusCode = (int)response.StatusCode;
            output.ContentType = response.ContentType;
            foreach (KeyValuePair<string, string> header in response.Headers)
            {
                output.Headers[header.Key] = header.Value;
            }
            var body = new MemoryStream();
            response.Contents(body);
            output.ContentLength64 = body.Length;
            body.Position = 0;
            body.CopyTo(output.OutputStream);
            output.Close();
        }
    }
}
