/*
 * Drives the ALDEFEN.MinID library in-process against a hand-built HttpContext, without a running
 * site. Each test first calls Context, which installs a fresh HttpContext.Current, tags it with a
 * configuration name and registers that name's settings through Config.Init, so Config.Instance
 * can then resolve through the tag. WithHandlers wraps calls that need Authenticated and SignedOut
 * subscribers and removes them afterwards. HttpContext.Current and Manager.Instance are shared
 * static state, which is why test parallelization is turned off for the whole assembly.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Web;
using System.Xml;
using ALDEFEN.MinID;
using ALDEFEN.MinID.Core;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Protocols;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
  // The library in-process, as a site calls it: under Mono, configuration is read before HttpContext.Current is
  // set, so Config.Init is given the settings.
  public class LibraryTests
  {
    /// <summary>
    /// Runs once, before the first test of the class; the logger it returns is not kept.
    /// </summary>
    static LibraryTests()
    {
      Common.Logging.LogManager.GetLogger("Tests");
    }

    private static HttpContext Context(string configuration)
    {
      // Each call replaces HttpContext.Current, so items set on an earlier context are gone; the
      // response writes to an in-memory writer whose status code and redirect location the tests
      // read back.
      HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/Start/Index", ""), new HttpResponse(new StringWriter()));
      // The item under Config.RequestItemKey selects which registered configuration
      // Config.Instance returns, as ConfigInstanceIsTheRequestsConfiguration checks.
      HttpContext.Current.Items[Config.RequestItemKey] = configuration;
      Config.Init(c =>
      {
        c.EventLogFileName = "aldefen.minid.log";
        c.EntityID = "http://127.0.0.1:8080/" + configuration;
        c.AssertionConsumerService = "http://127.0.0.1:8080/AssertionConsumer.ashx";
        c.CertificateFileName = Path.Combine(Site.Root, "Garnoto/App_Data/sp.p12");
        c.CertificatePassword = "garnoto";
        c.ArtifactResolverUrl = "http://127.0.0.1:8090/ArtifactResolver";
        c.SLRedirectUrl = "http://127.0.0.1:8090/IDPSloRedirect";
        c.SSORedirectUrl = "http://127.0.0.1:8090/SSORedirect";
      }, configuration);
      return HttpContext.Current;
    }

    private static void WithHandlers(Action action)
    {
      // Authenticate refuses to run without subscribers (see the refusal test), so empty handlers
      // are enough here.
      EventHandler<AuthenticatedArgs> authenticated = (sender, args) => { };
      EventHandler signedOut = (sender, args) => { };
      Manager.Instance.Authenticated += authenticated;
      Manager.Instance.SignedOut += signedOut;
      try
      {
        action();
      }
      finally
      {
        // Unsubscribing in finally, even when an assertion inside action throws, leaves the
        // singleton with no handlers, which the missing-handler assertion relies on.
        Manager.Instance.Authenticated -= authenticated;
        Manager.Instance.SignedOut -= signedOut;
      }
    }

    /// <summary>
    /// Level 3 maps to PasswordProtectedTransport and level 4 to SmartcardPKI; an on-behalf-of
    /// value adds exactly one OnBehalfOf extension element, while null adds none.
    /// </summary>
    [Theory]
    [InlineData(3, null, "PasswordProtectedTransport")]
    [InlineData(4, "987654321", "SmartcardPKI")]
    public void AuthenticateRedirectsAnAuthnRequestForTheLevel(int level, string onBehalfOf, string classRef)
    {
      var context = Context("login");
      WithHandlers(() => Manager.Instance.Authenticate(new Uri("http://127.0.0.1:8080/Start/Index?customerId=7"), level, onBehalfOf));

      Assert.Equal(302, context.Response.StatusCode);
      var location = new Uri(context.Response.RedirectLocation);
      Assert.Equal("http://127.0.0.1:8090/SSORedirect", location.GetLeftPart(UriPartial.Path));
      var query = HttpUtility.ParseQueryString(location.Query);
      var request = new XmlDocument();
      // The redirect binding carries the request as raw DEFLATE then Base64, so it is undone in
      // reverse: Base64 decode, inflate, parse.
      using (var inflate = new StreamReader(new DeflateStream(new MemoryStream(Convert.FromBase64String(query["SAMLRequest"])), CompressionMode.Decompress)))
        request.LoadXml(inflate.ReadToEnd());
      Assert.Equal("AuthnRequest", request.DocumentElement.LocalName);
      Assert.Equal("http://127.0.0.1:8080/AssertionConsumer.ashx", request.DocumentElement.GetAttribute("AssertionConsumerServiceURL"));
      Assert.Equal("urn:oasis:names:tc:SAML:2.0:ac:classes:" + classRef, request.GetElementsByTagName("AuthnContextClassRef", "urn:oasis:names:tc:SAML:2.0:assertion")[0].InnerText);
      Assert.Equal(onBehalfOf == null ? 0 : 1, request.GetElementsByTagName("OnBehalfOf", "https://idporten.difi.no/idporten-extensions").Count);
      // The return URL, with its customerId query, travels inside RelayState in URL-encoded form;
      // one extra UrlDecode is applied to the parsed value before searching.
      Assert.Contains(HttpUtility.UrlEncode("http://127.0.0.1:8080/Start/Index?customerId=7"), HttpUtility.UrlDecode(query["RelayState"]));
      Assert.NotNull(query["Signature"]);
    }

    [Fact]
    public void AuthenticateRefusesAnUnknownLevelARelativeUrlAndMissingHandlers()
    {
      Context("login");
      WithHandlers(() =>
      {
        // Level 5 and a relative return URL are both refused with ArgumentException even with
        // handlers present.
        Assert.Throws<ArgumentException>(() => Manager.Instance.Authenticate(new Uri("http://127.0.0.1:8080/"), 5));
        Assert.Throws<ArgumentException>(() => Manager.Instance.Authenticate(new Uri("/Start/Index", UriKind.Relative), 3));
      });
      // Outside WithHandlers nothing is subscribed; xUnit's Assert.Throws matches the exact type,
      // so this must be a plain Exception, not a subclass.
      var e = Assert.Throws<Exception>(() => Manager.Instance.Authenticate(new Uri("http://127.0.0.1:8080/"), 3));
      Assert.Contains("is not handled", e.Message);
    }

    [Fact]
    public void ConfigInitRefusesAMissingSetting()
    {
      Context("complete");
      // Only EventLogFileName is set, and the error names EntityId as the missing setting.
      var e = Assert.Throws<Exception>(() => Config.Init(c => c.EventLogFileName = "aldefen.minid.log", "incomplete"));
      Assert.Equal("EntityId not set", e.Message);
    }

    [Fact]
    public void ConfigInstanceIsTheRequestsConfiguration()
    {
      Context("first");
      // The second call installs a new context tagged "second"; retagging that same context as
      // "first" switches Config.Instance back, so registrations outlive their context and lookup
      // goes by tag.
      Context("second");
      Assert.Equal("http://127.0.0.1:8080/second", Config.Instance.EntityID);
      HttpContext.Current.Items[Config.RequestItemKey] = "first";
      Assert.Equal("http://127.0.0.1:8080/first", Config.Instance.EntityID);
    }

    [Fact]
    public void VerifyRefusesASignedResponseAlteredAfterSigning()
    {
      Context("signature");
      var response = new SAMLResponse { Issuer = new Issuer("idporten"), Status = new Status { StatusCode = new StatusCode { Code = "urn:oasis:names:tc:SAML:2.0:status:Success" } } }.ToXml();
      MessageSignature.Sign(response);
      MessageSignature.Verify(response);
      // Changing an attribute after signing, here InResponseTo, must make Verify throw, while the
      // untouched response above verified without error.
      response.SetAttribute("InResponseTo", "_forged");
      Assert.Throws<Exception>(() => MessageSignature.Verify(response));
    }
  }
}
