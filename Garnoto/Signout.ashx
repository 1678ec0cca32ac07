<%@ WebHandler Language="C#" Class="Garnoto.Signout" %>
using System;
using System.Web;
using System.Web.SessionState;

namespace Garnoto
{
    // Signs the user out of ID-porten, and back to the start page.
    public class Signout : IHttpHandler, IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            ALDEFEN.MinID.Manager.Instance.Signout(new Uri(context.Request.Url, context.Request.ApplicationPath));
        }

        public bool IsReusable
        {
            get { return false; }
        }
    }
}
