// Stand-in for IIS Windows authentication, which Mono does not have: the request's user is the account named
// in a Basic Authorization header (for example CORP\list), authenticated; without one the user stays anonymous.
// On IIS, Web.config drops this module and Windows authentication signs the user in.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace Domain
{
  public class WindowsAuthentication : IHttpModule
  {
    public void Init(HttpApplication context)
    {
      context.AuthenticateRequest += (sender, e) =>
      {
        var authorization = context.Request.Headers["Authorization"];
        if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
          return;
        var account = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':')[0];
        context.Context.User = new GenericPrincipal(new GenericIdentity(account, "Basic"), new string[0]);
      };
    }

    public void Dispose()
    {
    }
  }
}
