/*
 * Builds JPEGs whose EXIF holds a chosen date taken, then checks that ImageInfo turns a valid past
 * date into a DateTime string and leaves DateTaken null for a future or malformed one.
 */
namespace ExternalDriveHandler.Tests
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Text;
    using EvneLia;
    using Xunit;

    public class ImageInfoTests
    {
        /// <summary>
        /// Writes a small JPEG whose EXIF segment holds the given date taken (tag 0x9003).
        /// </summary>
        private static string WriteJpeg(string dateTaken)
        {
            MemoryStream jpeg = new MemoryStream();
            using (Bitmap bitmap = new Bitmap(8, 8))
            {
                bitmap.Save(jpeg, ImageFormat.Jpeg);
            }
            MemoryStream exif = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(exif);
            // The APP1 payload starts with the EXIF name and two zero bytes, then a little-endian
            // TIFF header whose IFD0 offset, 8, counts from the II bytes.
            writer.Write(Encoding.ASCII.GetBytes("Exif\0\0II*\0"));
            writer.Write(8);
            // IFD0: one entry, the pointer to the EXIF IFD at 26
            writer.Write((short)1); writer.Write((ushort)0x8769); writer.Write((short)4); writer.Write(1); writer.Write(26); writer.Write(0);
            // EXIF IFD: one entry, the date taken, an ASCII value at 44
            writer.Write((short)1); writer.Write((ushort)0x9003); writer.Write((short)2); writer.Write(dateTaken.Length + 1); writer.Write(44); writer.Write(0);
            // Each IFD takes 2 count bytes, one 12-byte entry and 4 next-offset bytes, 18 in all,
            // so IFD0 at 8 ends at 26 and the EXIF IFD at 26 ends at 44, where this string starts.
            writer.Write(Encoding.ASCII.GetBytes(dateTaken + "\0"));

            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
            using (FileStream file = File.Create(path))
            {
                // The APP1 segment goes right after the JPEG's first two bytes, its start-of-image
                // marker; its big-endian length counts the two length bytes as well as the
                // payload.
                file.Write(jpeg.ToArray(), 0, 2);
                file.Write(new byte[] { 0xFF, 0xE1, (byte)((exif.Length + 2) >> 8), (byte)(exif.Length + 2) }, 0, 4);
                exif.WriteTo(file);
                file.Write(jpeg.ToArray(), 2, (int)jpeg.Length - 2);
            }
            return path;
        }

        [Fact]
        public void DateTakenIsReadFromThePhotosExif()
        {
            string path = WriteJpeg("2009:07:14 18:30:05");
            // The expected text is DateTime.ToString in the current culture, so the test holds in
            // any locale.
            Assert.Equal(new DateTime(2009, 7, 14, 18, 30, 5).ToString(), new ImageInfo(path).DateTaken);
            File.Delete(path);
        }

        [Fact]
        public void DateTakenStaysNullForAFutureOrUnreadableDate()
        {
            string future = WriteJpeg(DateTime.Now.AddYears(1).ToString("yyyy:MM:dd HH:mm:ss"));
            // A month of 00 can't form a date.
            string unreadable = WriteJpeg("2009:00:14 18:30:05");
            Assert.Null(new ImageInfo(future).DateTaken);
            Assert.Null(new ImageInfo(unreadable).DateTaken);
            Assert.Throws<ArgumentOutOfRangeException>(() => ImageInfo.ConvertEXIFStringToDate("2009:07:14"));
            File.Delete(future);
            File.Delete(unreadable);
        }
    }
}
