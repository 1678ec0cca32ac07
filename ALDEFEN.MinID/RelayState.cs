/*
 * Keeps a return URL and extra state in the ASP.NET session under a fresh GUID key, so that only
 * the key needs to travel as relay state.
 */
using System;

namespace ALDEFEN.MinID
{
  [Serializable]
  public class RelayState
  {
    public string ResourceURL { get; set; }
    public object AdditionalState { get; set; }
    public RelayState(string resourceURL, object additionalState)
    {
      ResourceURL = resourceURL;
      AdditionalState = additionalState;
    }
  }

  public static class RelayStateSession
  {
    public static string Add(RelayState relayState)
    {
      var key = Guid.NewGuid().ToString();
      System.Web.HttpContext.Current.Session.Add(key, relayState);
      return key;
    }

    /// <summary>
    /// Returns null when the key holds nothing; the entry is removed either way.
    /// </summary>
    public static RelayState Remove(string key)
    {
      var relayState = (RelayState) System.Web.HttpContext.Current.Session[key];
      System.Web.HttpContext.Current.Session.Remove(key);
      return relayState;
    }
  }
}
