/*
 * XmlElement helpers that re-parse the element's OuterXml into a fresh document and write it
 * indented, either to a string or to a UTF-8 file.
 */
using System.Xml;
using System.IO;

namespace ALDEFEN.MinID.Core {
	public static class Extensions {
		public static string OuterXmlFormatted(this XmlElement xmlElement) {
			var sb = new StringWriter();
			var tx = new XmlTextWriter(sb);
			tx.Formatting = Formatting.Indented;
			XmlDocument doc = new XmlDocument();
			// Working on a re-parsed copy leaves the caller's element and its owner document
			// untouched.
			doc.LoadXml(xmlElement.OuterXml);
			doc.Save(tx);
			return sb.ToString();
		}

		public static void SaveFormatted(this XmlElement xmlElement, string filename) {
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xmlElement.OuterXml);
			var tx = new XmlTextWriter(filename, System.Text.Encoding.UTF8);
			tx.Formatting = Formatting.Indented;
			doc.Save(tx);
			tx.Close();
		}
	}
}
