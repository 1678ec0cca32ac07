/*
 * Central entry point for host applications. They subscribe to Authenticated and SignedOut, then
 * call Authenticate or Signout, which delegate to AuthenticateRequest and SingleLogout. The other
 * classes call back into it to raise those events and to encode and decode the relay state sent to
 * the identity provider. Relay state is encrypted with Rijndael when a key and IV are configured
 * and only URL-encoded otherwise, so both legs of a login must see the same settings.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Common.Logging;
using ComponentSpace.SAML2.Assertions;
using ALDEFEN.MinID.Core;

namespace ALDEFEN.MinID
{
  public class Manager
  {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private static Manager _instance;

    public event EventHandler<AuthenticatedArgs> Authenticated;
    public event EventHandler SignedOut;

    private Manager()
    {
    }

    public static Manager Instance
    {
      get
      {
        return _instance ??
               (_instance = new Manager());
      }
    }

    internal void OnAuthenticated(AuthenticatedArgs args)
    {
      if (Authenticated != null)
      {
        // Handler exceptions are logged and rethrown unchanged, so they abort the login flow that
        // raised the event.
        try
        {
          Authenticated(this, args);
        }
        catch (Exception e)
        {
          Log.Error("Error in EventHandler for 'Authenticated'", e);
          throw;
        }
      }
    }

    internal void OnSignedOut()
    {
      if (SignedOut != null)
      {
        // Same log-and-rethrow pattern; in SingleLogout a throwing handler stops the session index
        // from being cleared.
        try
        {
          SignedOut(this, EventArgs.Empty);
        }
        catch (Exception e)
        {
          Log.Error("Error in EventHandler for 'SignedOut'", e);
          throw;
        }
      }
    }

    public void Authenticate()
    {
      // Defaults to the current request URL and security level 3.
      Authenticate(HttpContext.Current.Request.Url, 3);
    }

    public void Authenticate(Uri returnUrl)
    {
      Authenticate(returnUrl, 3);
    }

    [Obsolete("Use securityLevel instead", true)]
    public void Authenticate(LoginMethod loginMethod)
    {
      Authenticate(HttpContext.Current.Request.Url, loginMethod);
    }

    [Obsolete("Use securityLevel instead", true)]
    public void Authenticate(Uri returnUrl, LoginMethod loginMethod, string onBehalfOf = null)
    {
      ValidateEventHandlers();
      var authnContextClassRef = AuthnContextClassRefFactory.FromLoginMethod(loginMethod);
      AuthenticateRequest.RequestLogin(HttpContext.Current.Response, returnUrl, authnContextClassRef, onBehalfOf);
    }

    public void Authenticate(int securityLevel)
    {
      Authenticate(HttpContext.Current.Request.Url, securityLevel);
    }

    public void Authenticate(Uri returnUrl, int securityLevel, string onBehalfOf = null, string relayState = null)
    {
      // Both event handlers must be attached before any login starts; otherwise an exception is
      // thrown and nothing is sent.
      ValidateEventHandlers();
      var authnContextClassRef = AuthnContextClassRefFactory.FromLevel(securityLevel);
      AuthenticateRequest.RequestLogin(HttpContext.Current.Response, returnUrl, authnContextClassRef, onBehalfOf, relayState);
    }

    public void Signout(string sessionIndex = null)
    {
      // Only this overload checks the handlers; Signout(Uri, string) goes straight to
      // SingleLogout.
      ValidateEventHandlers();
      Signout(HttpContext.Current.Request.Url, sessionIndex);
    }

    public void Signout(Uri returnUrl, string sessionIndex = null)
    {
      SingleLogout.Instance.RequestLogout(HttpContext.Current.Response, returnUrl, sessionIndex);
    }


    internal void ValidateEventHandlers()
    {
      if (Authenticated == null)
        throw new Exception(string.Format("event {0}.{1} is not handled", typeof (Manager).FullName,
                                          "Authenticated"));

      if (SignedOut == null)
        throw new Exception(string.Format("event {0}.{1} is not handled", typeof (Manager).FullName,
                                          "SignedOut"));
    }

    public void Validate()
    {
      Validator.SetupAndValidate();
    }

    /// <summary>
    /// Will check if a SessionIndex is stored, this does NOT validate with md. Use for a cheap simple checks.
    /// </summary>
    /// <returns>True if SessionIndex has been set</returns>
    public bool IsAuthenticated()
    {
      return Session.SessionIndex != null;
    }

    /// <summary>
    /// Without a key and IV this is plain URL-encoding. Otherwise the UTF-8 bytes are encrypted
    /// with the configured key and IV and returned as Base64, which DecodeRelayState reverses.
    /// </summary>
    internal string EncodeRelayState(string relayState)
    {
      SymmetricAlgorithm symmetricAlgorithm = GetSymmetricAlgorithm();
      if (symmetricAlgorithm == null)
        return HttpUtility.UrlEncode(relayState);

      using (symmetricAlgorithm)
      {
        var data = Encoding.UTF8.GetBytes(relayState);
        var encryptor = symmetricAlgorithm.CreateEncryptor();
        var rgbEncDataFinal = encryptor.TransformFinalBlock(data, 0, data.Length);
        return Convert.ToBase64String(rgbEncDataFinal);
      }
    }

    /// <summary>
    /// Must run with the same settings as EncodeRelayState. With a key configured, text that is not
    /// Base64 throws FormatException, and a wrong key or IV makes the decryptor fail or return
    /// garbled text.
    /// </summary>
    internal string DecodeRelayState(string encodedRelayState)
    {
      SymmetricAlgorithm symmetricAlgorithm = GetSymmetricAlgorithm();
      if (symmetricAlgorithm == null)
        return HttpUtility.UrlDecode(encodedRelayState);

      using (symmetricAlgorithm)
      {
        var data = Convert.FromBase64String(encodedRelayState);
        var decryptor = symmetricAlgorithm.CreateDecryptor();
        var rgbDecDataFinal = decryptor.TransformFinalBlock(data, 0, data.Length);
        return Encoding.UTF8.GetString(rgbDecDataFinal);
      }
    }

    private SymmetricAlgorithm GetSymmetricAlgorithm()
    {
      // Both values must be present; if either is blank, relay state is not encrypted. Each is
      // Base64, and the decoded lengths must suit Rijndael (16 bytes for the IV at the default
      // block size), or the setters throw.
      var inited = !string.IsNullOrWhiteSpace(Config.Instance.SymAlgKey) &&
                   !string.IsNullOrWhiteSpace(Config.Instance.SymAlgIV);
      if (!inited)
        return null;
      
      return new RijndaelManaged
      {
        Key = Convert.FromBase64String(Config.Instance.SymAlgKey),
        IV = Convert.FromBase64String(Config.Instance.SymAlgIV),
      };
    }
  }
}
