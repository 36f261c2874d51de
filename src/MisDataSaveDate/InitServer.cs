/*
 * Starts a self-hosted ASP.NET Web API server at the given base address as soon as an InitServer
 * is constructed. Init builds the configuration (open CORS, a JSON-only content negotiator,
 * attribute routes plus a conventional route), then opens the server. The config and server fields
 * hold both for the object's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.SelfHost;

namespace MisDataSaveDate
{
    public class InitServer
    {
        private HttpSelfHostConfiguration config = null;
        private HttpSelfHostServer server = null;
        public InitServer(string Url_WebApi)
        {

            Init(Url_WebApi);
        }
        public void Init(string url)
        {
            config = new HttpSelfHostConfiguration(url);

            // Any origin, header and method is allowed for cross-origin calls.
            config.EnableCors(new System.Web.Http.Cors.EnableCorsAttribute(origins: "*", headers: "*", methods: "*"));
            config.Services.Replace(typeof(IContentNegotiator), new JsonContentNegotiator(new JsonMediaTypeFormatter()));
            // Attribute routing is what exposes the [Route]-decorated actions such as those on
            // IpcController.
            config.MapHttpAttributeRoutes();
            config.Routes.MapHttpRoute(
               name: "API Default",
               routeTemplate: "api/{controller}/{action}/{id}",
               defaults: new { id = RouteParameter.Optional }
               );
            // OpenAsync().Wait() blocks the constructor until the server listens; a failure to
            // open surfaces here as an AggregateException.
            server = new HttpSelfHostServer(config);
            //启动服务
            server.OpenAsync().Wait();

        }


        public class JsonContentNegotiator : IContentNegotiator
        {
            private readonly JsonMediaTypeFormatter _jsonFormatter;

            public JsonContentNegotiator(JsonMediaTypeFormatter formatter)
            {
                _jsonFormatter = formatter;
            }

            /// <summary>
            /// The requested type, the request's Accept header and the offered formatters are all
            /// ignored, so every response is written as application/json.
            /// </summary>
            public ContentNegotiationResult Negotiate(Type type, HttpRequestMessage request, IEnumerable<MediaTypeFormatter> formatters)
            {
                var result = new ContentNegotiationResult(_jsonFormatter, new MediaTypeHeaderValue("application/json"));
                return result;
            }
        }

    }

   


}
