/*
 * Checks the startup configuration: the routes that RouteConfig registers and the global error
 * filter that FilterConfig registers. Both are driven with SiteContext requests and responses.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using IframeMidetec.Controllers;
using Xunit;

namespace IframeMidetec.Tests
{
    [Collection("site")]
    public class StartTests
    {
        [Fact]
        public void RouteConfig_MapsControllerAndActionWithHomeIndexByDefault()
        {
            var routes = new RouteCollection();
            RouteConfig.RegisterRoutes(routes);

            var dmd = routes.GetRouteData(new SiteContext("http://127.0.0.1:8080/Iframe/Dmd"));
            Assert.Equal("Iframe", dmd.Values["controller"]);
            Assert.Equal("Dmd", dmd.Values["action"]);
            Assert.NotNull(typeof(IframeController).GetMethod("Dmd"));

            // The bare root URL has no path segments, so it resolves to the Home/Index defaults.
            var home = routes.GetRouteData(new SiteContext());
            Assert.Equal("Home", home.Values["controller"]);
            Assert.Equal("Index", home.Values["action"]);
            // An .axd path still matches a route, but not one handled by MVC.
            Assert.Null(routes.GetRouteData(new SiteContext("http://127.0.0.1:8080/WebResource.axd/x")).RouteHandler as MvcRouteHandler);
        }

        [Fact]
        public void FilterConfig_TurnsAnActionExceptionIntoTheErrorView()
        {
            var filters = new GlobalFilterCollection();
            FilterConfig.RegisterGlobalFilters(filters);
            // SiteContext reports custom errors as enabled. HandleErrorAttribute acts only when
            // they are enabled.
            var controller = TestSite.Run(new HomeController());
            // The filter takes controller and action names from RouteData to build
            // HandleErrorInfo.
            controller.RouteData.Values["controller"] = "Home";
            controller.RouteData.Values["action"] = "DMD";
            var context = new ExceptionContext(controller.ControllerContext, new InvalidOperationException("falhou"));

            ((IExceptionFilter)filters.Single().Instance).OnException(context);

            var view = Assert.IsType<ViewResult>(context.Result);
            Assert.Equal("Error", view.ViewName);
            Assert.Equal("falhou", ((HandleErrorInfo)view.ViewData.Model).Exception.Message);
            Assert.True(context.ExceptionHandled);
            // SiteResponse starts at 200, so 500 shows that the filter set it.
            Assert.Equal(500, context.HttpContext.Response.StatusCode);
        }
    }
}
