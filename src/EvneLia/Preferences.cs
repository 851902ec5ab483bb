namespace EvneLia
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Preferences class mainly concetrates on saving the preferences for the users.
    /// </summary>
    public class Preferences
    {
        /// <summary>
        /// File name for External drive Handler preferences file.
        /// </summary>
        public static readonly string fileName = Path.DirectorySeparatorChar + "preferences.xml";

        /// <summary>
        /// Object lock for the preferences.
        /// </summary>
        private static object prefLock = new object();

        /// <summary>
        /// String to represent user preferences
        /// </summary>
        public const string strUser = "user";

        /// <summary>
        /// String to represent external drive handler overall preferences
        /// </summary>
        public const string strPreferences = "Prferences";

        /// <summary>
        /// String for name attribute in the User preferences
        /// </summary>
        public const string strNameAttr = "name";

        /// <summary>
        /// String for overwrite files in the destination.
        /// </summary>
        public const string strOverwriteAttr = "overwrite";

        /// <summary>
        /// Private data member to store current user name
        /// </summary>
        private string user;

        /// <summary>
        /// Private data member to store the user specify preferences file name
        /// </summary>
        private string userFile;

        /// <summary>
        /// Preferences option to specify the Overwrite files in the destination.
        /// </summary>
        private bool overwriteFile;

        /// <summary>
        /// Public property to specify the overwrite file preference.
        /// </summary>
        public bool OverwriteFile
        {
            get { return this.overwriteFile; }
            set { this.overwriteFile = value; }
        }

        /// <summary>
        /// Constructor takes the user name, later based on the user preferences currently logged in user's preferences will be loaded.
        /// </summary>
        /// <param name="user">User for whom the preferences are needed</param>
        public Preferences(string user)
        {
            this.user = user;
        }

        /// <summary>
        /// Load the preferences from the preferences file based on the user.
        /// </summary>
        public void Load()
        {
            // fileName begins with the path separator, so it is appended directly to JobsDir. If the file
            // is missing, overwriteFile keeps its current value.
            if (File.Exists(ExtStorageAccess.JobsDir + fileName))
            {
                XElement prefXml = XElement.Load(ExtStorageAccess.JobsDir + fileName);

                // if user is there, get respective elemnets child element overwrite
                var userPrefXMLElems = from node in prefXml.Elements(Preferences.strUser)
                             where node.Attribute(Preferences.strNameAttr).Value ==  this.user
                             select node;
                
                // default value for the overwrite and enalbed
                this.overwriteFile = false;
                // Only the first entry for a user is read, so duplicate entries for the same user
                // are ignored.
                if (userPrefXMLElems.Count() > 0)
                {
                    XElement userPrefXMLElem = userPrefXMLElems.First();
                    // The value must be "True" or "False" in any letter case; anything else makes
                    // Convert.ToBoolean throw FormatException.
                    this.overwriteFile = Convert.ToBoolean(userPrefXMLElem.Attribute(Preferences.strOverwriteAttr).Value);
                }
            }
        }

        /// <summary>
        /// Return the user preferences to the get preferences page variable 
        /// </summary>
        /// <returns>XML Prefernece element</returns>
        public XElement GetXml()
        {
            // This returns only the current user's value, as an overwrite child element rather
            // than the attribute form used in the file.
            XElement prefXml = new XElement(Preferences.strPreferences, new XElement(Preferences.strOverwriteAttr));
            prefXml.Element(Preferences.strOverwriteAttr).Value = this.OverwriteFile.ToString();

            return prefXml;
        }

        /// <summary>
        /// Save the preferences for the user
        /// </summary>
        public void Save()
        {
            // The file is read, changed and written under prefLock, so two users saving at once
            // both keep their change.
            lock (prefLock)
            {
                if (!Directory.Exists(ExtStorageAccess.JobsDir))
                {
                    Directory.CreateDirectory(ExtStorageAccess.JobsDir);
                }

                XElement prefXml = null;
                if (File.Exists(ExtStorageAccess.JobsDir + fileName))
                {
                    // if file exits then load and modify the local preferences
                    prefXml = XElement.Load(ExtStorageAccess.JobsDir + fileName);

                    // read the preferences for the current users.
                    var userPrefXMLElems = from node in prefXml.Elements(Preferences.strUser)
                                 where node.Attribute(Preferences.strNameAttr).Value == this.user
                                 select node;

                    if (userPrefXMLElems.Count() > 0)
                    {
                        // modify the existing one
                        XElement userPrefXMLElem = userPrefXMLElems.First();
                        // bool.ToString writes "True" or "False", which Load reads back with
                        // Convert.ToBoolean.
                        userPrefXMLElem.SetAttributeValue(Preferences.strOverwriteAttr, this.overwriteFile.ToString());
                    }
                    else
                    {
                        // add new element for the user
                        XElement userPrefXMLElem = new XElement(Preferences.strUser, new XAttribute(Preferences.strNameAttr, this.user),
                                                                                new XAttribute(Preferences.strOverwriteAttr, this.overwriteFile.ToString()));
                        prefXml.Add(userPrefXMLElem);
                    }
                }
                else
                {
                    // No file, just construct the preferences for the user
                    prefXml = new XElement(Preferences.strPreferences, new XElement(Preferences.strUser, new XAttribute(Preferences.strNameAttr, this.user),
                                                                                new XAttribute(Preferences.strOverwriteAttr, this.overwriteFile.ToString())));
                }

                // save the preferences
                Preferences.SavePrefFile(prefXml);
            }
        }

        /// <summary>
        /// Helper static method to save the preferences object to the external drive access preferences file.
        /// </summary>
        /// <param name="prefXml">an element to save</param>
        private static void SavePrefFile(XElement prefXml)
        {
            if (prefXml != null)
            {
                // Critical section to save the prefernces for the user
                lock (prefLock)
                {
                    prefXml.Save(ExtStorageAccess.JobsDir + fileName);
                }
            }
        }
    }
}
