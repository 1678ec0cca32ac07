/*
 * Reads the service's SAML metadata (entity ID, logout and assertion-consumer locations) from a
 * config file in the application root. Every property read reloads and re-parses the file. A
 * per-site file whose name carries the IIS site number is preferred, with the unnumbered file as
 * the fallback; if neither exists an exception names both.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Xml;

namespace ALDEFEN.MinID.Core {
	public static class spMeta {
		private const string filenameFormat = "~/aldefen.minid.spmeta{0}.config";

		public static string EntityID {
			get {
				return GetAttributeValue("EntityDescriptor", "entityID");
			}
		}

		public static string SingleLogoutService {
			get {
				return GetAttributeValue("SingleLogoutService", "Location");
			}
		}

		public static string AssertionConsumerService {
			get {
				return GetAttributeValue("AssertionConsumerService", "Location");
			}
		}

		private static string GetAttributeValue(string nodeName, string attribute) {
			XmlDocument doc = GetDoc();
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("ns", "urn:oasis:names:tc:SAML:2.0:metadata");
			// Takes the first matching element anywhere in the document; if the element or the
			// attribute is missing, the lookup throws NullReferenceException.
			return doc.SelectSingleNode("//ns:" + nodeName, nsmgr).Attributes[attribute].Value;
		}

		private static XmlDocument GetDoc() {
			XmlDocument doc = new XmlDocument();
			string filename = HostingEnvironment.MapPath(string.Format(filenameFormat, GetSiteId()));
			if (filename == null || !File.Exists(filename)) {
				filename = HostingEnvironment.MapPath(string.Format(filenameFormat, string.Empty));
			}
			if (filename == null || !File.Exists(filename)) {
				throw new Exception(string.Format("Could not find {0} or {1}", string.Format(filenameFormat, GetSiteId()), string.Format(filenameFormat, string.Empty)));
			}
			doc.Load(filename);
			return doc;
		}

		private static int GetSiteId() {
			int id = 0;
			try {
				// ApplicationID looks like /LM/W3SVC/3/ROOT; splitting gives LM, W3SVC, 3, ROOT,
				// so index 2 yields 3 and the file becomes ~/aldefen.minid.spmeta3.config.
				string appname = HostingEnvironment.ApplicationID.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries)[2];
				// A non-numeric part or an index error leaves id at 0, giving spmeta0.config
				// before the fallback is tried.
				int.TryParse(appname, out id);
			} catch {
			}
			return id;
		}
	}
}
