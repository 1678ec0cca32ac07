/*
 * Completes a SAML sign-in that returns through the HTTP-Artifact binding. The artifact from the
 * request is resolved over a signed back-channel call and the returned response is verified. On
 * success, its encrypted assertion is decrypted and its attributes are copied into an
 * AuthenticatedArgs. The relay state is decoded back into the XML that AuthenticateRequest built,
 * which gives the return URL and the caller's state. The result is kept in Session.SessionIndex
 * and the ASP.NET session before Manager raises Authenticated.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml;
using Common.Logging;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Bindings;
using ComponentSpace.SAML2.Profiles.ArtifactResolution;
using ComponentSpace.SAML2.Profiles.SSOBrowser;
using ComponentSpace.SAML2.Protocols;
using ALDEFEN.MinID.Core;
using Extensions = ALDEFEN.MinID.Core.Extensions;

namespace ALDEFEN.MinID
{
  public class AssertionConsumer
  {
    private static AssertionConsumer _instance;
    private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private AssertionConsumer()
    {
    }

    public static AssertionConsumer Instance
    {
      get { return _instance ?? (_instance = new AssertionConsumer()); }
    }

    public AuthenticatedArgs PerformLoginByHTTPArtifact(HttpRequest request)
    {
      HTTPArtifact httpArtifact;
      string relayState;
      IdentityProvider.ReceiveArtifactByHTTPArtifact(request, false, out httpArtifact, out relayState);

      // The artifact is exchanged for the real response: an ArtifactResolve issued under this
      // entity ID is signed, then posted to ArtifactResolverUrl.
      var artifactResolve = new ArtifactResolve
      {
        Issuer = new Issuer(Config.Instance.EntityID),
        Artifact = new Artifact(httpArtifact.ToString())
      };

      var artifactResolveXml = artifactResolve.ToXml();
      MessageSignature.Sign(artifactResolveXml);

      var artifactResponseXml = ArtifactResolver.SendRequestReceiveResponse(
        Config.Instance.ArtifactResolverUrl, artifactResolveXml);

      log.Debug("ArtifactResponseXml\n" + Extensions.OuterXmlFormatted(artifactResponseXml));

      ArtifactResponse artifactResponse;
      try 
      { 
        artifactResponse = new ArtifactResponse(artifactResponseXml); 
      }
      catch (Exception e)
      {
        // An unparsable reply is rethrown with both the sent and the received XML in the message,
        // keeping the cause as the inner exception.
        throw new Exception(
          Extensions.OuterXmlFormatted(artifactResolveXml) + "\n\n" + 
          Extensions.OuterXmlFormatted(artifactResponseXml), e);
      }

      var samlResponseXml = artifactResponse.SAMLMessage;
      // The embedded SAML response is passed to MessageSignature.Verify before its status is read.
      MessageSignature.Verify(samlResponseXml);
      var samlResponse = new SAMLResponse(samlResponseXml);

      var aargs = new AuthenticatedArgs();

      if (samlResponse.IsSuccess())
      {
        var samlResponsePrivateKey = MessageSignature.GetCertificate().PrivateKey;
        log.Debug(string.Format("Key: \n{0}", samlResponsePrivateKey.ToXmlString(false)));
        // Only the first encrypted assertion is used; if there is none, this is null and the next
        // line throws. It is decrypted with the private key of the certificate that signs outgoing
        // messages.
        var encryptedAssertion = samlResponse.GetEncryptedAssertions().FirstOrDefault();
        log.Debug(string.Format("EncryptedAssertion:\n" + Extensions.OuterXmlFormatted(encryptedAssertion.ToXml())));
        XmlElement assertionXml = encryptedAssertion.DecryptToXml(samlResponsePrivateKey, null);
        log.Debug("Assertion:\n" + Extensions.OuterXmlFormatted(assertionXml));
        var assertion = new SAMLAssertion(assertionXml);
        aargs.Success = true;
        aargs.uid = GetFirstChildValueOfAttributeWithName<string>(assertion, "uid");
        aargs.culture = GetFirstChildValueOfAttributeWithName<string>(assertion, "Culture");
        // A missing or empty SecurityLevel attribute makes the int conversion throw
        // FormatException.
        aargs.securitylevel = GetFirstChildValueOfAttributeWithName<int>(assertion, "SecurityLevel");
        aargs.onBehalfOf = GetFirstChildValueOfAttributeWithName<string>(assertion, "OnBehalfOf");
        aargs.authMethod = GetFirstChildValueOfAttributeWithName<string>(assertion, "AuthMethod");
        // Email wins; epostadresse is read only when Email is absent or empty.
        aargs.email = GetFirstChildValueOfAttributeWithName<string>(assertion, "Email", "epostadresse");
        aargs.mobilePhone = GetFirstChildValueOfAttributeWithName<string>(assertion, "MobilePhone", "mobiltelefonnummer");
        aargs.digitalContactInfoStatus = GetFirstChildValueOfAttributeWithName<string>(assertion, "DigitalContactInfoStatus");
        aargs.Xml = Extensions.OuterXmlFormatted(assertion.ToXml());
        aargs.sessionIndex = assertion.GetAuthenticationStatements()[0].SessionIndex;
        // The decoded text should be <x><r>…</r><_>…</_></x> with URL-encoded values. When the
        // request was sent without relay state the _ element is empty, so RelayState ends up as an
        // empty string rather than null.
        var returnUrlWithRelayState = Manager.Instance.DecodeRelayState(relayState);
        var relayStateDoc = new XmlDocument();
        relayStateDoc.XmlResolver = null;
        relayStateDoc.LoadXml(returnUrlWithRelayState);
        aargs.returnUrl = HttpUtility.UrlDecode(relayStateDoc.SelectSingleNode("//r")?.InnerText);
        var relayStateFromXml = relayStateDoc.SelectSingleNode("//_")?.InnerText;
        if (!string.IsNullOrWhiteSpace(relayStateFromXml))
          relayStateFromXml = HttpUtility.UrlDecode(relayStateFromXml);
        aargs.RelayState = relayStateFromXml;
        Session.SessionIndex = aargs.sessionIndex;
        log.Debug(string.Format(
          "Authentication Success. User: {0} - ReturnUrl: {1} - SessionIndex: {2}", aargs.uid, aargs.returnUrl, Session.SessionIndex));
      }
      else
      {
        Session.SessionIndex = null;
        log.Info(string.Format(
          "Authentication failed. Complete SAMLResponse:\n{0}", Extensions.OuterXmlFormatted(samlResponse.ToXml())));
        aargs.Success = false;
        aargs.Xml = Extensions.OuterXmlFormatted(samlResponse.ToXml());
      }

      EventLogger.Log(EventLogger.Action.SSOResponse, samlResponse.IsSuccess() ? EventLogger.Result.Success : EventLogger.Result.Failed, Session.SessionIndex, samlResponse.Status);
      var httpContext = HttpContext.Current;
      if (httpContext != null && httpContext.Session != null)
      {
        // On failure aargs.Xml holds the whole SAML response, so that is what gets stored.
        httpContext.Session["ALDEFEN.MinID_Assertion"] = aargs.Xml;
      }
      
      // Raised for failed logins as well; handler exceptions are rethrown by Manager, so nothing
      // is returned then.
      Manager.Instance.OnAuthenticated(aargs);
      return aargs;
    }

    internal static T GetFirstChildValueOfAttributeWithName<T>(SAMLAssertion assertion, params string[] names)
    {
      string value = null;
      foreach (string name in names)
      {
        XmlNode node = GetNode(assertion.ToXml(), string.Format("Attribute[@Name='{0}']", name));
        value = node != null ? node.FirstChild.InnerText : string.Empty;
        if (!string.IsNullOrEmpty(value))
        {
          // found a node
          break;
        }
      }

      return (T)Convert.ChangeType(value, typeof(T));
    }

    internal static XmlNode GetNode(XmlElement assertion, string nodeName)
    {
      var doc = new XmlDocument();
      doc.XmlResolver = null;
      // Queries a copy loaded with XmlResolver off, with the saml prefix bound to the assertion
      // namespace; returns the first match anywhere in it, or null.
      doc.LoadXml(assertion.OuterXml);
      var nsmgr = new XmlNamespaceManager(doc.NameTable);
      nsmgr.AddNamespace("saml", SAMLIdentifiers.ASSERTION_NAMESPACE);
      return doc.SelectSingleNode(string.Format("//saml:{0}", nodeName), nsmgr);
    }
  }
}
