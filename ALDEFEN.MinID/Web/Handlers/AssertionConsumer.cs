/*
 * HTTP endpoint that resolves a SAML artifact from the request into login arguments and redirects
 * the browser to the returned returnUrl, throwing with the response XML when login did not
 * succeed. A non-empty 'ver' query value instead writes only the assembly's file version.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Web;
using System.Web.SessionState;

namespace ALDEFEN.MinID.Web.Handlers {
	public class AssertionConsumer : IHttpHandler, IRequiresSessionState {
		public void ProcessRequest(HttpContext context) {
			if (!string.IsNullOrEmpty(context.Request.QueryString["ver"])) {
				context.Response.Write(string.Format("Ver: {0}", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion));
			} else {
				ALDEFEN.MinID.Core.AuthenticatedArgs args = ALDEFEN.MinID.AssertionConsumer.Instance.PerformLoginByHTTPArtifact(context.Request);
				if (!args.Success) {
					throw new Exception("Could not get a valid SAMLResponse. SAMLResponse: \n" + args.Xml);
				} else {
					context.Response.Redirect(args.returnUrl);
				}
			}
		}

		public bool IsReusable {
			get {
				return false;
			}
		}
	}
}
