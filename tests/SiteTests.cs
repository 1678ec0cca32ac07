/*
 * End-to-end tests that run the sample site and its local identity provider through run.sh and
 * drive them over HTTP on ports 8080 and 8090. Site is an xUnit class fixture: its constructor
 * starts bash run.sh for a site folder and waits until the start page answers, and Dispose kills
 * the script when the test class is done. Browser keeps cookies and follows redirects, so a test
 * can walk a whole SAML login or logout. DomainSite and ThumbprintSite run a temporary copy of the
 * site with one Web.config value replaced; every fixture serves the same fixed URL, so fixtures
 * cannot run at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
  // The site and the ID-porten stand-in, started as ./run.sh starts them, and ended when the tests are done.
  public class Site : IDisposable
  {
    public const string Url = "http://127.0.0.1:8080/";
    /// <summary>
    /// Four levels up from the test binaries' folder, for example
    /// tests/bin/Debug/&lt;framework&gt;/, is the repository root holding run.sh and the site
    /// folders.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    private readonly Process _run;
    private readonly string _eventLog;

    public Site() : this("Garnoto")
    {
    }

    /// <summary>
    /// folder may be relative to Root or absolute; Path.Combine returns an absolute second part
    /// unchanged, so the temporary copies made by Copy work here too.
    /// </summary>
    protected Site(string folder)
    {
      _eventLog = Path.Combine(Root, folder, "App_Data/aldefen.minid.log");
      // Deleting the old log means ReadEventLog sees only this run's lines; File.Delete does
      // nothing when the file is absent.
      File.Delete(_eventLog);
      _run = Process.Start(new ProcessStartInfo("bash", "run.sh " + folder) { WorkingDirectory = Root, UseShellExecute = false });
      // Polls about once a second for up to 180 tries, stopping early if run.sh has exited.
      for (var tries = 0; tries < 180 && !_run.HasExited; tries++)
      {
        try
        {
          // Any success status on the start page counts as ready; while the site is still
          // starting, a refused connection surfaces from .Result as an AggregateException and the
          // loop tries again.
          if (new HttpClient().GetAsync(Url + "Start/Index").Result.IsSuccessStatusCode)
            return;
        }
        catch (AggregateException)
        {
        }
        Thread.Sleep(1000);
      }
      // Kills the script before throwing, so a failed start does not leave a server behind.
      Dispose();
      throw new TimeoutException("The site did not start: " + folder);
    }

    public void Dispose()
    {
      // kill sends its default signal to the bash process by id; waiting for the script itself
      // means Dispose returns only after it has exited.
      Process.Start("kill", _run.Id.ToString()).WaitForExit();
      _run.WaitForExit();
    }

    public string ReadEventLog()
    {
      // FileShare.ReadWrite lets the log be read while the running site still has it open for
      // writing.
      using (var log = new StreamReader(new FileStream(_eventLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
        return log.ReadToEnd();
    }

    // A copy of the site with one change to its Web.config.
    protected static string Copy(string name, string setting, string changed)
    {
      // The copy goes to a fixed name under the temp folder and is removed first with rm -rf, so
      // no files from an earlier run remain.
      var folder = Path.Combine(Path.GetTempPath(), name);
      Process.Start("rm", "-rf " + folder).WaitForExit();
      Process.Start("cp", "-r " + Path.Combine(Root, "Garnoto") + " " + folder).WaitForExit();
      var config = Path.Combine(folder, "Web.config");
      // string.Replace changes every occurrence and leaves the text as it was when setting is not
      // found, in which case the copy runs with the original configuration.
      File.WriteAllText(config, File.ReadAllText(config).Replace(setting, changed));
      return folder;
    }
  }

  // A browser's requests: cookies kept, redirects followed.
  public class Browser
  {
    /// <summary>
    /// HttpClientHandler follows redirects by default, and the cookie container carries the site's
    /// session across every request made through this Browser.
    /// </summary>
    private readonly HttpClient _client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

    public HttpResponseMessage Get(string url)
    {
      // Blocks on the result; the returned message's RequestMessage.RequestUri is the last URL of
      // the redirect chain.
      return _client.GetAsync(url).Result;
    }

    public string Page(string url)
    {
      var response = Get(url);
      Assert.Equal(HttpStatusCode.OK, response.StatusCode);
      return response.Content.ReadAsStringAsync().Result;
    }

    // Logs in from CheckSSOLogin.ashx through the ID-porten stand-in's form.
    public HttpResponseMessage Login(string uid)
    {
      // Without a login, CheckSSOLogin.ashx redirects to the identity provider's SSORedirect with
      // a SAMLRequest; that final URL is where the login form is posted.
      var form = Get(Site.Url + "CheckSSOLogin.ashx").RequestMessage.RequestUri;
      Assert.StartsWith("http://127.0.0.1:8090/SSORedirect?SAMLRequest=", form.ToString());
      // Posting uid answers the form; the redirects that follow return to the site, and the caller
      // gets the last response of that chain.
      return _client.PostAsync(form, new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("uid", uid) })).Result;
    }
  }

  public class SiteTests : IClassFixture<Site>
  {
    /// <summary>
    /// xUnit creates a new SiteTests for each test, so each test starts with an empty cookie jar
    /// while all share one running Site.
    /// </summary>
    private readonly Browser _browser = new Browser();
    private readonly Site _site;

    public SiteTests(Site site)
    {
      _site = site;
    }

    [Fact]
    public void StartPageShowsTheLoginStateAndPreviewId()
    {
      var page = _browser.Page(Site.Url + "Start/Index?customerId=7&formId=3");
      Assert.Contains("<dt>isLoggedIn</dt><dd>false</dd>", page);
      Assert.Contains("<dt>formId</dt><dd>3</dd>", page);
      Assert.Contains("<dt>apiUrl</dt><dd>http://127.0.0.1:8080/api/</dd>", page);
      // With preview=true the form id is shown as previewId and the formId entry disappears.
      page = _browser.Page(Site.Url + "Start/Index?customerId=7&formId=3&preview=true");
      Assert.Contains("<dt>previewId</dt><dd>3</dd>", page);
      Assert.DoesNotContain("<dt>formId</dt>", page);
    }

    [Fact]
    public void PdfShowsCustomerAndForm()
    {
      var page = _browser.Page(Site.Url + "Start/Pdf?customerId=7&formId=3");
      Assert.Contains("<dt>customerId</dt><dd>7</dd>", page);
      Assert.Contains("<dt>formId</dt><dd>3</dd>", page);
    }

    [Fact]
    public void LoginThroughIdPortenLeavesTheLoginInTheSession()
    {
      // The chain ends back on CheckSSOLogin.ashx, which answers with a script that reloads the
      // page; the reload answers only with the already-refreshed comment, and the start page then
      // reports the login held in the session.
      var refresh = _browser.Login("12345678901");
      Assert.Equal(Site.Url + "CheckSSOLogin.ashx", refresh.RequestMessage.RequestUri.ToString());
      Assert.Contains("window.location = window.location;", refresh.Content.ReadAsStringAsync().Result);
      Assert.Equal("//user already refreshed", _browser.Page(Site.Url + "CheckSSOLogin.ashx"));
      Assert.Contains("<dt>isLoggedIn</dt><dd>true</dd>", _browser.Page(Site.Url + "Start/Index?customerId=7"));
      Assert.StartsWith("Ver: ", _browser.Page(Site.Url + "AssertionConsumer.ashx?ver=1"));
    }

    [Fact]
    public void FailedLoginEndsInAnError()
    {
      // An empty uid fails the login: the chain still reaches AssertionConsumer.ashx with a
      // SAMLart, but no valid response comes of it and the site answers 500.
      var error = _browser.Login("");
      Assert.Equal(HttpStatusCode.InternalServerError, error.StatusCode);
      Assert.StartsWith(Site.Url + "AssertionConsumer.ashx?SAMLart=", error.RequestMessage.RequestUri.ToString());
      Assert.Contains("Could not get a valid SAMLResponse", error.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void SignoutFromTheSiteEndsAtTheStartPageLoggedOut()
    {
      _browser.Login("12345678901");
      var start = _browser.Get(Site.Url + "Signout.ashx");
      Assert.Equal(Site.Url, start.RequestMessage.RequestUri.ToString());
      Assert.Contains("<dt>isLoggedIn</dt><dd>false</dd>", start.Content.ReadAsStringAsync().Result);

      // ID-porten's LogoutResponse arriving in a session that no longer holds its relay state ends at the site root.
      var noSession = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
      // Three hops read by hand: the site redirects to the identity provider, which redirects back
      // with a LogoutResponse, whose final Location may be relative and is resolved against
      // Site.Url before comparing.
      var idPorten = noSession.GetAsync(Site.Url + "Signout.ashx").Result.Headers.Location;
      var logoutResponse = noSession.GetAsync(idPorten).Result.Headers.Location;
      Assert.Equal(Site.Url, new Uri(new Uri(Site.Url), noSession.GetAsync(logoutResponse).Result.Headers.Location).ToString());
    }

    [Fact]
    public void LogoutStartedAtIdPortenSignsOutAndAnswers()
    {
      _browser.Login("12345678901");
      // The browser starts logout at the identity provider and follows its redirects carrying the
      // site's session cookie, ending on the provider's text; the site's session is logged out
      // afterwards.
      Assert.Equal("Logged out of ID-porten", _browser.Page("http://127.0.0.1:8090/IDPSloRedirect"));
      Assert.Contains("<dt>isLoggedIn</dt><dd>false</dd>", _browser.Page(Site.Url + "Start/Index?customerId=7"));
      // A POST to SingleLogout.ashx is refused with a 500, and the quotes around POST are
      // HTML-encoded in the error page.
      var post = new HttpClient().PostAsync(Site.Url + "SingleLogout.ashx", new StringContent("")).Result;
      Assert.Equal(HttpStatusCode.InternalServerError, post.StatusCode);
      Assert.Contains("Method &#39;POST&#39; is not supported", post.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void EventLogHoldsTheStartupLoginLogoutAndRequestLines()
    {
      _browser.Login("12345678901");
      _browser.Get(Site.Url + "Signout.ashx");
      var lines = _site.ReadEventLog();
      // One line each from startup, the login request and response, the logout request and
      // response, and the per-request logger for Signout.ashx.
      foreach (var line in new[] { "APPLICATION STARTUP", "[SSORequestInited] [Success]", "[SSOResponse] [Success]", "[SLORequestInited] [Success]", "[SLOResponse] [Success]", "Logger - Method GET for http://127.0.0.1:8080/Signout.ashx" })
        Assert.Contains(line, lines);
    }
  }

  // A copy of the site in the domain mode (isAd TRUE).
  public class DomainSite : Site
  {
    /// <summary>
    /// The replacement also changes the value's case to TRUE; the copy lives in garnoto-isad under
    /// the temp folder.
    /// </summary>
    public DomainSite() : base(Copy("garnoto-isad", "key=\"isAd\" value=\"false\"", "key=\"isAd\" value=\"TRUE\""))
    {
    }
  }

  public class DomainModeTests : IClassFixture<DomainSite>
  {
    /// <summary>
    /// A non-null account is sent as Basic credentials with the fixed password x; null sends no
    /// Authorization header.
    /// </summary>
    private static string StartPage(string account)
    {
      var client = new HttpClient();
      if (account != null)
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(account + ":x")));
      return client.GetStringAsync(Site.Url + "Start/Index?customerId=1").Result;
    }

    [Fact]
    public void StartPageShowsTheDomainUsersDisplayNameElseAccountName()
    {
      // An account with a display name shows that name, one without shows only the account name
      // after the CORP\ prefix, and a request without credentials is logged out with no username
      // entry.
      var page = StartPage("CORP\\list");
      Assert.Contains("<dt>isLoggedIn</dt><dd>true</dd>", page);
      Assert.Contains("<dt>username</dt><dd>Mailing List Manager</dd>", page);
      Assert.Contains("<dt>username</dt><dd>jdoe</dd>", StartPage("CORP\\jdoe"));
      page = StartPage(null);
      Assert.Contains("<dt>isLoggedIn</dt><dd>false</dd>", page);
      Assert.DoesNotContain("<dt>username</dt>", page);
    }
  }

  // A copy of the site whose SP certificate is named by its thumbprint alone.
  public class ThumbprintSite : Site
  {
    /// <summary>
    /// The whole CertificateFileName setting element is replaced by a CertificateThumbprint
    /// element, so this copy has no key file path configured.
    /// </summary>
    public ThumbprintSite() : base(Copy("garnoto-thumbprint", "name=\"CertificateFileName\" serializeAs=\"String\"><value>~/App_Data/sp.p12<", "name=\"CertificateThumbprint\" serializeAs=\"String\"><value>833AF5BFA206F2A11F2979CF48F94B2800621BEA<"))
    {
    }
  }

  public class ThumbprintTests : IClassFixture<ThumbprintSite>
  {
    private readonly ThumbprintSite _site;

    public ThumbprintTests(ThumbprintSite site)
    {
      _site = site;
    }

    [Fact]
    public void StartupValidationAcceptsACertificateThumbprintAlone()
    {
      // The startup line in this copy's fresh log is taken as the sign that the site came up with
      // only the thumbprint set.
      Assert.Contains("APPLICATION STARTUP", _site.ReadEventLog());
    }
  }
}
