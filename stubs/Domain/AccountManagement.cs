// Stand-in for System.DirectoryServices.AccountManagement, which Mono lacks, with only the members that the
// site calls. The domain controller can't be had: a user is looked up in this machine's own account list.
using System.IO;

namespace System.DirectoryServices.AccountManagement
{
  public enum ContextType
  {
    Domain
  }

  public class PrincipalContext : IDisposable
  {
    public PrincipalContext(ContextType contextType)
    {
    }

    // No directory connection is held here.
    public void Dispose()
    {
    }
  }

  public class UserPrincipal : IDisposable
  {
    public string DisplayName { get; private set; }

    // Finds the account, the part of the name after a backslash, in /etc/passwd, and gives its full-name
    // field as DisplayName; an unknown or empty name gives null.
    public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
    {
      var account = identityValue?.Substring(identityValue.IndexOf('\\') + 1);
      if (string.IsNullOrEmpty(account))
        return null;
      foreach (var line in File.ReadLines("/etc/passwd"))
      {
        var fields = line.Split(':');
        if (fields.Length > 4 && fields[0] == account)
          return new UserPrincipal { DisplayName = fields[4].Split(',')[0] };
      }
      return null;
    }

    public void Dispose()
    {
    }
  }
}
