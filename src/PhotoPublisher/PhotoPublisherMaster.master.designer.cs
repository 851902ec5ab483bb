namespace PhotoPublisher
{
    public partial class PhotoPublisherMaster
    {
        protected global::System.Web.UI.WebControls.Localize EDATitle;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Localize PhotoPublisherLabel;

        protected global::System.Web.UI.WebControls.Image helpIcon;

        protected global::System.Web.UI.WebControls.Localize help;

        protected global::System.Web.UI.WebControls.Image homeIcon;

        protected global::System.Web.UI.WebControls.Localize homeLink;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder mainContent;

        protected global::System.Web.UI.WebControls.Localize ExternalStorageAccessFooter;
    }
}
