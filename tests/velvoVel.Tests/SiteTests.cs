using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Newtonsoft.Json.Linq;
using velvoVel.Controllers;
using Xunit;

namespace velvoVel.Tests
{
    [Collection("StandIns")]
    public class SiteTests
    {
        /// <summary>
        /// RouteCollection.GetRouteData builds the incoming virtual path from these two members
        /// only. "~/" followed by an empty PathInfo is the site root.
        /// </summary>
        class RootRequest : HttpRequestBase
        {
            public override string AppRelativeCurrentExecutionFilePath { get { return "~/"; } }
            public override string PathInfo { get { return ""; } }
        }

        class RootContext : HttpContextBase
        {
            public override HttpRequestBase Request { get { return new RootRequest(); } }
        }

        [Fact]
        public void HomePageIsServedAtTheRoot()
        {
            RouteCollection routes = new RouteCollection();
            RouteConfig.RegisterRoutes(routes);
            // The matched path is empty, so the controller and action asserted below can only come
            // from the matching route's defaults.
            RouteData route = routes.GetRouteData(new RootContext());
            Assert.Equal("Home", route.Values["controller"]);
            Assert.Equal("Index", route.Values["action"]);

            // The action is called directly, so only the ViewBag title it sets is checked; the
            // view itself is never rendered.
            ViewResult result = (ViewResult)new HomeController().Index();
            Assert.Equal("Home Page", (string)result.ViewBag.Title);
        }

        [Fact]
        public void ValuesApiAnswersAsTheSampleController()
        {
            // Both sides go through JArray so the comparison ignores formatting differences in the
            // serialized JSON.
            Assert.Equal(new JArray("value1", "value2").ToString(), JArray.Parse(Api.Send(HttpMethod.Get, "api/values").Content.ReadAsStringAsync().Result).ToString());
            Assert.Equal("\"value\"", Api.Send(HttpMethod.Get, "api/values/5").Content.ReadAsStringAsync().Result);
            // A string body is sent unchanged, so "\"v\"" reaches the API as a JSON string
            // literal.
            Assert.Equal(HttpStatusCode.NoContent, Api.Send(HttpMethod.Post, "api/values", "\"v\"").StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, Api.Send(HttpMethod.Put, "api/values/5", "\"v\"").StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, Api.Send(HttpMethod.Delete, "api/values/5").StatusCode);
        }
    }
}
