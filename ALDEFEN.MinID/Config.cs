/*
 * Holds the identity-provider settings that the sign-in and logout code reads through
 * Config.Instance. Configurations are kept in a static dictionary keyed by name. Instance picks
 * one using the key stored in the current request's HttpContext.Items, falling back to "fallback".
 * Init builds a config from application settings or a caller's callback, validates it, and stores
 * it under its key.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using Common.Logging;
using ComponentSpace.SAML2.Utility;
using ALDEFEN.MinID.Core;

namespace ALDEFEN.MinID
{
  public class Config
  {
    private Config()
    {
    }

    /// <summary>
    /// Used when Init receives no callback: the entity ID and assertion consumer URL come from
    /// spMeta, and everything else comes from the application's Settings.
    /// </summary>
    void InitWithLegacySettings()
    {
      EventLogFileName = Properties.Settings.Default.EventLogFileName;
      EntityID = spMeta.EntityID;
      AssertionConsumerService = spMeta.AssertionConsumerService;
      CertificateFileName = Properties.Settings.Default.CertificateFileName;
      CertificatePassword = Properties.Settings.Default.CertificatePassword;
      CertificateThumbprint = Properties.Settings.Default.CertificateThumbprint;
      ArtifactResolverUrl = Properties.Settings.Default.ArtifactResolverUrl;
      SLRedirectUrl = Properties.Settings.Default.SLRedirectUrl;
      SSORedirectUrl = Properties.Settings.Default.SSORedirectUrl;

      SymAlgKey = Properties.Settings.Default.SymAlgKey;
      SymAlgIV = Properties.Settings.Default.SymAlgIV;
    }

    public string SymAlgKey { get; set; }
    public string SymAlgIV { get; set; }
    public string EventLogFileName { get; set; }
    public string EntityID { get; set; }
    public string AssertionConsumerService { get; set; }
    
    public string CertificateFileName
    {
      get { 
        // Replaces [ENV] and ~/ with the application's physical root from
        // HostingEnvironment.MapPath, so ~/cert.pfx resolves under the site folder; a null name
        // stays null.
        return
      _certificateFileName?
      .Replace("[ENV]", HostingEnvironment.MapPath("/"))
      .Replace("~/", HostingEnvironment.MapPath("/"))
      ;}
      set { _certificateFileName = value; }
    }

    public string CertificatePassword { get; set; }
    public string CertificateThumbprint { get; set; }
    public string ArtifactResolverUrl { get; set; }
    public string SLRedirectUrl { get; set; }
    public string SSORedirectUrl { get; set; }

    public static Config Instance
    {
      get
      {
        // Requires an HttpContext. A missing entry is filled in only for "fallback": an unknown
        // key such as "tenantA" triggers creation of the fallback config but is still not found,
        // so the exception below is thrown.
        var key = HttpContext.Current.Items[RequestItemKey] as string ??
                  "fallback";
        var config = _configs.ContainsKey(key) ? _configs[key] : null;
        if (config == null)
        {
          // Initialize fallback configuration
          Init(null, "fallback");
          config = _configs.ContainsKey(key) ? _configs[key] : null;
        }

        if (config == null)
        {
          throw new Exception(string.Format("Config Instance ({0}) is not configured!", key));
        }

        return config;
      }
    }

    public static bool IsInited()
    {
      return (HttpContext.Current.Items["aldefen.minid.config"] as Config ??
              _fallbackConfig) != null;
    }

    public static void Init(Action<Config> initAction, string key = "fallback")
    {
      // Returns early, leaving stored configs untouched, whenever IsInited reports one already
      // present.
      if (IsInited())
      {
        _log.Debug("Config is already initialized!");
        return;
      }

      var c = new Config();

      if (initAction == null)
      {
        c.InitWithLegacySettings();
      }
      else
      {
        initAction(c);
      }

      // This static library setting is changed on every build before validation, so it stays off
      // even if validation then throws.
      SAML.MillisecondPrecision = false;

      c.Validate();
      // Stored only after validation succeeds; an existing entry under the same key is
      // overwritten.
      _configs[key] = c;
    }

    private void Validate()
    {
      if (string.IsNullOrEmpty(EventLogFileName))
        throw new Exception("EventLogFileName not set");

      if (string.IsNullOrEmpty(EntityID))
        throw new Exception("EntityId not set");

      if (string.IsNullOrEmpty(AssertionConsumerService))
        throw new Exception("AssertionConsumerService not set");

      // A certificate thumbprint alone is enough; without it, both a certificate file name and its
      // password are required.
      if (string.IsNullOrEmpty(CertificateThumbprint))
      {
        if (string.IsNullOrEmpty(CertificateFileName))
          throw new Exception("CertificateThumbprint is not set, and CertificateFileName not set");
        if (string.IsNullOrEmpty(CertificatePassword))
          throw new Exception("CertificateThumbprint is not set, and CertificatePassword not set");
      }

      if (string.IsNullOrEmpty(ArtifactResolverUrl))
        throw new Exception("ArtifactResolverUrl not set");

      if (string.IsNullOrEmpty(SLRedirectUrl))
        throw new Exception("SLRedirectUrl not set");

      if (string.IsNullOrEmpty(SSORedirectUrl))
        throw new Exception("SSORedirectUrl not set");
    }

    /// <summary>
    /// Name of the HttpContext.Items entry whose string value selects which stored config Instance
    /// returns.
    /// </summary>
    public const string RequestItemKey = "aldefen.minid.config.key";
    private static ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private static Config _fallbackConfig;
    private string _certificateFileName;

    private static ConcurrentDictionary<string, Config> _configs = new ConcurrentDictionary<string, Config>();
  }
}
