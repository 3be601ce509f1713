// Replacement for ServiceStack's web host: AppHostBase, its plugins and routes, and the HTTP handler
// factory that Web.config registers. A request to /json/reply/<Request> or to a registered route goes
// to the method of a Service class named after the HTTP verb (Post) that takes that request type; the
// request is bound from the JSON body, the form and the query, the method's request filters
// ([Authenticate], [RequiredRole]) run, and the result is written as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;
using Funq;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;

namespace ServiceStack.ServiceHost
{
    public interface IServiceRoutes
    {
        IServiceRoutes Add<TRequest>(string restPath);
    }
}

// The service imports these namespaces; nothing in them is called.
namespace ServiceStack.Configuration { internal class Placeholder { } }
namespace ServiceStack.ServiceClient.Web { internal class Placeholder { } }
namespace ServiceStack.ServiceInterface.Admin { internal class Placeholder { } }

namespace ServiceStack.ServiceInterface
{
    /// <summary>Base of the classes whose verb-named methods handle requests.</summary>
    public class Service
    {
    }

    public interface IPlugin
    {
        void Register(AppHostBase appHost);
    }

    /// <summary>A filter that runs before a service method it marks; it throws to refuse the request.</summary>
    public abstract class RequestFilterAttribute : Attribute
    {
        internal abstract void Execute(HttpContext context);
    }

    public abstract class AppHostBase
    {
        internal static AppHostBase Instance;
        private readonly Assembly[] assembliesWithServices;
        private List<MethodInfo> serviceMethods;

        /// <summary>Paths that plugins handle themselves, e.g. /auth/basic.</summary>
        internal readonly Dictionary<string, Func<HttpContext, object>> PluginPaths =
            new Dictionary<string, Func<HttpContext, object>>(StringComparer.OrdinalIgnoreCase);

        public Container Container { get; private set; }
        public List<IPlugin> Plugins { get; } = new List<IPlugin>();
        public IServiceRoutes Routes { get; } = new ServiceRoutes();

        protected AppHostBase(string serviceName, params Assembly[] assembliesWithServices)
        {
            this.assembliesWithServices = assembliesWithServices;
        }

        public abstract void Configure(Container container);

        public void Init()
        {
            Instance = this;
            serviceMethods = assembliesWithServices.SelectMany(a => a.GetTypes())
                .Where(t => typeof(Service).IsAssignableFrom(t) && !t.IsAbstract)
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                .Where(m => m.GetParameters().Length == 1).ToList();
            Container = new Container();
            Configure(Container);
            foreach (var plugin in Plugins) plugin.Register(this);
        }

        public static T Resolve<T>()
        {
            return Instance.Container.TryResolve<T>();
        }

        internal Type FindRequestType(string name)
        {
            return serviceMethods.Select(m => m.GetParameters()[0].ParameterType)
                .FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal MethodInfo FindMethod(Type requestType, string verb)
        {
            // Only a method named after the verb is found; ServiceStack would also use a method
            // named Any for every verb.
            return serviceMethods.FirstOrDefault(m => m.GetParameters()[0].ParameterType == requestType
                && string.Equals(m.Name, verb, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal class ServiceRoutes : IServiceRoutes
    {
        private readonly List<KeyValuePair<Type, string[]>> routes = new List<KeyValuePair<Type, string[]>>();

        public IServiceRoutes Add<TRequest>(string restPath)
        {
            routes.Add(new KeyValuePair<Type, string[]>(typeof(TRequest), restPath.Trim('/').Split('/')));
            return this;
        }

        /// <summary>The request type whose route the path matches; its {Name} parts go into values.</summary>
        internal Type Match(string path, IDictionary<string, object> values)
        {
            var parts = path.Trim('/').Split('/');
            foreach (var route in routes.Where(r => r.Value.Length == parts.Length))
            {
                var found = new Dictionary<string, object>();
                for (int i = 0; i < parts.Length && found != null; i++)
                {
                    var part = route.Value[i];
                    if (part.StartsWith("{") && part.EndsWith("}")) found[part.Trim('{', '}')] = HttpUtility.UrlDecode(parts[i]);
                    else if (!string.Equals(part, parts[i], StringComparison.OrdinalIgnoreCase)) found = null;
                }
                if (found == null) continue;
                foreach (var value in found) values[value.Key] = value.Value;
                return route.Key;
            }
            return null;
        }
    }

    /// <summary>An error with its HTTP status.</summary>
    internal class HttpError : Exception
    {
        public readonly int StatusCode;

        public HttpError(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }
    }

    public class ResponseStatus
    {
        public string ErrorCode { get; set; }
        public string Message { get; set; }
    }

    public class ErrorResponse
    {
        public ResponseStatus ResponseStatus { get; set; }
    }
}

namespace ServiceStack.WebHost.Endpoints
{
    /// <summary>The HTTP entry point, registered for every path in Web.config.</summary>
    public class ServiceStackHttpHandlerFactory : IHttpHandlerFactory, IHttpHandler
    {
        public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            return this;
        }

        public void ReleaseHandler(IHttpHandler handler)
        {
        }

        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            object result;
            try
            {
                result = Handle(context);
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                // Only HttpError, ArgumentException and NotImplementedException get their own
                // status here; ServiceStack answers NotSupportedException with 405 and
                // UnauthorizedAccessException with 403, which fall to 500 in this stub.
                var status = e is HttpError error ? error.StatusCode : e is ArgumentException ? 400
                    : e is NotImplementedException ? 405 : 500;
                context.Response.StatusCode = status;
                if (status == 401) context.Response.AddHeader("WWW-Authenticate", "basic realm=\"/auth/basic\"");
                var code = e is HttpError ? ((HttpStatusCode)status).ToString() : e.GetType().Name;
                result = new ErrorResponse { ResponseStatus = new ResponseStatus { ErrorCode = code, Message = e.Message } };
            }
            // Every reply is written as JSON; ServiceStack would choose XML, JSV or another format
            // from the Accept header or a path such as /xml/reply/.
            context.Response.ContentType = "application/json";
            context.Response.Write(new JavaScriptSerializer().Serialize(result));
        }

        private static object Handle(HttpContext context)
        {
            var host = AppHostBase.Instance;
            var path = context.Request.Path.TrimEnd('/');
            if (host.PluginPaths.TryGetValue(path, out var pluginHandler)) return pluginHandler(context);

            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            const string reply = "/json/reply/";
            var requestType = path.StartsWith(reply, StringComparison.OrdinalIgnoreCase)
                ? host.FindRequestType(path.Substring(reply.Length))
                : ((ServiceRoutes)host.Routes).Match(path, values);
            if (requestType == null) throw new HttpError(404, "No service at " + path);

            var method = host.FindMethod(requestType, context.Request.HttpMethod)
                ?? throw new NotImplementedException("Unable to resolve service '" + requestType.Name + "'");
            var request = Bind(context.Request, requestType, values);
            // Only filters on the method run; ServiceStack also applies [Authenticate] and
            // [RequiredRole] placed on the service class, which this stub ignores.
            foreach (RequestFilterAttribute filter in method.GetCustomAttributes(typeof(RequestFilterAttribute), true))
                filter.Execute(context);

            var service = Activator.CreateInstance(method.DeclaringType);
            host.Container.AutoWire(service);
            return method.Invoke(service, new[] { request });
        }

        /// <summary>Fills a request of the type from the query, the form or JSON body, and the route's values.</summary>
        internal static object Bind(HttpRequest request, Type type, Dictionary<string, object> values)
        {
            foreach (string key in request.QueryString) if (key != null) values[key] = request.QueryString[key];
            var contentType = request.ContentType ?? "";
            if (contentType.StartsWith("application/x-www-form-urlencoded") || contentType.StartsWith("multipart/form-data"))
            {
                foreach (string key in request.Form) if (key != null) values[key] = request.Form[key];
            }
            else
            {
                var body = new StreamReader(request.InputStream).ReadToEnd();
                if (body.Trim().Length > 0)
                    foreach (var value in (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(body))
                        values[value.Key] = value.Value;
            }
            return new JavaScriptSerializer().ConvertToType(values, type);
        }
    }
}
