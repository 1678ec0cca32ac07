namespace ALDEFEN.MinID.Web.Handlers {
	using System;
	using System.Collections.Generic;
	using System.Web;
	using System.Web.SessionState;

	/// <summary>
	/// Supports GET only. A request carrying SAMLResponse is passed to LogoutResponseRedirect, and
	/// the browser is sent to the URL it returns. Any other GET starts a logout through
	/// LogoutRequestRedirect, and every other HTTP method throws.
	/// </summary>
	public class SingleLogout : IHttpHandler, IRequiresSessionState {
		public void ProcessRequest(HttpContext context) {
			switch (context.Request.HttpMethod) {
				case "GET":
					// The key being present is enough; an empty SAMLResponse value still takes
					// this branch.
					if (new List<string>(context.Request.QueryString.AllKeys).Contains("SAMLResponse")) {
						context.Response.Redirect(ALDEFEN.MinID.SingleLogout.Instance.LogoutResponseRedirect(context.Request));
						return;
					}
					break;
				default:
					throw new Exception(string.Format("Method '{0}' is not supported", context.Request.HttpMethod));
			}

			ALDEFEN.MinID.SingleLogout.Instance.LogoutRequestRedirect(context.Response, context.Request);
		}

		public bool IsReusable {
			get { return false; }
		}
	}
}
