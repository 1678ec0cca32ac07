/*
 * Turns a numeric security level into the SAML authentication context class that sign-in requests
 * ask for as a minimum.
 */
using System;
using ComponentSpace.SAML2.Assertions;

namespace ALDEFEN.MinID
{
  public class AuthnContextClassRefFactory
  {
    private AuthnContextClassRefFactory()
    {
    }

    /// <summary>
    /// Marked obsolete with error true, so it compiles only when called from other obsolete
    /// members; it maps onto FromLevel.
    /// </summary>
    [Obsolete("Use FromLevel instead", true)]
    public static AuthnContextClassRef FromLoginMethod(Core.LoginMethod loginMethod)
    {
      switch (loginMethod) 
      {
        case Core.LoginMethod.UsernamePassword:
          return FromLevel(3);
        case Core.LoginMethod.SmartcardPki:
          return FromLevel(4);
        default:
          throw new ArgumentException(String.Format("loginMethod unknown: '{0}'", loginMethod), "loginMethod");
      }
    }

    /// <summary>
    /// Only 3 and 4 are supported: 3 maps to PasswordProtectedTransport, 4 maps to SmartcardPKI,
    /// and any other value throws ArgumentException.
    /// </summary>
    public static AuthnContextClassRef FromLevel(int securityLevel)
    {
      switch (securityLevel)
      {
        case 3:
          return new AuthnContextClassRef { URI = "urn:oasis:names:tc:SAML:2.0:ac:classes:PasswordProtectedTransport" };
        case 4:
          return new AuthnContextClassRef { URI = "urn:oasis:names:tc:SAML:2.0:ac:classes:SmartcardPKI" };
        default:
          throw new ArgumentException(String.Format("securityLevel unknown: '{0}'. Valid values are 3,4", securityLevel), "securityLevel");
      }
    }
  }
}
