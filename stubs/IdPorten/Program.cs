// Stand-in for ID-porten, the sign-in service, which can't be had here: a plain local SAML 2.0 identity
// provider on HttpListener. It reads the SP's metadata and serves, on this machine, SSORedirect (a form
// asking for the user id), ArtifactResolver and IDPSloRedirect.
// Usage: mono IdPorten.exe http://127.0.0.1:8090/ path/to/aldefen.minid.spmeta.config
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web;
using System.Xml;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Bindings;
using ComponentSpace.SAML2.Protocols;
using ComponentSpace.SAML2.Utility;

namespace IdPorten
{
  public static class Program
  {
    private const string EntityID = "idporten-stand-in";
    private const string Success = "urn:oasis:names:tc:SAML:2.0:status:Success";
    /// <summary>
    /// A new key is made at each start. It reaches the SP only as the RSAKeyValue inside each
    /// signature, because Generate gets no certificate. ID-porten signs with the certificate in its
    /// published metadata.
    /// </summary>
    private static readonly RSA Key = new RSACryptoServiceProvider(2048);
    private static readonly Dictionary<string, XmlElement> Responses = new Dictionary<string, XmlElement>();
    /// <summary>
    /// Only one session is held at a time: each new sign-in overwrites _nameId and _sessionIndex,
    /// so a logout started here names only the latest user. ID-porten keeps a session for each
    /// user.
    /// </summary>
    private static string _spLogoutUrl, _nameId, _sessionIndex, _logoutRequestId;
    private static X509Certificate2 _spCertificate;

    public static void Main(string[] args)
    {
      var metadata = new XmlDocument();
      metadata.Load(args[1]);
      _spLogoutUrl = ((XmlElement)metadata.GetElementsByTagName("SingleLogoutService", "urn:oasis:names:tc:SAML:2.0:metadata")[0]).GetAttribute("Location");
      _spCertificate = new X509Certificate2(Convert.FromBase64String(metadata.GetElementsByTagName("X509Certificate", SignedXml.XmlDsigNamespaceUrl)[0].InnerText));
      var listener = new HttpListener();
      listener.Prefixes.Add(args[0]);
      listener.Start();
      Console.WriteLine("ID-porten stand-in for {0} on {1}", metadata.DocumentElement.GetAttribute("entityID"), args[0]);
      while (true)
      {
        var context = listener.GetContext();
        try
        {
          switch (context.Request.Url.AbsolutePath)
          {
            case "/SSORedirect":
              SingleSignOn(context.Request, context.Response);
              break;
            case "/ArtifactResolver":
              ResolveArtifact(context.Request, context.Response);
              break;
            case "/IDPSloRedirect":
              SingleLogout(context.Request, context.Response);
              break;
            default:
              context.Response.StatusCode = 404;
              break;
          }
        }
        catch (Exception e)
        {
          context.Response.StatusCode = 500;
          Write(context.Response, e.ToString());
        }
        context.Response.Close();
      }
    }

    // GET asks for the user id; the form's POST answers the AuthnRequest with an artifact for the Response.
    private static void SingleSignOn(HttpListenerRequest request, HttpListenerResponse response)
    {
      var authnRequest = HTTPRedirectBinding.Decode(request.QueryString, "SAMLRequest", out var relayState, out _, _spCertificate.PublicKey.Key);
      if (request.HttpMethod != "POST")
      {
        Write(response, "<form method=\"post\">User id (uid): <input name=\"uid\"> <button>Log in</button></form>", "text/html");
        return;
      }

      // The typed uid counts as signed in with no proof at all. ID-porten first has the user prove
      // who they are with an electronic ID.
      var uid = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd())["uid"];
      var acsUrl = authnRequest.GetAttribute("AssertionConsumerServiceURL");
      var samlResponse = new SAMLResponse
      {
        InResponseTo = authnRequest.GetAttribute("ID"),
        Issuer = new Issuer(EntityID),
        Destination = acsUrl,
        Status = string.IsNullOrEmpty(uid)
          ? new Status { StatusCode = new StatusCode { Code = "urn:oasis:names:tc:SAML:2.0:status:Responder" }, StatusMessage = new StatusMessage("No user id given") }
          : new Status { StatusCode = new StatusCode { Code = Success } }
      };
      var xml = samlResponse.ToXml();
      if (!string.IsNullOrEmpty(uid))
        xml.AppendChild(xml.OwnerDocument.ImportNode(EncryptedAssertion(uid, authnRequest), true));
      SAMLMessageSignature.Generate(xml, Key, null);

      var artifact = new byte[44];
      artifact[1] = 4;
      new SHA1Managed().ComputeHash(Encoding.UTF8.GetBytes(EntityID)).CopyTo(artifact, 4);
      Array.Copy(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray(), 0, artifact, 24, 20);
      var samlArt = Convert.ToBase64String(artifact);
      Responses[samlArt] = xml;
      response.Redirect(acsUrl + "?SAMLart=" + HttpUtility.UrlEncode(samlArt) + "&RelayState=" + HttpUtility.UrlEncode(relayState));
    }

    // The assertion for a new session of uid, encrypted for the SP's certificate.
    private static XmlElement EncryptedAssertion(string uid, XmlElement authnRequest)
    {
      _nameId = "_" + Guid.NewGuid().ToString("N");
      _sessionIndex = "s" + Guid.NewGuid().ToString("N");
      // SecurityLevel and AuthMethod follow only from whether the request's XML mentions
      // SmartcardPKI anywhere. ID-porten reports the level of the electronic ID the user actually
      // used.
      var smartcard = authnRequest.InnerXml.Contains("SmartcardPKI");
      var attributes = new Dictionary<string, string>
      {
        { "uid", uid },
        { "SecurityLevel", smartcard ? "4" : "3" },
        { "Culture", "nb" },
        { "AuthMethod", smartcard ? "Commfides" : "Minid-PIN" }
      };
      var onBehalfOf = authnRequest.GetElementsByTagName("OnBehalfOf", "https://idporten.difi.no/idporten-extensions");
      if (onBehalfOf.Count > 0)
        attributes["OnBehalfOf"] = onBehalfOf[0].InnerText;

      var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
      var assertion = new XmlDocument();
      assertion.LoadXml(
        "<saml:Assertion xmlns:saml=\"" + SAMLIdentifiers.ASSERTION_NAMESPACE + "\" ID=\"_" + Guid.NewGuid().ToString("N") + "\" Version=\"2.0\" IssueInstant=\"" + now + "\">" +
        "<saml:Issuer>" + EntityID + "</saml:Issuer>" +
        "<saml:Subject><saml:NameID Format=\"urn:oasis:names:tc:SAML:2.0:nameid-format:transient\">" + _nameId + "</saml:NameID></saml:Subject>" +
        "<saml:AuthnStatement AuthnInstant=\"" + now + "\" SessionIndex=\"" + _sessionIndex + "\"><saml:AuthnContext><saml:AuthnContextClassRef>urn:oasis:names:tc:SAML:2.0:ac:classes:" +
        (smartcard ? "SmartcardPKI" : "PasswordProtectedTransport") + "</saml:AuthnContextClassRef></saml:AuthnContext></saml:AuthnStatement>" +
        "<saml:AttributeStatement>" + string.Concat(attributes.Select(a =>
          "<saml:Attribute Name=\"" + a.Key + "\"><saml:AttributeValue>" + SecurityElement.Escape(a.Value) + "</saml:AttributeValue></saml:Attribute>")) +
        "</saml:AttributeStatement></saml:Assertion>");

      var encrypted = new XmlDocument();
      encrypted.LoadXml("<saml:EncryptedAssertion xmlns:saml=\"" + SAMLIdentifiers.ASSERTION_NAMESPACE + "\">" +
                        new EncryptedXml().Encrypt(assertion.DocumentElement, _spCertificate).GetXml().OuterXml + "</saml:EncryptedAssertion>");
      return encrypted.DocumentElement;
    }

    // A SOAP ArtifactResolve gets the ArtifactResponse with the Response kept under the artifact, once.
    private static void ResolveArtifact(HttpListenerRequest request, HttpListenerResponse response)
    {
      var envelope = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
      envelope.Load(request.InputStream);
      var artifactResolve = SAML.SOAPBody(envelope);
      var artifact = artifactResolve.GetElementsByTagName("Artifact", SAMLIdentifiers.PROTOCOL_NAMESPACE)[0].InnerText;
      Responses.TryGetValue(artifact, out var samlResponse);
      Responses.Remove(artifact);
      var artifactResponse = new ArtifactResponse
      {
        InResponseTo = artifactResolve.GetAttribute("ID"),
        Issuer = new Issuer(EntityID),
        Status = new Status { StatusCode = new StatusCode { Code = Success } },
        SAMLMessage = samlResponse
      };
      Write(response, SAML.SOAPEnvelope(artifactResponse.ToXml()), "text/xml");
    }

    // A LogoutRequest gets a LogoutResponse; a LogoutResponse a short page; neither starts a logout here of the
    // latest session.
    private static void SingleLogout(HttpListenerRequest request, HttpListenerResponse response)
    {
      if (request.QueryString["SAMLRequest"] != null)
      {
        var logoutRequest = new LogoutRequest(HTTPRedirectBinding.Decode(request.QueryString, "SAMLRequest", out var relayState, out _, _spCertificate.PublicKey.Key));
        _sessionIndex = null;
        var logoutResponse = new LogoutResponse
        {
          InResponseTo = logoutRequest.ID,
          Issuer = new Issuer(EntityID),
          Destination = _spLogoutUrl,
          Status = new Status { StatusCode = new StatusCode { Code = Success } }
        };
        response.Redirect(_spLogoutUrl + "?" + HTTPRedirectBinding.Encode("SAMLResponse", logoutResponse.ToXml(), relayState, Key));
      }
      else if (request.QueryString["SAMLResponse"] != null)
      {
        var logoutResponse = new LogoutResponse(HTTPRedirectBinding.Decode(request.QueryString, "SAMLResponse", out _, out _, _spCertificate.PublicKey.Key));
        Write(response, logoutResponse.IsSuccess() && logoutResponse.InResponseTo == _logoutRequestId
          ? "Logged out of ID-porten"
          : "Logout failed: " + logoutResponse.Status?.StatusCode);
      }
      else
      {
        var logoutRequest = new LogoutRequest
        {
          Issuer = new Issuer(EntityID),
          Destination = _spLogoutUrl,
          NameID = new NameID(_nameId),
          SessionIndexes = { new SessionIndex(_sessionIndex) }
        };
        _logoutRequestId = logoutRequest.ID;
        response.Redirect(_spLogoutUrl + "?" + HTTPRedirectBinding.Encode("SAMLRequest", logoutRequest.ToXml(), null, Key));
      }
    }

    private static void Write(HttpListenerResponse response, string text, string contentType = "text/plain")
    {
      var bytes = Encoding.UTF8.GetBytes(text);
      response.ContentType = contentType + "; charset=utf-8";
      response.OutputStream.Write(bytes, 0, bytes.Length);
    }
  }
}
