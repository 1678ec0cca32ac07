using Common.Logging;
using System;
using System.Text;
using System.Web;

namespace ALDEFEN.MinID.Web.Modules {
	/// <summary>
	/// IHttpModule that traces requests to the log: at debug level the method, URL and every form
	/// field of each request, and at error level any unhandled exception together with the request
	/// URL.
	/// </summary>
	public class Logger : IHttpModule {
		private static readonly ILog log = LogManager.GetCurrentClassLogger();

		public void Dispose() {
		}

		public void Init(HttpApplication context) {
			context.BeginRequest += context_BeginRequest;
			context.Error += context_Error;
			log.Debug("Module inited");
		}

		private void context_Error(object sender, EventArgs e) {
			HttpApplication application = sender as HttpApplication;
			// Context.Error holds the exception that raised this Error event, so the stack trace
			// is logged with the URL.
			log.Error(string.Format("Error in {0}", HttpContext.Current.Request.Url), application.Context.Error);
		}

		private void context_BeginRequest(object sender, EventArgs e) {
			StringBuilder builder = new StringBuilder();
			// Each form field is added as a new 'name = value' line after the URL.
			foreach (string str in HttpContext.Current.Request.Form.AllKeys) {
				builder.Append(string.Format("\n{0} = {1}", str, HttpContext.Current.Request.Form[str]));
			}
			log.Debug(string.Format("Method {0} for {1} {2}", HttpContext.Current.Request.HttpMethod, HttpContext.Current.Request.Url, builder));
		}
	}
}
