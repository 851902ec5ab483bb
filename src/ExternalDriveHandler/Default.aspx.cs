using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ExternalDriveHandler
{
    public class Default : System.Web.UI.Page
    {
        protected HiddenField swfLang;

        protected void Page_Load(object sender, EventArgs e)
        {
            swfLang.Value = GetSwfLang(Request);
        }

        /// <summary>
        /// Falls back to an empty string when the browser sends no or an empty language list, so
        /// the hidden field is never left unset.
        /// </summary>
        private static string GetSwfLang(HttpRequest request)
        {
            if (request.UserLanguages != null && request.UserLanguages.Length > 0)
            {
                return request.UserLanguages[0];
            }
            return "";
        }

    }
}
