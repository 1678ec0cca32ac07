namespace ALDEFEN.MinID.Web.Handlers {
	using System.Web;
	using System.Web.SessionState;

	/// <summary>
	/// Lets a page check for an existing login: unauthenticated requests are handed to
	/// Manager.Authenticate, while authenticated ones get JavaScript that, once per session, shows
	/// an alert and reloads the page.
	/// </summary>
	public class CheckSSOLogin : IHttpHandler, IRequiresSessionState {
		public void ProcessRequest(HttpContext context) {
			if (!Manager.Instance.IsAuthenticated()) {
				// Kansje har logget inn i ID-porten?
				Manager.Instance.Authenticate();
			} else {
				context.Response.ContentType = "text/javascript";
				// Har vi allerede refreshet etter ssologin?
				if (!Core.Session.HasRefreshed) {
					// The flag is set before the script is written, so later requests in this
					// session get only a comment line and the page does not reload in a loop.
					Core.Session.HasRefreshed = true;
					context.Response.Write("\r\n" +
					                       "\r\n" +
					                       "alert('Jeg har funnet ut at du er logget inn i Idporten. Siden vil nå lastes på nytt.');" +
					                       "\r\n" +
					                       "window.location = window.location;" +
					                       "\r\n");
				} else {
					context.Response.Write("//user already refreshed");
				}
			}
		}

		public bool IsReusable {
			get { return false; }
		}
	}
}
