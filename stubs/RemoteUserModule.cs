// Stand-in for the home server's sign-in: makes the user named by the REMOTE_USER server variable
// (nginx hands on the user name of the request's Basic authorization) the request's User.
namespace Stubs
{
    using System;
    using System.Security.Principal;
    using System.Web;

    public class RemoteUserModule : IHttpModule
    {
        const string strRemoteUser = "REMOTE_USER";

        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += OnAuthenticateRequest;
        }

        private static void OnAuthenticateRequest(object sender, EventArgs e)
        {
            HttpContext context = ((HttpApplication)sender).Context;
            string user = context.Request.ServerVariables[strRemoteUser];
            if (!String.IsNullOrEmpty(user))
            {
                context.User = new GenericPrincipal(new GenericIdentity(user), new string[0]);
            }
        }

        public void Dispose()
        {
        }
    }
}
