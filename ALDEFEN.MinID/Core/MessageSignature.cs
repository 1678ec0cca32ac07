/*
 * Loads the service's X.509 certificate and signs, strips and verifies enveloped XML signatures on
 * SAML messages. GetCertificate loads the certificate once and caches it in a static field that
 * every signing method reads. When a thumbprint is configured it searches the LocalMachine and
 * then the CurrentUser personal store; otherwise it opens a password-protected certificate file.
 * Sign hands the work to the SAML library, GetSignature builds an exclusive-C14N signature itself
 * and returns it without inserting it, and Verify checks a signature that is already present.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using ComponentSpace.SAML2.Protocols;
using Common.Logging;

namespace ALDEFEN.MinID.Core {
	public class MessageSignature {
		private static readonly ILog Log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Null until the first successful load; after that the config is not read again for the
		/// life of the process.
		/// </summary>
		private static X509Certificate2 _certificate;

		private MessageSignature() {
		}

		public static X509Certificate2 GetCertificate() {
			try {
				var cert = _certificate;

				if (cert == null) {
					// A thumbprint takes precedence when both it and a file name are set;
					// MachineKeySet keeps the imported private key in the machine key store rather
					// than a user profile.
					cert = !string.IsNullOrEmpty(Config.Instance.CertificateThumbprint)
					       	? FindCertificate(Config.Instance.CertificateThumbprint, false)
					       	: new X509Certificate2(Config.Instance.CertificateFileName, Config.Instance.CertificatePassword, X509KeyStorageFlags.MachineKeySet);

					_certificate = cert;
				}

				if (cert == null) {
					throw new Exception("Certificate is null");
				}

				return cert;
			} catch (Exception e) {
				var msg = "Could not load/create X509Certificate2: " + Config.Instance.CertificateThumbprint + "/" + Config.Instance.CertificateFileName;
				throw new Exception(msg, e);
			}
		}

		private static X509Certificate2 FindCertificate(string thumbprint, bool allowNull) {
			if (string.IsNullOrEmpty(thumbprint))
				return null;

			var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadOnly);
			var certs = store.Certificates.Cast<X509Certificate2>();
			// Thumbprint comparison ignores case, and certificates with a null thumbprint never
			// match.
			var certFound = certs.FirstOrDefault(a => a.Thumbprint?.Equals(thumbprint, StringComparison.CurrentCultureIgnoreCase) ?? false);
			store.Close();

			// The CurrentUser store is searched only when LocalMachine has no match.
			if (certFound == null) {
				store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				store.Open(OpenFlags.ReadOnly);
				certs = store.Certificates.Cast<X509Certificate2>();
				certFound = certs.FirstOrDefault(a => a.Thumbprint?.Equals(thumbprint, StringComparison.CurrentCultureIgnoreCase) ?? false);
			}

			// GetCertificate passes allowNull false, so a missing certificate throws here rather
			// than returning null.
			if (certFound == null && !allowNull) {
				throw new Exception("Could not find certificate, thumbprint: " + thumbprint);
			}

			return certFound;
		}

		public static void Sign(XmlElement xmlElement) {
			X509Certificate2 certificate = GetCertificate();
			SAMLMessageSignature.Generate(xmlElement, certificate.PrivateKey, certificate);
		}

		/// <summary>
		/// Looks only at direct children, matching on local name and the XML-DSig namespace URI so
		/// that any prefix is accepted.
		/// </summary>
		public static XmlElement GetSignatureElement(XmlElement xmlElement) {
			return
				(XmlElement)
				xmlElement.SelectSingleNode("*[local-name(.) = 'Signature' and namespace-uri(.) = 'http://www.w3.org/2000/09/xmldsig#']");
		}

		public static void RemoveSignature(XmlElement xmlElement) {
			XmlElement signatureEl = GetSignatureElement(xmlElement);
			if (signatureEl != null) {
				xmlElement.RemoveChild(signatureEl);
			}
		}

		public static XmlElement GetSignature(XmlElement xmlElement) {
			// The reference is built as '#' plus this ID attribute, so the signature covers the
			// element that carries this ID.
			var id = xmlElement.GetAttribute("ID");
			var signKey = GetCertificate().PrivateKey;
			var keyInfo = new KeyInfo();
			keyInfo.AddClause(new KeyInfoX509Data(GetCertificate()));

			var signedXml = new SignedXml(xmlElement);

			// Exclusive canonicalization treats these prefixes inclusively, so their namespace
			// declarations are signed even where they are not visibly used.
			string inclusiveNamespacesPrefixList = "#default samlp saml ds xs xsi";

			XmlElement signedElement;
			try {
				// Strips any existing Signature child from the caller's element before signing;
				// that change stays even if signing then fails.
				RemoveSignature(xmlElement);
				signedXml.SigningKey = signKey;
				signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
				var reference = new Reference();
				reference.Uri = "#" + id;
				reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
				var c14t = new XmlDsigExcC14NTransform();
				if (!string.IsNullOrEmpty(inclusiveNamespacesPrefixList)) {
					c14t.InclusiveNamespacesPrefixList = inclusiveNamespacesPrefixList;
				}
				reference.AddTransform(c14t);
				signedXml.AddReference(reference);
				signedXml.KeyInfo = keyInfo;
				signedXml.ComputeSignature();
				// GetXml returns only the Signature element; placing it inside the signed element
				// is left to the caller.
				signedElement = signedXml.GetXml();
			} catch (Exception expn) {
				throw new Exception("Failed to generate XML signature.", expn);
			}
			return signedElement;
		}

		public static void Verify(XmlElement xmlElement) {
			XmlElement signatureEl = GetSignatureElement(xmlElement);
			// An unsigned element returns without error; only a signature that is present but
			// fails CheckSignature throws.
			if (signatureEl == null) {
				return;
			}

			var signedXml = new SignedXml(xmlElement);
			signedXml.LoadXml(signatureEl);
			if (!signedXml.CheckSignature()) {
				throw new Exception("The XML signature of " + xmlElement.LocalName + " is not valid.");
			}
		}
	}
}
