/*
 * Exposes the two-letter language code of the request thread's UI culture to the master page
 * through the protected lang field, which is set on each page load.
 */
namespace PhotoPublisher
{
    using System;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;

    public partial class PhotoPublisherMaster : System.Web.UI.MasterPage
    {
        /// <summary>
        /// Null until Page_Load assigns it.
        /// </summary>
        protected string lang;

        #region page event methods
        protected void Page_Load(object sender, EventArgs e)
        {
            lang = DetermineLanguageCode();
        }
        #endregion page event methods

        private static string DetermineLanguageCode()
        {
            // For example, the fr-FR culture that Application_BeginRequest sets for a French
            // browser gives "fr".
            return System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
        }
    }
}
