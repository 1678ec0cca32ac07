// Stand-in for the ComponentSpace SAML 2.0 library, which no registry here serves: only the types and
// members that ALDEFEN.MinID and the ID-porten stand-in call, doing the SAML 2.0 work on the framework's
// XML, crypto and HTTP classes.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
  public static class SAMLIdentifiers
  {
    public const string ASSERTION_NAMESPACE = "urn:oasis:names:tc:SAML:2.0:assertion";
    public const string PROTOCOL_NAMESPACE = "urn:oasis:names:tc:SAML:2.0:protocol";
  }

  public class NameID
  {
    public NameID(string nameIdentifier)
    {
      NameIdentifier = nameIdentifier;
    }

    public string NameIdentifier { get; set; }

    internal XmlElement ToXml(XmlElement parent)
    {
      var element = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement("saml", GetType().Name, SAMLIdentifiers.ASSERTION_NAMESPACE));
      element.InnerText = NameIdentifier;
      return element;
    }
  }

  public class Issuer : NameID
  {
    public Issuer(string nameIdentifier) : base(nameIdentifier)
    {
    }
  }

  public class AuthnContextClassRef
  {
    public string URI { get; set; }
  }

  /// <summary>
  /// Only SessionIndex is read here. ComponentSpace's AuthnStatement also carries the statement's
  /// AuthnInstant and its AuthnContext.
  /// </summary>
  public class AuthnStatement
  {
    public string SessionIndex { get; set; }
  }

  public class SAMLAssertion
  {
    private readonly XmlElement _xml;

    public SAMLAssertion(XmlElement xml)
    {
      _xml = xml;
    }

    public XmlElement ToXml()
    {
      return _xml;
    }

    public List<AuthnStatement> GetAuthenticationStatements()
    {
      return _xml.GetElementsByTagName("AuthnStatement", SAMLIdentifiers.ASSERTION_NAMESPACE).Cast<XmlElement>()
        .Select(e => new AuthnStatement { SessionIndex = e.GetAttribute("SessionIndex") }).ToList();
    }
  }

  public class EncryptedAssertion
  {
    private readonly XmlElement _xml;

    public EncryptedAssertion(XmlElement xml)
    {
      _xml = xml;
    }

    public XmlElement ToXml()
    {
      return _xml;
    }

    // Unwraps the AES key with the RSA key, from encryptedKey or else the EncryptedKey inside the assertion,
    // and decrypts the EncryptedData into the assertion's XML.
    public XmlElement DecryptToXml(AsymmetricAlgorithm keyEncryptingKey, EncryptedKey encryptedKey)
    {
      var doc = new XmlDocument { PreserveWhitespace = true };
      doc.LoadXml(_xml.OuterXml);
      var encryptedData = new EncryptedData();
      encryptedData.LoadXml((XmlElement)doc.GetElementsByTagName("EncryptedData", EncryptedXml.XmlEncNamespaceUrl)[0]);
      if (encryptedKey == null)
      {
        encryptedKey = new EncryptedKey();
        encryptedKey.LoadXml((XmlElement)doc.GetElementsByTagName("EncryptedKey", EncryptedXml.XmlEncNamespaceUrl)[0]);
      }

      var useOaep = encryptedKey.EncryptionMethod.KeyAlgorithm == EncryptedXml.XmlEncRSAOAEPUrl;
      using (var aes = new RijndaelManaged())
      {
        aes.Key = EncryptedXml.DecryptKey(encryptedKey.CipherData.CipherValue, (RSA)keyEncryptingKey, useOaep);
        var assertion = new XmlDocument { PreserveWhitespace = true };
        assertion.LoadXml(Encoding.UTF8.GetString(new EncryptedXml(doc).DecryptData(encryptedData, aes)));
        return assertion.DocumentElement;
      }
    }
  }
}
