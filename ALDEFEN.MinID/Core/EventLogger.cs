/*
 * Writes the application's event log through Common.Logging, with log4net set to append all levels
 * to the file named by Config.EventLogFileName. SetupLog4Net runs once at startup, called from
 * Validator, before the Log overloads are used. The SAML overloads prefix each entry with the
 * ASP.NET session ID, client address, action, result and SAML session index. On a failed status
 * with debug enabled, they also dump the status details as indented XML.
 */
using System;
using System.Text;
using System.Web;
using System.Xml;
using ComponentSpace.SAML2.Protocols;
using Common.Logging;
using ALDEFEN.MinID.Web.Modules;

namespace ALDEFEN.MinID.Core {
	public static class EventLogger {
		private static readonly ILog log = LogManager.GetCurrentClassLogger();

		public enum Action {
			SSORequestInited,
			SSOResponse,
			SLOResponse,
			SLORequest,
			SLORequestInited
		}

		public enum Result {
			Success,
			Failed
		}

		public static Logger Logger { get; private set; }

		public static void SetupLog4Net() {
			var layout = new log4net.Layout.PatternLayout("%date %-5level %logger - %message%newline");
			var appender = new log4net.Appender.FileAppender {
				File = Config.Instance.EventLogFileName,
				AppendToFile = true,
				Layout = layout
			};
			appender.ActivateOptions();
			log4net.Config.BasicConfigurator.Configure(appender);
			((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.Level = log4net.Core.Level.All;
		}

		/// <summary>
		/// Index {1}, the DateTime.Now argument, is not placed in the text; the layout's %date
		/// prints the time instead.
		/// </summary>
		private const string LogFormat = "[{0}] ({4}) [{2}] [{3}] - SessionIndex: {5} - Message: {6}";

		public static void Log(string message) {
			log.Info(message);
		}

		public static void Log(Action action, Result result, string sessionIndex, string message) {
			var session = Session.NoSession;
			// HttpContext.Current must exist, so this overload works only inside a request; a
			// request without session state is logged as no_session.
			if (HttpContext.Current.Session != null) session = HttpContext.Current.Session.SessionID;
			log.Info(string.Format(LogFormat, session, DateTime.Now, action, result, HttpContext.Current.Request.UserHostAddress, sessionIndex, message));
		}

		public static void Log(Action action, Result result, string sessionIndex, Status status) {
			string message = null;
			if (status != null) {
				message = string.Format("{0} - {1}", status.StatusCode, status.StatusMessage);
			}
			Log(action, result, sessionIndex, message);

			// The details are wrapped in a made-up nodelist root because they may be several
			// sibling nodes and LoadXml needs a single root element; with no details the root is
			// empty.
			if (status != null && result == Result.Failed && log.IsDebugEnabled) {
				var doc = new XmlDocument();
				StringBuilder detailsNodelist = new StringBuilder("<nodelist>");
				if (status.StatusDetail != null && status.StatusDetail.Details != null) {
					foreach (XmlNode node in status.StatusDetail.Details) {
						detailsNodelist.AppendLine(node.OuterXml);
					}
				}
				detailsNodelist.AppendLine("</nodelist>");
				doc.LoadXml(detailsNodelist.ToString());
				log.Debug(string.Format("Detailed status: {0}", doc.DocumentElement.OuterXmlFormatted()));
			}
		}
	}
}
