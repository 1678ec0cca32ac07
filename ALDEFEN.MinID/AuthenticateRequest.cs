/*
 * Starts a SAML sign-in by redirecting the browser to the identity provider with a signed
 * AuthnRequest. The request asks for a transient name ID, at least the given authentication class,
 * and an answer over the HTTP-Artifact binding to AssertionConsumerService. The return URL and the
 * caller's state travel in the relay state, encoded by Manager.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using System.Xml;
using Common.Logging;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Profiles.SSOBrowser;
using ComponentSpace.SAML2.Protocols;
using ALDEFEN.MinID.Core;
using Extensions = ALDEFEN.MinID.Core.Extensions;

namespace ALDEFEN.MinID
{
  public static class AuthenticateRequest
  {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public static void RequestLogin(HttpResponse response, Uri returnUrl, AuthnContextClassRef authnContextClassRef, string onBehalfOf = null, string relayState = null)
    {
      // Relative URLs are rejected with ArgumentException before anything is built or sent.
      if (!returnUrl.IsAbsoluteUri)
        throw new ArgumentException(string.Format("Url must be absolute. Value is : {0}",returnUrl), "returnUrl");
      
      // Comparison minimum lets the identity provider satisfy the request with the given class or
      // a stronger one.
      var authnRequest =
        new AuthnRequest
        {
          Destination = Config.Instance.SSORedirectUrl,
          Issuer = new Issuer(Config.Instance.EntityID),
          IsPassive = false,
          ForceAuthn = false,
          NameIDPolicy =
            new NameIDPolicy("urn:oasis:names:tc:SAML:2.0:nameid-format:transient",
                             Config.Instance.EntityID, true),
          ProtocolBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact",
          AssertionConsumerServiceURL = Config.Instance.AssertionConsumerService,
          RequestedAuthnContext =
            new RequestedAuthnContext
            {
              AuthenticationContexts =
                new List<AuthnContextClassRef>
                {
                  authnContextClassRef
                },
              Comparison = "minimum"
            }
        };
      if (!string.IsNullOrEmpty(onBehalfOf))
      {
        // ToXml is called here only to reach an owner document, so the new elements can be created
        // in it and set as Extensions before the final serialization below.
        var doc = authnRequest.ToXml().OwnerDocument;

        XmlElement extensions = doc.CreateElement("Extensions" ,SAMLIdentifiers.PROTOCOL_NAMESPACE);
        // OnBehalfOf goes under the idpe prefix and its extension namespace, wrapped in a SAML
        // protocol Extensions element.
        XmlElement idpe = doc.CreateElement("idpe", "OnBehalfOf", "https://idporten.difi.no/idporten-extensions");
        idpe.InnerText = onBehalfOf;
        extensions.AppendChild(idpe);
        
        Log.Info("Extensions:" + Extensions.OuterXmlFormatted(extensions));
        Log.Info("LocalName:" + extensions.LocalName);
        Log.Info("NamespaceURI:" + extensions.NamespaceURI);
        authnRequest.Extensions = new ComponentSpace.SAML2.Protocols.Extensions(extensions);
      }
      var xml = authnRequest.ToXml();
      
      const string basicRelayState = "<x><r>{0}</r><_>{1}</_></x>";
      // Both values are URL-encoded so that characters such as & or < cannot break the XML that
      // AssertionConsumer parses; for example, x=1&y=2 in the return URL becomes x%3d1%26y%3d2. A
      // null relayState encodes to nothing, leaving <_></_>.
      var relayStateWithReturnUrl = String.Format(basicRelayState, HttpUtility.UrlEncode(returnUrl.ToString()), HttpUtility.UrlEncode(relayState));
      var encodedRelayState = Manager.Instance.EncodeRelayState(relayStateWithReturnUrl);
      
      Log.Debug(string.Format("Sending authentication request to idpUrl={0}\nAuthenticationRequest:\n{1}\nRelayState (unencoded):\n{2}",
                              Config.Instance.SSORedirectUrl, Extensions.OuterXmlFormatted(xml),
                              relayStateWithReturnUrl));
      EventLogger.Log(EventLogger.Action.SSORequestInited, EventLogger.Result.Success, null, string.Empty);

      // Signed with the private key of the same certificate that AssertionConsumer uses to decrypt
      // the answer.
      ServiceProvider.SendAuthnRequestByHTTPRedirect(response, Config.Instance.SSORedirectUrl, xml, encodedRelayState, MessageSignature.GetCertificate().PrivateKey);
    }
  }
}
