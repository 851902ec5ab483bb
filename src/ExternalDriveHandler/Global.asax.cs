namespace ExternalDriveHandler
{
    using System;
    using System.Linq;
    using System.Web;
    using System.Web.Security;
    using System.Web.SessionState;

    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            // Load all the jobs at web app startup
            EvneLia.ExtStorageAccess storageAccess = EvneLia.ExtStorageAccess.GetInstance();
            // Jobs are loaded once, when the application domain starts, so the job list exists
            // before any page asks for it.
            storageAccess.LoadJobs();
        }

        protected void Session_Start(object sender, EventArgs e)
        {
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            // Dynamically generate the web pages.
            // Currently browser language code is used to generate web pages.
            // Following code gets the language code from the browser and construct new culture.
            // Based on the crafted culture this webpages are translated to respective languages.
            // Generating web pages dynamically.
            if ((Context.Request.UserLanguages != null) && (Context.Request.UserLanguages.Length > 0))
            {
                // Only the browser's first-preferred language is considered; later entries are
                // never used as fallbacks.
                string userLanguage =  Context.Request.UserLanguages[0];
                System.Globalization.CultureInfo culture = null;
                // Prefix matching maps any regional variant, such as "en-GB" or "fr-CA", to the
                // single supported culture for that language.
                if(userLanguage.StartsWith("en"))
                    culture = new System.Globalization.CultureInfo("en-US");
                else if(userLanguage.StartsWith("fr"))
                    culture = new System.Globalization.CultureInfo("fr-FR");
                else if (userLanguage.StartsWith("es"))
                    culture = new System.Globalization.CultureInfo("es-ES");
                else if(userLanguage.StartsWith("de"))
                    culture = new System.Globalization.CultureInfo("de-DE");
                // Any other language leaves the thread's default UI culture in place, so pages
                // fall back to the default resources.
                if (culture != null)
                    System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
        }

        protected void Application_Error(object sender, EventArgs e)
        {
        }

        protected void Session_End(object sender, EventArgs e)
        {
        }

        protected void Application_End(object sender, EventArgs e)
        {
        }
    }
}
