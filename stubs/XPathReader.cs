// Stand-in for GotDotNet.XPath.XPathReader, which no package registry serves: a small replacement
// that selects the nodes of an XML file matching an XPath expression with System.Xml.XPath.
namespace GotDotNet.XPath
{
    using System.Xml.XPath;

    /// <summary>
    /// Reads, one at a time, the nodes of an XML file that match an XPath expression.
    /// </summary>
    public class XPathReader
    {
        private XPathNodeIterator matches;

        /// <summary>
        /// Reads the file whole, so that it is free again before the first match is read.
        /// </summary>
        public XPathReader(string fileName, string xpath)
        {
            this.matches = new XPathDocument(fileName).CreateNavigator().Select(xpath);
        }

        /// <summary>
        /// Moves to the next matching node; false once there is none.
        /// </summary>
        public bool ReadUntilMatch()
        {
            return this.matches.MoveNext();
        }

        /// <summary>
        /// The markup of the current matching node and its children.
        /// </summary>
        public string ReadOuterXml()
        {
            return this.matches.Current.OuterXml;
        }

        public void Close()
        {
            this.matches = null;
        }
    }
}
