/*
 * Builds the view data for a form start page and a PDF page. Index fills ViewBag with the site
 * root, the customer, form and reference ids, URLs and idle timeouts from app settings, and a
 * login state. That state comes either from the domain identity, where an Active Directory display
 * name is looked up, or from a session entry. GetFullSiteRoot rebuilds the base URL from the
 * current request.
 */
using System;
using System.Configuration;
using System.DirectoryServices.AccountManagement;
using System.Web;
using System.Web.Mvc;

namespace Garnoto.Controllers
{
    public class StartController : Controller
    {
        public ActionResult Index(string customerId, string formId = null, string refId = null)
        {
            ViewBag.siteroot = GetFullSiteRoot(true);
            ViewBag.customerId = customerId;

            // Any query string containing "preview" puts the form id in previewId instead of
            // formId, so only one of the two is set.
            if (Request?.Url?.Query.Contains("preview") == true)
                ViewBag.previewId = string.IsNullOrEmpty(formId) ? string.Empty : formId;
            else
                ViewBag.formId = string.IsNullOrEmpty(formId) ? string.Empty : formId;

            ViewBag.refId = string.IsNullOrEmpty(refId) ? string.Empty : refId;

            ViewBag.apiUrl = ConfigurationManager.AppSettings["eDocument.Api.Url"];
            ViewBag.idPortenProfileUrl = ConfigurationManager.AppSettings["idPortenProfileUrl"];

            // A missing setting converts to 0; a non-numeric one throws.
            ViewBag.idleTimeoutMinutes = Convert.ToInt32(ConfigurationManager.AppSettings["idleTimeoutMinutes"]);
            ViewBag.idleTimeoutWarningMinutes = Convert.ToInt32(ConfigurationManager.AppSettings["idleTimeoutWarningMinutes"]);

            if (!ViewBag.apiUrl.EndsWith("/"))
                ViewBag.apiUrl += "/";

            // The value is compared without regard to case, and a missing setting counts as false.
            var isAd = ConfigurationManager.AppSettings["isAd"]?.ToUpperInvariant() == "TRUE";

            if (isAd)
            {
                ViewBag.isLoggedIn = User.Identity.IsAuthenticated.ToString().ToLowerInvariant();

                var userContext = new PrincipalContext(ContextType.Domain);
                // Falls back to the identity name when no directory entry or display name is
                // found.
                var username = User.Identity.Name;

                if (userContext != null)
                {
                    using (userContext)
                    using (var userPrincipal = UserPrincipal.FindByIdentity(userContext, User.Identity.Name))
                        if (userPrincipal != null)
                        {
                            if (!string.IsNullOrEmpty(userPrincipal.DisplayName))
                            {
                                username = userPrincipal.DisplayName;
                            }
                        }
                }

                if (!string.IsNullOrEmpty(username))
                {
                    if (username.Contains("\\"))
                        username = username.Split('\\')[1];

                    ViewBag.username = username;
                }

                ViewBag.isAd = true;
            }
            else
            {
                // Stored as the string "true" or "false", the same as on the directory branch.
                ViewBag.isLoggedIn = (Session["idportenauthargs"] != null).ToString().ToLowerInvariant();

            }

            return View();
        }

        private static string GetFullSiteRoot(bool includeApplicationPath = true)
        {
            var result = System.Web.HttpContext.Current.Request.Url.Scheme + "://" +
                         System.Web.HttpContext.Current.Request.Url.Host + (System.Web.HttpContext.Current.Request.Url.IsDefaultPort ? string.Empty
                             : ":" + System.Web.HttpContext.Current.Request.Url.Port) + (includeApplicationPath
                             ? System.Web.HttpContext.Current.Request.ApplicationPath
                             : null);

            if (result.EndsWith("/"))
                result = result.Remove(result.Length - 1, 1);

            return result;
        }

        public ActionResult Pdf(string customerId, string formId)
        {
            ViewBag.customerId = customerId;
            ViewBag.formId = formId;
            return View();
        }
    }
}
