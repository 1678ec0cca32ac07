/*
 * Keeps SSO state in the ASP.NET session under fixed keys: whether the page has already been
 * reloaded after a login was detected, and the SAML session index.
 */
using System.Web;

namespace ALDEFEN.MinID.Core {
	public static class Session {

		private const string sessionIndexKey = "_syvavan.minid.sessionindex";
		private const string hasRefreshedKey = "_syvavan.minid.hasrefreshed";
		internal const string NoSession = "no_session";

		public static bool HasRefreshed {
			get {
				// Requires session state; a missing key or a non-bool value reads as false.
				return HttpContext.Current.Session[hasRefreshedKey] is bool && (bool)HttpContext.Current.Session[hasRefreshedKey];
			}
			set {
				HttpContext.Current.Session[hasRefreshedKey] = value;
			}
		}

		public static string SessionIndex {
			get {
				// Without session state the getter returns the no_session marker and the setter
				// does nothing; a session with no stored index yields null.
				return HttpContext.Current.Session == null ? NoSession : HttpContext.Current.Session[sessionIndexKey] as string;
			}
			set {
				if (HttpContext.Current.Session == null)
					return;
				HttpContext.Current.Session[sessionIndexKey] = value;
			}
		}
	}
}
