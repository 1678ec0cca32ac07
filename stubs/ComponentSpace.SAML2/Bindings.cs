// Stand-in for the ComponentSpace SAML 2.0 library (see Assertions.cs): the HTTP-Redirect and HTTP-Artifact
// bindings, the SOAP artifact resolution and the profiles that use them.
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;

namespace ComponentSpace.SAML2.Bindings
{
  public class HTTPArtifact
  {
    private readonly string _artifact;

    // A SAML artifact of type 0x0004: type code, endpoint index, source ID and message handle, in base64.
    public HTTPArtifact(string artifact)
    {
      var bytes = Convert.FromBase64String(artifact);
      if (bytes.Length != 44 || bytes[0] != 0 || bytes[1] != 4)
        throw new ArgumentException("Not a SAML artifact of type 0x0004: " + artifact);
      _artifact = artifact;
    }

    public override string ToString()
    {
      return _artifact;
    }
  }

  /// <summary>
  /// Only RSA-SHA256 is used here. When Decode is given a key, it rejects any other SigAlg, such as
  /// RSA-SHA1, which ComponentSpace's binding also verifies.
  /// </summary>
  public static class HTTPRedirectBinding
  {
    public const string SigAlg = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

    // The query of the HTTP-Redirect binding: the DEFLATE'd, base64 message and the relay state, and with a key,
    // SigAlg and the RSA-SHA256 Signature over them.
    public static string Encode(string parameter, XmlElement xml, string relayState, AsymmetricAlgorithm signingKey)
    {
      var deflated = new MemoryStream();
      using (var deflate = new DeflateStream(deflated, CompressionMode.Compress))
      {
        var bytes = Encoding.UTF8.GetBytes(xml.OuterXml);
        deflate.Write(bytes, 0, bytes.Length);
      }

      var query = SignedPart(parameter, Convert.ToBase64String(deflated.ToArray()), relayState, signingKey == null ? null : SigAlg);
      if (signingKey == null)
        return query;
      var signature = ((RSA)signingKey).SignData(Encoding.UTF8.GetBytes(query), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
      return query + "&Signature=" + HttpUtility.UrlEncode(Convert.ToBase64String(signature));
    }

    public static XmlElement Decode(NameValueCollection query, string parameter, out string relayState, out bool signed, AsymmetricAlgorithm verificationKey)
    {
      var message = query[parameter];
      if (string.IsNullOrEmpty(message))
        throw new ArgumentException("The HTTP-Redirect binding carries no " + parameter);
      relayState = query["RelayState"];
      signed = query["Signature"] != null;
      if (verificationKey != null)
      {
        if (!signed || query["SigAlg"] != SigAlg)
          throw new CryptographicException("The HTTP-Redirect binding is not signed with " + SigAlg);
        var signedPart = Encoding.UTF8.GetBytes(SignedPart(parameter, message, relayState, SigAlg));
        if (!((RSA)verificationKey).VerifyData(signedPart, Convert.FromBase64String(query["Signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
          throw new CryptographicException("The HTTP-Redirect binding's signature is not valid");
      }

      using (var inflate = new StreamReader(new DeflateStream(new MemoryStream(Convert.FromBase64String(message)), CompressionMode.Decompress)))
      {
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        doc.LoadXml(inflate.ReadToEnd());
        return doc.DocumentElement;
      }
    }

    internal static void Send(HttpResponse response, string url, string parameter, XmlElement xml, string relayState, AsymmetricAlgorithm signingKey)
    {
      response.StatusCode = 302;
      response.RedirectLocation = url + (url.Contains("?") ? "&" : "?") + Encode(parameter, xml, relayState, signingKey);
    }

    private static string SignedPart(string parameter, string message, string relayState, string sigAlg)
    {
      var query = parameter + "=" + HttpUtility.UrlEncode(message);
      if (relayState != null)
        query += "&RelayState=" + HttpUtility.UrlEncode(relayState);
      if (sigAlg != null)
        query += "&SigAlg=" + HttpUtility.UrlEncode(sigAlg);
      return query;
    }
  }
}

namespace ComponentSpace.SAML2.Profiles.SSOBrowser
{
  using ComponentSpace.SAML2.Bindings;

  public static class ServiceProvider
  {
    public static void SendAuthnRequestByHTTPRedirect(HttpResponse response, string url, XmlElement authnRequest, string relayState, AsymmetricAlgorithm signingKey)
    {
      HTTPRedirectBinding.Send(response, url, "SAMLRequest", authnRequest, relayState, signingKey);
    }
  }

  public static class IdentityProvider
  {
    // Takes the SAMLart and RelayState that the identity provider sent back, from the form when posted,
    // else from the query.
    public static void ReceiveArtifactByHTTPArtifact(HttpRequest request, bool post, out HTTPArtifact httpArtifact, out string relayState)
    {
      var values = post ? request.Form : request.QueryString;
      httpArtifact = new HTTPArtifact(values["SAMLart"] ?? throw new ArgumentException("The request carries no SAMLart"));
      relayState = values["RelayState"];
    }
  }
}

namespace ComponentSpace.SAML2.Profiles.SingleLogout
{
  using ComponentSpace.SAML2.Bindings;

  public static class SingleLogoutService
  {
    public static void SendLogoutRequestByHTTPRedirect(HttpResponse response, string url, XmlElement logoutRequest, string relayState, AsymmetricAlgorithm signingKey)
    {
      HTTPRedirectBinding.Send(response, url, "SAMLRequest", logoutRequest, relayState, signingKey);
    }

    public static void SendLogoutResponseByHTTPRedirect(HttpResponse response, string url, XmlElement logoutResponse, string relayState, AsymmetricAlgorithm signingKey)
    {
      HTTPRedirectBinding.Send(response, url, "SAMLResponse", logoutResponse, relayState, signingKey);
    }

    public static void ReceiveLogoutRequestByHTTPRedirect(HttpRequest request, out XmlElement logoutRequest, out string relayState, out bool signed, AsymmetricAlgorithm verificationKey)
    {
      logoutRequest = HTTPRedirectBinding.Decode(request.QueryString, "SAMLRequest", out relayState, out signed, verificationKey);
    }

    public static void ReceiveLogoutResponseByHTTPRedirect(HttpRequest request, out XmlElement logoutResponse, out string relayState, out bool signed, AsymmetricAlgorithm verificationKey)
    {
      logoutResponse = HTTPRedirectBinding.Decode(request.QueryString, "SAMLResponse", out relayState, out signed, verificationKey);
    }
  }
}

namespace ComponentSpace.SAML2.Profiles.ArtifactResolution
{
  public static class ArtifactResolver
  {
    // Posts the message in a SOAP 1.1 envelope and returns the message in the answer's body.
    public static XmlElement SendRequestReceiveResponse(string url, XmlElement request)
    {
      var web = (HttpWebRequest)WebRequest.Create(url);
      web.Method = "POST";
      web.ContentType = "text/xml; charset=utf-8";
      web.Headers["SOAPAction"] = "http://www.oasis-open.org/committees/security";
      var body = Encoding.UTF8.GetBytes(Utility.SAML.SOAPEnvelope(request));
      using (var stream = web.GetRequestStream())
        stream.Write(body, 0, body.Length);

      var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
      using (var answer = web.GetResponse())
        doc.Load(answer.GetResponseStream());
      return Utility.SAML.SOAPBody(doc);
    }
  }
}

namespace ComponentSpace.SAML2.Utility
{
  public static class SAML
  {
    public const string SOAPNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

    // Whether IssueInstant carries milliseconds.
    public static bool MillisecondPrecision { get; set; } = true;

    public static string SOAPEnvelope(XmlElement message)
    {
      return "<soap:Envelope xmlns:soap=\"" + SOAPNamespace + "\"><soap:Body>" + message.OuterXml + "</soap:Body></soap:Envelope>";
    }

    public static XmlElement SOAPBody(XmlDocument envelope)
    {
      var body = (XmlElement)envelope.GetElementsByTagName("Body", SOAPNamespace)[0];
      foreach (XmlNode node in body.ChildNodes)
        if (node is XmlElement message)
          return message;
      throw new ArgumentException("The SOAP body holds no message");
    }
  }
}
