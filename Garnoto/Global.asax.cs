/*
 * At startup, sets up routing and ties the MinID manager's sign-in and sign-out events to one
 * session entry, then calls Validate. Paths to .ashx handlers are kept out of MVC routing.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using ALDEFEN.MinID;

namespace Garnoto
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.IgnoreRoute("{resource}.ashx/{*pathInfo}");
            // For example, / reaches StartController.Index, and /Start alone reaches the same
            // action.
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}", new { controller = "Start", action = "Index" });

            // The start page reads the login that the ID-porten sign-in leaves in the session.
            Manager.Instance.Authenticated += (sender, args) => HttpContext.Current.Session["idportenauthargs"] = args;
            Manager.Instance.SignedOut += (sender, args) => HttpContext.Current.Session.Remove("idportenauthargs");
            Manager.Instance.Validate();
        }
    }
}
