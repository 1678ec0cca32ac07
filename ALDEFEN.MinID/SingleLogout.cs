/*
 * Handles SAML single logout over the HTTP-Redirect binding in both directions. RequestLogout
 * starts a logout from this side, keeping the return URL in the ASP.NET session and sending only
 * its key as relay state. LogoutResponseRedirect later uses that key to find the URL.
 * LogoutRequestRedirect answers a logout started by the identity provider. Each path raises
 * Manager's SignedOut event, clears Session.SessionIndex, and writes an event-log entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml;
using Common.Logging;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Profiles.SingleLogout;
using ComponentSpace.SAML2.Protocols;
using ALDEFEN.MinID.Core;

namespace ALDEFEN.MinID
{
  public class SingleLogout
  {
    private static SingleLogout _instance;

    private SingleLogout()
    {
    }

    public static SingleLogout Instance
    {
      get
      {
        return _instance ??
               (_instance = new SingleLogout());
      }
    }

    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public void RequestLogout(HttpResponse response, Uri returnUrl, string sessionIndex = null)
    {
      // A session is needed because the return URL is kept there through RelayStateSession.
      if (HttpContext.Current.Session == null)
        throw new Exception("SingleLogout currently requires session. See issue MINID-20.");

      if (!returnUrl.IsAbsoluteUri)
        throw new ArgumentException(string.Format("Url must be absolute. Value is : {0}",returnUrl), "returnUrl");
      // The session index passed in wins; otherwise the one stored at login is used. The NameID
      // carries this service's own entity ID.
      var logoutRequest =
        new LogoutRequest
        {
          Issuer = new Issuer(Config.Instance.EntityID),
          Destination = Config.Instance.SLRedirectUrl,
          NameID = new NameID(Config.Instance.EntityID),
          SessionIndexes = new List<SessionIndex>
                   {
                     new SessionIndex(sessionIndex ?? Session.SessionIndex)
                   }
        };

      var xml = logoutRequest.ToXml();
      // The relay state is a GUID key, not the URL itself.
      var relayState = RelayStateSession.Add(new RelayState(returnUrl.ToString(), null));
      log.Debug(string.Format("Sending LogoutRequest to slUrl={0}\nLogoutRequest:\n{1}\nReturnUrl:\n{2}\nRelayState:\n{3}",
                              Config.Instance.SLRedirectUrl, xml.OuterXmlFormatted(), returnUrl, relayState));
      EventLogger.Log(EventLogger.Action.SLORequestInited, EventLogger.Result.Success, string.Join(",", logoutRequest.SessionIndexes.Select(si => si.Index).ToArray()), string.Empty);

      SingleLogoutService.SendLogoutRequestByHTTPRedirect(response,
                                                          Config.Instance.SLRedirectUrl,
                                                          xml, relayState,
                                                          MessageSignature.GetCertificate().PrivateKey);
    }

    public void LogoutRequestRedirect(HttpResponse response, HttpRequest request)
    {
      // Receive logout request via HTTP Redirect binding
      XmlElement logoutRequestXml;
      string relayState;
      bool signed;
      SingleLogoutService.ReceiveLogoutRequestByHTTPRedirect(request, out logoutRequestXml, out relayState, out signed, null);
      // The request is passed to MessageSignature.Verify before it is parsed or acted on.
      MessageSignature.Verify(logoutRequestXml);

      var logoutRequest = new LogoutRequest(logoutRequestXml);
      log.Debug(string.Format("LogoutRequest:\n{0}\nRelayState={1}\nSigned={2}",
                              logoutRequest.ToXml().OuterXmlFormatted(), relayState, signed));

      // Handlers run before the index is cleared; if one throws, the index stays set and no logout
      // response is sent.
      Manager.Instance.OnSignedOut();
      Session.SessionIndex = null;

      EventLogger.Log(EventLogger.Action.SLORequest, EventLogger.Result.Success, string.Join(",", logoutRequest.SessionIndexes.Select(si => si.Index).ToArray()),logoutRequest.Reason);

      // Return logout response via HTTP Redirect binding
      var logoutResponse =
        new LogoutResponse
        {
          InResponseTo = logoutRequest.ID,
          Issuer = new Issuer(Config.Instance.EntityID),
          Destination = Config.Instance.SLRedirectUrl,
          Status = new Status
          {
            StatusCode =
              new StatusCode
              {
                Code = "urn:oasis:names:tc:SAML:2.0:status:Success"
              },
            StatusMessage = new StatusMessage("Successfully logged out from service")
          }
        };

      // The response always reports Success and names the request's ID in InResponseTo; the
      // received relay state is echoed back unchanged.
      var xml = logoutResponse.ToXml();
      log.Debug(string.Format("Send LogoutResponse back to Idp.\n{0}", xml));
      SingleLogoutService.SendLogoutResponseByHTTPRedirect(response,
                                                           Config.Instance.SLRedirectUrl,
                                                           xml, relayState,
                                                           MessageSignature.GetCertificate().PrivateKey);
    }

    public string LogoutResponseRedirect(HttpRequest request)
    {
      if (HttpContext.Current.Session == null)
        throw new Exception("SingleLogout currently requires session. See issue MINID-20.");
      XmlElement logoutResponseXml;
      string relayState;
      bool signed;
      SingleLogoutService.ReceiveLogoutResponseByHTTPRedirect(request, out logoutResponseXml, out relayState, out signed, null);
      var logoutResponse = new LogoutResponse(logoutResponseXml);
      log.Debug(string.Format("LogoutResponse:\n{0}\nRelayState={1}\n,Signed={2}",
                              logoutResponse.ToXml().OuterXmlFormatted(), relayState, signed));

      // Read before clearing so that the event log still records which session ended.
      var sessionIndex = Session.SessionIndex;
      // SignedOut is raised whatever the response status is; IsSuccess only decides how the event
      // is logged.
      Manager.Instance.OnSignedOut();
      Session.SessionIndex = null;

      var relayStateFromSession = RelayStateSession.Remove(relayState);

      EventLogger.Log(EventLogger.Action.SLOResponse, logoutResponse.IsSuccess() ? EventLogger.Result.Success : EventLogger.Result.Failed, sessionIndex, logoutResponse.Status);

      // Falls back to the application path when the relay state matches nothing stored in the
      // session, for example after the session was lost.
      return relayStateFromSession?.ResourceURL ?? request.ApplicationPath;
    }

  }
}
