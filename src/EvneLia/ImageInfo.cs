namespace EvneLia
{
    using System;
    using System.Text;
    using System.Web;

    public class ImageInfo
    {
        private string strDateTaken;
        
        /// <summary>
        /// Property to expose image taken date
        /// </summary>
        public string DateTaken
        {
            get
            {
                return this.strDateTaken;
            }
        }

        /// <summary>
        /// Constructor, reads the file and tries to extract Exif taken date info
        /// </summary>
        /// <param name="filePath"></param>
        public ImageInfo(string filePath)
        {
            try
            {
                using (System.Drawing.Image image = System.Drawing.Image.FromFile(filePath))
                {
                    // Read the EXIF taken date
                    int dateTakenId = int.Parse("9003", System.Globalization.NumberStyles.AllowHexSpecifier);
                    // GetPropertyItem throws when the image has no date-taken tag; the catch below
                    // then leaves DateTaken null.
                    System.Drawing.Imaging.PropertyItem prop = image.GetPropertyItem(dateTakenId);
                    //EXIF uses the format "YYYY:MM:DD HH:MM:SS" with no time
                    //zone component. Pass these to the DateTime constructor
                    byte[] data = prop.Value;
                    // EXIF ASCII values usually end in a null terminator; the fixed offsets used
                    // by the parser ignore it.
                    string strdate = System.Text.Encoding.ASCII.GetString(data);
                    DateTime dt = ConvertEXIFStringToDate(strdate);
                    
                    // if date read is valid date time value, store it as string format
                    if (dt <= DateTime.Now)
                    {
                        // Dates later than now are discarded and DateTaken stays null, so callers
                        // must be able to handle a missing value.
                        this.strDateTaken = dt.ToString();
                    }
                }
            }
            catch
            {
                // if cannot extract Exif info, ignore it here, will handle it else where for date info.
            }
        }

        /// <summary>
        /// COnvert Exif date string to DateTime string
        /// </summary>
        /// <param name="date">DateTime string</param>
        /// <returns></returns>
        public static DateTime ConvertEXIFStringToDate(string date)
        {
            int year, month, day, hour, min, sec;
            // Fixed offsets need at least 19 characters; a shorter string throws
            // ArgumentOutOfRangeException. Example: "2009:07:14 18:30:05" gives year 2009, month
            // 7, day 14, 18:30:05.
            string strYear = date.Substring(0,4);
            string strMonth = date.Substring(5,2);
            string strDay = date.Substring(8,2);
            string strTime = date.Substring(11,8);
            
            // initialize to zero i.e in case if we not able to read any values
            int.TryParse(strYear,out year);
            // A failed parse leaves the value at 0. A zero month or day then makes the DateTime
            // constructor throw.
            int.TryParse(strMonth,out month);
            int.TryParse(strDay,out day);

            // Time will not be in correct format some times
            string[] timeSplit = strTime.Split(new char[]{':'});
            int.TryParse(timeSplit[0],out hour);
            int.TryParse(timeSplit[1],out min);
            int.TryParse(timeSplit[2],out sec);

            // Out-of-range parts throw here; the constructor of ImageInfo catches this.
            return new DateTime(year, month, day, hour, min, sec);
        }
    }
}
