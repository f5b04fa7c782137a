// Stand-in for the Nancy web framework: modules, routes, requests and responses.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using Nancy.Responses;

namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200,
        Created = 201,
        Accepted = 202,
        NoContent = 204,
        BadRequest = 400,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        MethodNotAllowed = 405,
        InternalServerError = 500
    }

    /// <summary>Names looked up without regard to case; a missing name gives null.</summary>
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string name]
        {
            // A missing name gives null here, unlike Nancy, whose dictionary gives a
            // DynamicDictionaryValue with HasValue false.
            get => _values.TryGetValue(name, out object value) ? new DynamicDictionaryValue(value) : null;
            set => _values[name] = value;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }
    }

    /// <summary>A route or form value that converts to Guid, int and string.</summary>
    public class DynamicDictionaryValue : DynamicObject
    {
        /// <summary>
        /// Nancy's value also offers HasValue and converts to bool, long, DateTime and other types,
        /// while this one converts only to string, Guid and int.
        /// </summary>
        public DynamicDictionaryValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public static implicit operator string(DynamicDictionaryValue value) =>
            value?.Value is Guid ? ((Guid)value.Value).ToString("D") : value?.Value?.ToString();

        public static implicit operator Guid(DynamicDictionaryValue value) =>
            value.Value is Guid ? (Guid)value.Value : Guid.Parse(value.Value.ToString());

        public static implicit operator int(DynamicDictionaryValue value) =>
            value.Value is int ? (int)value.Value : int.Parse(value.Value.ToString());

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            if (binder.Type == typeof(string)) { result = (string)this; return true; }
            if (binder.Type == typeof(Guid)) { result = (Guid)this; return true; }
            if (binder.Type == typeof(int)) { result = (int)this; return true; }
            result = Value;
            return binder.Type.IsInstanceOfType(Value);
        }

        public override string ToString() => this;
    }

    public class RequestHeaders
    {
        private readonly Dictionary<string, List<string>> _headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The values of a header; empty when it is absent.</summary>
        public IEnumerable<string> this[string name] =>
            _headers.TryGetValue(name, out List<string> values) ? values : Enumerable.Empty<string>();

        public void Add(string name, string value)
        {
            if (!_headers.TryGetValue(name, out List<string> values))
            {
                _headers[name] = values = new List<string>();
            }
            values.Add(value);
        }
    }

    public class Request
    {
        public Request(string method, string path, RequestHeaders headers, byte[] body, string userHostAddress)
        {
            Method = method;
            Path = path;
            Headers = headers;
            Body = new MemoryStream(body, false);
            UserHostAddress = userHostAddress;
            Form = new DynamicDictionary();
            // The Form is filled only from an application/x-www-form-urlencoded body, whereas
            // Nancy also reads multipart/form-data; this Request also lacks Nancy's Query and
            // Files.
            if (string.Join(" ", headers["Content-Type"]).StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                var form = System.Web.HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
                foreach (string key in form.AllKeys.Where(key => key != null))
                {
                    Form[key] = form[key];
                }
            }
        }

        public string Method { get; }

        public string Path { get; }

        public RequestHeaders Headers { get; }

        public Stream Body { get; }

        public string UserHostAddress { get; }

        public dynamic Form { get; }
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string ContentType { get; set; } = "text/html";

        public Action<Stream> Contents { get; set; } = stream => { };

        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };

        public static implicit operator Response(int statusCode) => new Response { StatusCode = (HttpStatusCode)statusCode };

        public static implicit operator Response(string contents) => new Response { Contents = Write(contents) };

        protected static Action<Stream> Write(string contents) => stream =>
        {
            byte[] bytes = Encoding.UTF8.GetBytes(contents ?? string.Empty);
            stream.Write(bytes, 0, bytes.Length);
        };
    }

    public class NancyContext
    {
        public Request Request { get; set; }

        public Response Response { get; set; }

        public IDictionary<string, object> Items { get; } = new Dictionary<string, object>();
    }

    /// <summary>What a module's Response property offers: the formatting extensions below.</summary>
    public interface IResponseFormatter
    {
    }

    public static class FormatterExtensions
    {
        /// <summary>
        /// IResponseFormatter is empty here, whereas Nancy's carries the context and the
        /// serializers, so both formatting methods ignore the formatter they extend.
        /// </summary>
        public static Response AsJson<TModel>(this IResponseFormatter formatter, TModel model, HttpStatusCode statusCode = HttpStatusCode.OK) =>
            new JsonResponse(model, new DefaultJsonSerializer()) { StatusCode = statusCode };

        public static Response AsText(this IResponseFormatter formatter, string contents) =>
            new Response { ContentType = "text/plain", Contents = stream => ((Response)contents).Contents(stream) };
    }

    public class RouteBuilder
    {
        private readonly string _method;
        private readonly NancyModule _module;

        internal RouteBuilder(string method, NancyModule module)
        {
            _method = method;
            _module = module;
        }

        public Func<dynamic, dynamic> this[string path]
        {
            set => _module.Routes.Add(new Route(_method, path, value));
        }
    }

    public abstract class NancyModule : IResponseFormatter
    {
        /// <summary>
        /// Nancy also offers a constructor taking a module path that prefixes every route, which
        /// this stub lacks.
        /// </summary>
        protected NancyModule()
        {
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
            Put = new RouteBuilder("PUT", this);
            Delete = new RouteBuilder("DELETE", this);
            Options = new RouteBuilder("OPTIONS", this);
        }

        internal List<Route> Routes { get; } = new List<Route>();

        public RouteBuilder Get { get; }

        public RouteBuilder Post { get; }

        public RouteBuilder Put { get; }

        public RouteBuilder Delete { get; }

        public RouteBuilder Options { get; }

        public NancyContext Context { get; set; }

        public Request Request => Context.Request;

        public IResponseFormatter Response => this;
    }

    /// <summary>A path of segments: literals, {name}, {name:guid}, {name:int}, and a greedy {name*}.</summary>
    internal class Route
    {
        private readonly string[] _segments;

        public Route(string method, string path, Func<dynamic, dynamic> action)
        {
            Method = method;
            _segments = path.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            Action = action;
        }

        public string Method { get; }

        public Func<dynamic, dynamic> Action { get; }

        public DynamicDictionary Match(string method, string path)
        {
            if (!string.Equals(method, Method, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string[] parts = path.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var parameters = new DynamicDictionary();
            for (int i = 0; i < _segments.Length; i++)
            {
                string segment = _segments[i];
                bool capture = segment.StartsWith("{") && segment.EndsWith("}");
                if (capture && segment.EndsWith("*}"))
                {
                    parameters[segment.Substring(1, segment.Length - 3)] = string.Join("/", parts.Skip(i));
                    return parameters;
                }
                if (i >= parts.Length)
                {
                    return null;
                }
                string part = Uri.UnescapeDataString(parts[i]);
                if (!capture)
                {
                    if (!string.Equals(segment, part, StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                    continue;
                }
                string[] nameAndType = segment.Substring(1, segment.Length - 2).Split(':');
                object value = part;
                if (nameAndType.Length > 1 && nameAndType[1] == "guid")
                {
                    if (!Guid.TryParse(part, out Guid guid)) { return null; }
                    value = guid;
                }
                else if (nameAndType.Length > 1 && nameAndType[1] == "int")
                {
                    if (!int.TryParse(part, out int number)) { return null; }
                    value = number;
                }
                parameters[nameAndType[0]] = value;
            }
            return parts.Length == _segments.Length ? parameters : null;
        }
    }
}

namespace Nancy.Extensions
{
    public static class ContextExtensions
    {
        internal const string ExceptionKey = "ERROR_EXCEPTION";

        /// <summary>The exception a route threw while handling this request, or null.</summary>
        public static Exception GetException(this NancyContext context) =>
            context.Items.TryGetValue(ExceptionKey, out object exception) ? exception as Exception : null;
    }
}

namespace Nancy.ErrorHandling
{
    public interface IStatusCodeHandler
    {
        bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context);

        void Handle(HttpStatusCode statusCode, NancyContext context);
    }
}

namespace Nancy.Responses
{
    public interface ISerializer
    {
        void Serialize<TModel>(TModel model, Stream outputStream);
    }

    public class DefaultJsonSerializer : ISerializer
    {
        /// <summary>
        /// Serializes with Newtonsoft.Json's default settings, whereas Nancy's
        /// DefaultJsonSerializer uses Nancy's own JSON serializer.
        /// </summary>
        public void Serialize<TModel>(TModel model, Stream outputStream)
        {
            var writer = new StreamWriter(outputStream, new UTF8Encoding(false));
            new Newtonsoft.Json.JsonSerializer().Serialize(writer, model);
            writer.Flush();
        }
    }

    public class JsonResponse : Response
    {
        public JsonResponse(object model, ISerializer serializer)
        {
            ContentType = "application/json; charset=utf-8";
            Contents = stream => serializer.Serialize(model, stream);
        }
    }
}
