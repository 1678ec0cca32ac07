// Stand-in for the ComponentSpace SAML 2.0 library (see Assertions.cs): the protocol messages, built as
// SAML XML and read back from it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Utility;

namespace ComponentSpace.SAML2.Protocols
{
  public abstract class ProtocolMessage
  {
    private readonly XmlElement _xml;

    protected ProtocolMessage()
    {
      ID = "_" + Guid.NewGuid().ToString("N");
      IssueInstant = DateTime.UtcNow;
    }

    protected ProtocolMessage(XmlElement xml)
    {
      _xml = xml;
      ID = xml.GetAttribute("ID");
      IssueInstant = XmlConvert.ToDateTime(xml.GetAttribute("IssueInstant"), XmlDateTimeSerializationMode.Utc);
      Destination = xml.GetAttribute("Destination");
      var issuer = Child(xml, "Issuer", SAMLIdentifiers.ASSERTION_NAMESPACE);
      Issuer = issuer == null ? null : new Issuer(issuer.InnerText);
    }

    public string ID { get; set; }
    public DateTime IssueInstant { get; set; }
    public string Destination { get; set; }
    public Issuer Issuer { get; set; }

    // A message read from XML gives back that XML; a new one is built anew at each call.
    public XmlElement ToXml()
    {
      // Properties changed after reading from XML are not reflected: the stored element comes back
      // as it was read. ComponentSpace instead builds the element from the properties.
      if (_xml != null)
        return _xml;
      var doc = new XmlDocument { PreserveWhitespace = true };
      var xml = (XmlElement)doc.AppendChild(doc.CreateElement("samlp", GetType().Name.Replace("SAML", ""), SAMLIdentifiers.PROTOCOL_NAMESPACE));
      xml.SetAttribute("xmlns:saml", SAMLIdentifiers.ASSERTION_NAMESPACE);
      xml.SetAttribute("ID", ID);
      xml.SetAttribute("Version", "2.0");
      xml.SetAttribute("IssueInstant", IssueInstant.ToUniversalTime().ToString(SAML.MillisecondPrecision ? "yyyy-MM-ddTHH:mm:ss.fffZ" : "yyyy-MM-ddTHH:mm:ssZ"));
      if (!string.IsNullOrEmpty(Destination))
        xml.SetAttribute("Destination", Destination);
      Issuer?.ToXml(xml);
      AddContent(xml);
      return xml;
    }

    protected abstract void AddContent(XmlElement xml);

    internal static XmlElement Child(XmlElement xml, string name, string ns = SAMLIdentifiers.PROTOCOL_NAMESPACE)
    {
      return xml.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == name && e.NamespaceURI == ns);
    }

    internal static XmlElement Add(XmlElement parent, string name, string text = null, string prefix = "samlp")
    {
      var ns = prefix == "saml" ? SAMLIdentifiers.ASSERTION_NAMESPACE : SAMLIdentifiers.PROTOCOL_NAMESPACE;
      var element = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(prefix, name, ns));
      if (text != null)
        element.InnerText = text;
      return element;
    }
  }

  public abstract class StatusResponse : ProtocolMessage
  {
    protected StatusResponse()
    {
    }

    protected StatusResponse(XmlElement xml) : base(xml)
    {
      InResponseTo = xml.GetAttribute("InResponseTo");
      var status = Child(xml, "Status");
      if (status != null)
        Status = new Status(status);
    }

    public string InResponseTo { get; set; }
    public Status Status { get; set; }

    public bool IsSuccess()
    {
      return Status?.StatusCode?.Code == "urn:oasis:names:tc:SAML:2.0:status:Success";
    }

    protected override void AddContent(XmlElement xml)
    {
      if (!string.IsNullOrEmpty(InResponseTo))
        xml.SetAttribute("InResponseTo", InResponseTo);
      Status?.ToXml(xml);
    }
  }

  public class Status
  {
    public Status()
    {
    }

    internal Status(XmlElement xml)
    {
      StatusCode = new StatusCode { Code = ProtocolMessage.Child(xml, "StatusCode")?.GetAttribute("Value") };
      var message = ProtocolMessage.Child(xml, "StatusMessage");
      if (message != null)
        StatusMessage = new StatusMessage(message.InnerText);
      var detail = ProtocolMessage.Child(xml, "StatusDetail");
      if (detail != null)
        StatusDetail = new StatusDetail { Details = detail.ChildNodes.Cast<XmlNode>().ToList() };
    }

    public StatusCode StatusCode { get; set; }
    public StatusMessage StatusMessage { get; set; }
    public StatusDetail StatusDetail { get; set; }

    /// <summary>
    /// StatusDetail is never written here, though the constructor reads it. ComponentSpace writes
    /// out each part of a Status that is set.
    /// </summary>
    internal void ToXml(XmlElement parent)
    {
      var status = ProtocolMessage.Add(parent, "Status");
      ProtocolMessage.Add(status, "StatusCode").SetAttribute("Value", StatusCode.Code);
      if (StatusMessage != null)
        ProtocolMessage.Add(status, "StatusMessage", StatusMessage.Message);
    }
  }

  public class StatusCode
  {
    public string Code { get; set; }

    public override string ToString()
    {
      return Code;
    }
  }

  public class StatusMessage
  {
    public StatusMessage(string message)
    {
      Message = message;
    }

    public string Message { get; set; }

    public override string ToString()
    {
      return Message;
    }
  }

  public class StatusDetail
  {
    public List<XmlNode> Details { get; set; }
  }

  public class NameIDPolicy
  {
    public NameIDPolicy(string format, string spNameQualifier, bool allowCreate)
    {
      Format = format;
      SPNameQualifier = spNameQualifier;
      AllowCreate = allowCreate;
    }

    public string Format { get; set; }
    public string SPNameQualifier { get; set; }
    public bool AllowCreate { get; set; }
  }

  public class RequestedAuthnContext
  {
    public List<AuthnContextClassRef> AuthenticationContexts { get; set; }
    public string Comparison { get; set; }
  }

  public class Extensions
  {
    public Extensions(XmlElement xml)
    {
      Xml = xml;
    }

    public XmlElement Xml { get; set; }
  }

  public class AuthnRequest : ProtocolMessage
  {
    public bool IsPassive { get; set; }
    public bool ForceAuthn { get; set; }
    public NameIDPolicy NameIDPolicy { get; set; }
    public string ProtocolBinding { get; set; }
    public string AssertionConsumerServiceURL { get; set; }
    public RequestedAuthnContext RequestedAuthnContext { get; set; }
    public Extensions Extensions { get; set; }

    protected override void AddContent(XmlElement xml)
    {
      xml.SetAttribute("IsPassive", XmlConvert.ToString(IsPassive));
      xml.SetAttribute("ForceAuthn", XmlConvert.ToString(ForceAuthn));
      if (ProtocolBinding != null)
        xml.SetAttribute("ProtocolBinding", ProtocolBinding);
      if (AssertionConsumerServiceURL != null)
        xml.SetAttribute("AssertionConsumerServiceURL", AssertionConsumerServiceURL);
      if (Extensions != null)
        xml.AppendChild(xml.OwnerDocument.ImportNode(Extensions.Xml, true));
      if (NameIDPolicy != null)
      {
        var policy = Add(xml, "NameIDPolicy");
        policy.SetAttribute("Format", NameIDPolicy.Format);
        policy.SetAttribute("SPNameQualifier", NameIDPolicy.SPNameQualifier);
        policy.SetAttribute("AllowCreate", XmlConvert.ToString(NameIDPolicy.AllowCreate));
      }
      if (RequestedAuthnContext != null)
      {
        var context = Add(xml, "RequestedAuthnContext");
        context.SetAttribute("Comparison", RequestedAuthnContext.Comparison);
        foreach (var classRef in RequestedAuthnContext.AuthenticationContexts)
          Add(context, "AuthnContextClassRef", classRef.URI, "saml");
      }
    }
  }

  public class SessionIndex
  {
    public SessionIndex(string index)
    {
      Index = index;
    }

    public string Index { get; set; }
  }

  public class LogoutRequest : ProtocolMessage
  {
    public LogoutRequest()
    {
    }

    public LogoutRequest(XmlElement xml) : base(xml)
    {
      Reason = xml.GetAttribute("Reason");
      var nameId = Child(xml, "NameID", SAMLIdentifiers.ASSERTION_NAMESPACE);
      NameID = nameId == null ? null : new NameID(nameId.InnerText);
      SessionIndexes = xml.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "SessionIndex").Select(e => new SessionIndex(e.InnerText)).ToList();
    }

    public string Reason { get; set; }
    public NameID NameID { get; set; }
    public List<SessionIndex> SessionIndexes { get; set; } = new List<SessionIndex>();

    protected override void AddContent(XmlElement xml)
    {
      if (!string.IsNullOrEmpty(Reason))
        xml.SetAttribute("Reason", Reason);
      NameID?.ToXml(xml);
      foreach (var sessionIndex in SessionIndexes)
        Add(xml, "SessionIndex", sessionIndex.Index);
    }
  }

  public class LogoutResponse : StatusResponse
  {
    public LogoutResponse()
    {
    }

    public LogoutResponse(XmlElement xml) : base(xml)
    {
    }
  }

  public class Artifact
  {
    public Artifact(string artifactValue)
    {
      ArtifactValue = artifactValue;
    }

    public string ArtifactValue { get; set; }
  }

  public class ArtifactResolve : ProtocolMessage
  {
    public Artifact Artifact { get; set; }

    protected override void AddContent(XmlElement xml)
    {
      Add(xml, "Artifact", Artifact.ArtifactValue);
    }
  }

  public class ArtifactResponse : StatusResponse
  {
    public ArtifactResponse()
    {
    }

    public ArtifactResponse(XmlElement xml) : base(xml)
    {
      if (xml.LocalName != "ArtifactResponse" || Status == null)
        throw new ArgumentException("Not a SAML ArtifactResponse: " + xml.Name);
      SAMLMessage = xml.ChildNodes.OfType<XmlElement>().SkipWhile(e => e.LocalName != "Status").Skip(1).FirstOrDefault();
    }

    // The message that the artifact stood for.
    public XmlElement SAMLMessage { get; set; }

    protected override void AddContent(XmlElement xml)
    {
      base.AddContent(xml);
      if (SAMLMessage != null)
        xml.AppendChild(xml.OwnerDocument.ImportNode(SAMLMessage, true));
    }
  }

  public class SAMLResponse : StatusResponse
  {
    public SAMLResponse()
    {
    }

    public SAMLResponse(XmlElement xml) : base(xml)
    {
    }

    public List<EncryptedAssertion> GetEncryptedAssertions()
    {
      return ToXml().ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "EncryptedAssertion").Select(e => new EncryptedAssertion(e)).ToList();
    }
  }

  public static class SAMLMessageSignature
  {
    // Places an enveloped RSA-SHA256 signature of the message after its Issuer, with the certificate, or else
    // the public key, in its KeyInfo.
    public static void Generate(XmlElement xml, AsymmetricAlgorithm signingKey, X509Certificate2 certificate)
    {
      var signedXml = new SignedXml(xml) { SigningKey = signingKey };
      signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
      signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
      var reference = new Reference("#" + xml.GetAttribute("ID")) { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256" };
      reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
      reference.AddTransform(new XmlDsigExcC14NTransform());
      signedXml.AddReference(reference);
      signedXml.KeyInfo = new KeyInfo();
      signedXml.KeyInfo.AddClause(certificate != null ? (KeyInfoClause)new KeyInfoX509Data(certificate) : new RSAKeyValue((RSA)signingKey));
      signedXml.ComputeSignature();
      var issuer = ProtocolMessage.Child(xml, "Issuer", SAMLIdentifiers.ASSERTION_NAMESPACE);
      xml.InsertAfter(xml.OwnerDocument.ImportNode(signedXml.GetXml(), true), issuer);
    }
  }
}
