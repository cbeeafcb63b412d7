/*
 * Adds the default Web API route, api/{controller}/{id}, in which the id segment may be omitted.
 */
using System.Web;
using System.Web.Http;

namespace Flower
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
