/*
 * Checks what the sharecontents handler answers for browsing: which shares and items each user
 * sees and their read-only flags, as set by the fixture's homeserver.xml, error answers for paths
 * outside the shares root, in others' shares or missing, and the USB drive list. All tests run
 * against the one started application and folder tree that the Server collection shares.
 */
namespace ExternalDriveHandler.Tests
{
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Xunit;

    [Collection("Server")]
    public class ShareFolderTests
    {
        /// <summary>
        /// Single throws when no Item, or more than one, has the name, so a missing or doubled
        /// entry fails the test.
        /// </summary>
        private static string ReadOnly(XElement folder, string name)
        {
            return (string)folder.Elements("Item").Single(item => (string)item.Attribute("name") == name).Attribute("ro");
        }

        [Fact]
        public void BrowseListsTheSharesOfTheSignedInUserWithTheirReadOnlyFlag()
        {
            ServerFixture.MakeFolder(Path.Combine(ServerFixture.Shares, "Photos", "sub"), "p.jpg");

            XElement root = ServerFixture.Request("alice", "path=/");
            // Private is absent because only bob has a rule for it; folder names end in a slash.
            Assert.Equal(new[] { "Music/", "Photos/", "Users/" }, root.Elements("Item").Select(item => (string)item.Attribute("name")).OrderBy(name => name));
            Assert.Equal("False", ReadOnly(root, "Photos/"));
            Assert.Equal("True", ReadOnly(root, "Music/"));
            Assert.Equal("True", ReadOnly(root, "Users/"));

            // The alice share has no rule for bob, so he sees only his own folder.
            XElement users = ServerFixture.Request("bob", "path=/Users/");
            Assert.Equal("bob/", (string)users.Elements("Item").Single().Attribute("name"));
            Assert.Equal("False", ReadOnly(users, "bob/"));

            // Files take their share's permission: alice is ReadWrite on Photos, giving False, and
            // bob is ReadOnly, giving True.
            XElement sub = ServerFixture.Request("alice", "path=Photos/sub/");
            Assert.Equal("False", ReadOnly(sub, "p.jpg"));
            Assert.Equal("True", ReadOnly(ServerFixture.Request("bob", "path=Photos/sub/"), "p.jpg"));
        }

        [Fact]
        public void PathOutsideTheSharesRootOrInAShareTheUserMayNotSeeAnswersError()
        {
            Assert.Equal("error", ServerFixture.Request("alice", "path=Users/bob/").Name.LocalName);
            Assert.Equal("error", ServerFixture.Request("alice", "path=../").Name.LocalName);
            // sharesX begins with the same letters as the shares folder but lies outside it.
            Assert.Equal("error", ServerFixture.Request("alice", "path=../sharesX/").Name.LocalName);
            Assert.Equal("error", ServerFixture.Request("alice", "path=Missing/").Name.LocalName);
        }

        [Fact]
        public void UsbDrivesAreListedAndTheirFoldersBrowsed()
        {
            ServerFixture.MakeFolder(ServerFixture.Usb, "usb.txt");

            XElement devices = ServerFixture.Request("alice", "path=x&usbslist=1");
            Assert.Equal(new[] { "Flash Disk", "Portable Drive" }, devices.Elements("Device").Select(device => (string)device.Attribute("Model")));
            XElement disk = devices.Elements("Device").First();
            // A drive's Name is its full folder path plus a slash, and that name works as a path
            // when shares=1 is given.
            Assert.Equal(ServerFixture.Usb + "/", (string)disk.Attribute("Name"));
            Assert.True((long)disk.Attribute("TotalSpace") > 0);
            Assert.NotNull(disk.Attribute("Vol"));
            Assert.True((long)disk.Attribute("FreeSpace") > 0);

            XElement folder = ServerFixture.Request("alice", "path=" + (string)disk.Attribute("Name") + "&shares=1");
            Assert.Contains(folder.Elements("Item"), item => (string)item.Attribute("name") == "usb.txt");

            // a drive that the query can't read (here one without a model) makes the list an error
            string dataFile = Path.Combine(ServerFixture.Root, "homeserver.xml");
            // The data file is shared by every test in the collection, so the finally block puts
            // the original text back.
            string data = File.ReadAllText(dataFile);
            File.WriteAllText(dataFile, data.Replace(" model='Portable Drive'", ""));
            try
            {
                Assert.Equal("error", ServerFixture.Request("alice", "path=x&usbslist=1").Name.LocalName);
            }
            finally
            {
                File.WriteAllText(dataFile, data);
            }
        }
    }
}
