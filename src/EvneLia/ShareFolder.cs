/*
 * Answers HTTP requests with XML for folder listings, the external drive list, background job
 * control and per-user preferences. ProcessRequest picks one handler by checking request
 * parameters in a fixed order, so the first key present wins. The job handlers act through the
 * object from ExtStorageAccess.GetInstance and then write the whole job list as XML, passing the
 * optional lang value, or an empty string when it is absent. Every handler sets a text/xml content
 * type, expires the response immediately and forbids storing it. Preference reads and writes are
 * keyed on the authenticated user's name.
 */
using System;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace EvneLia
{
    public class ShareFolder : IHttpHandler
    {
        /// <summary>
        /// Parameter names are looked up in Request.Params, which merges query string, form fields,
        /// cookies and server variables, so any of these sources can trigger a handler.
        /// </summary>
        const string strPath = "path";
        const string strShares = "shares";
        const string strUsbList = "usbslist";
        const string strJob = "job";
        const string strJobStatus = "jobStatus";
        const string strJobLogs = "jobLogs";
        const string strDeleteJob = "deleteJob";
        const string strDeleteAllJobs = "deleteAllJobs";
        const string strStopJob = "stopJob";
        const string strGetPref = "getPref";
        const string strSavePref = "savePref";
        const string strOverwrite = "overwrite";
        const string strXMLContentType = "text/xml";
        const string strLang = "lang";
        const string strPageNum = "pgNo";

        #region IHttpHandler Members

        /// <summary>
        /// Only the first matching key is handled. For example, a request carrying both path and
        /// job only lists folders and never starts the job. A request with none of the keys gets an
        /// empty response with default headers.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            if (context.Request.Params[strPath] != null)
            {
                // get the folders inside the given path
                ProcessSharesRequest(context);
            }
            else if (context.Request.Params[strJob] != null )
            {
                ProcessJobRequest(context);
            }
            else if (context.Request.Params[strJobStatus] != null)
            {
                ProcessJobsStatusRequest(context);
            }
            else if (context.Request.Params[strJobLogs] != null)
            {
                ProcessJobLogsRequest(context);
            }
            else if (context.Request.Params[strDeleteJob] != null)
            {
                ProcessDeleteJobRequest(context);
            }
            else if (context.Request.Params[strStopJob] != null)
            {
                ProcessJobStopRequest(context);
            }
            else if (context.Request.Params[strGetPref] != null)
            {
                ProcessGetPrefRequest(context);
            }
            else if (context.Request.Params[strSavePref] != null)
            {
                ProcessSavePrefRequest(context);
            }
            else if (context.Request.Params[strDeleteAllJobs] != null)
            {
                ProcessDeleteAllJobsRequest(context);
            }
        }

        /// <summary>
        /// Any overwrite value that Convert.ToBoolean cannot read, such as "1", throws, and the
        /// empty catch swallows it. The same happens if saving fails. Nothing is saved and the
        /// response body stays empty either way, so the caller cannot tell success from failure.
        /// </summary>
        private void ProcessSavePrefRequest(HttpContext context)
        {
            context.Response.ContentType = strXMLContentType;
            context.Response.Expires = 0;
            context.Response.Cache.SetNoStore();

            // Without an overwrite parameter the request still gets the XML headers but changes
            // nothing.
            if (context.Request.Params[strOverwrite] != null)
            {
                try
                {
                    bool bOverwrite = Convert.ToBoolean(context.Request.Params[strOverwrite]);
                    Preferences pref = new Preferences(context.User.Identity.Name);
                    pref.OverwriteFile = bOverwrite;
                    pref.Save();
                }
                catch { }
            }
        }

        /// <summary>
        /// Loads the caller's stored preferences and writes their XML form directly to the response
        /// stream.
        /// </summary>
        private void ProcessGetPrefRequest(HttpContext context)
        {
            context.Response.ContentType = strXMLContentType;
            context.Response.Expires = 0;
            context.Response.Cache.SetNoStore();

            XmlTextWriter tw = new XmlTextWriter(context.Response.Output);
            Preferences pref = new Preferences(context.User.Identity.Name);
            pref.Load();
            pref.GetXml().WriteTo(tw);
        }

        /// <summary>
        /// The job id is passed to StopJob as given. The status list is built only after the stop
        /// call, so it reflects the stop request.
        /// </summary>
        private void ProcessJobStopRequest(HttpContext context)
        {
            string jobId = context.Request.Params[strStopJob];

            ExtStorageAccess extAccess = ExtStorageAccess.GetInstance();

            context.Response.ContentType = strXMLContentType;
            context.Response.Expires = 0;
            context.Response.Cache.SetNoStore();

            extAccess.StopJob(jobId);

            XmlTextWriter tw = new XmlTextWriter(context.Response.Output);
            string strLanguage = "";
            if (context.Request.Params[strLang] != null)
            {
                strLanguage = context.Request.Params[strLang];
            }
            extAccess.GetAllJobsXML(strLanguage).WriteTo(tw);
        }

        private void ProcessJobLogsRequest(HttpContext context)
        {
            // Reading the query value again is safe because ProcessRequest only calls this method
            // when jobLogs is present.
            string jobId = context.Request.Params[strJobLogs];

            int pageNumber = 1;
            if (context.Request.Params[strPageNum] != null)
            {
                // If TryParse fails it sets pageNumber to 0, which the next check turns into 1.
                // For example, "abc" gives 0 and then 1. Negative numbers such as "-2" pass
                // through unchanged.
                int.TryParse(context.Request.Params[strPageNum], out pageNumber);
                if (pageNumber == 0)
                {
                    pageNumber = 1;
                }
            }

            ExtStorageAccess extAccess = ExtStorageAccess.GetInstance();

            context.Response.ContentType = strXMLContentType;
            context.Response.Expires = 0;
            context.Response.Cache.SetNoStore();

            XmlTextWriter tw = new XmlTextWriter(context.Response.Output);
            string strLanguage = "";
            if (context.Request.Params[strLang] != null)
            {
                strLanguage = context.Request.Params[strLang];
            }
            extAccess.GetJobLogs(jobId, pageNumber, strLanguage).WriteTo(tw);
        }

        private void ProcessDeleteJobRequest(HttpContext context)
        {
            string jobId = context.Request.Params[strDeleteJob];

            ExtStorageAccess extAccess = ExtStorageAccess.GetInstance();

            context.Response.ContentType = strXMLContentType;
            context.Response.Expires = 0;
            context.Response.Cache.SetNoStore();

            // The job is deleted before the list is built, so a removed job no longer appears in
            // the returned XML.
            extAccess.DeleteJob(jobId);

            XmlTextWriter tw = new XmlTextWriter(context.Response.Output);
            string strLanguage = "";
            if (context.Request.Params[strLang] != null)
            {
                strLanguage = context.Request.Params[strLang];
            }
            extAccess.GetAllJobsXML(strLanguage).WriteTo(tw);
        }

        private void ProcessDeleteAllJobsRequest(HttpContext context)
        {
            ExtStorageAccess extAccess = ExtStorageAccess.GetInstance();
            context.Response.ContentType = strXMLContentType;
            context.Response.Expires = 0;
            context.Response.Cache.SetNoStore();

            // All jobs are cleared first, so the job list written afterwards holds whatever
            // ExtStorageAccess still reports after the clear.
            extAccess.DeleteAlljobs();

            XmlTextWriter tw = new XmlTextWriter(context.Response.Output);
            string strLanguage = "";
            if (context.Request.Params[strLang] != null)
            {
                strLanguage = context.Request.Params[strLang];
            }
            extAccess.GetAllJobsXML(strLanguage).WriteTo(tw);
        }

        private void ProcessJobRequest(HttpContext context)
        {
            ExtStorageAccess extAccess = ExtStorageAccess.GetInstance();

            // The raw job parameter and the user name go to ExtStorageAccess before any response
            // header is set. The reply is the full job list rather than just the new job.
            extAccess.StartExtStorageAccessJob(context.Request.Params[strJob], context.User.Identity.Name);

            context.Response.ContentType = strXMLContentType;
            context.Response.Expires = 0;
            context.Response.Cache.SetNoStore();

            XmlTextWriter tw = new XmlTextWriter(context.Response.Output);
            string strLanguage = "";
            if (context.Request.Params[strLang] != null)
            {
                strLanguage = context.Request.Params[strLang];
            }
            extAccess.GetAllJobsXML(strLanguage).WriteTo(tw);
        }

        /// <summary>
        /// A read-only poll that performs no action and only returns the current job list.
        /// </summary>
        private void ProcessJobsStatusRequest(HttpContext context)
        {
            ExtStorageAccess extAccess = ExtStorageAccess.GetInstance();

            context.Response.ContentType = strXMLContentType;
            context.Response.Expires = 0;
            context.Response.Cache.SetNoStore();

            XmlTextWriter tw = new XmlTextWriter(context.Response.Output);
            string strLanguage = "";
            if (context.Request.Params[strLang] != null)
            {
                strLanguage = context.Request.Params[strLang];
            }
            extAccess.GetAllJobsXML(strLanguage).WriteTo(tw);
        }

        private void ProcessSharesRequest(HttpContext context)
        {
            string fileList = context.Request.Params[strPath];

            // Trim cannot see null here because ProcessRequest routes to this method only when
            // path is present.
            fileList = fileList.Trim();

            FileUtils fUtils = new FileUtils();
            fUtils.Context = context;

            // Only the presence of shares matters; its value is ignored.
            if( context.Request.Params[strShares] != null )
            {
                fUtils.UsbRequest = true;
            }

            XElement outputXml = null;
            // When usbslist is present the drive list is returned, and the already-required path
            // value is not used.
            if (context.Request.Params[strUsbList] != null)
            {
                outputXml = fUtils.ReturnExternalAccessDriveInfo();
            }
            else
            {
                outputXml = fUtils.ListFolderData(context.User.Identity.Name, fileList);
            }

            context.Response.ContentType = strXMLContentType;
            context.Response.Expires = 0;
            context.Response.Cache.SetNoStore();

            XmlTextWriter tw = new XmlTextWriter(context.Response.Output);
            outputXml.WriteTo(tw);
        }

        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request instead of
        /// reusing one.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        #endregion
    }
}
