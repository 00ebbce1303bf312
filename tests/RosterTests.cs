/*
 * Round-trips roster contacts through the offline contact file and checks how importing an
 * unrelated file reports failure. The write test uses a name with quotes, an ampersand and angle
 * brackets, and a null name that must read back as an empty string. The import signals completion
 * through a callback, so the test waits on it for up to ten seconds before reading the manager's
 * static result fields.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DORDETEC.Main;
using Xunit;

namespace SJ.Tests
{
    public class RosterTests
    {
        [Fact]
        public void ExportedContactsReadBack()
        {
            string file = Path.GetTempFileName();
            var contacts = new List<RosterContactData>
            {
                new RosterContactData { imId = "ann@localhost", name = "Ann \"A\" & <B>", groupName = "Friends" },
                new RosterContactData { imId = "bob@localhost", name = null, groupName = "" }
            };
            // WriteFile returns the number of contacts written, here both entries.
            Assert.Equal(2, OfflineContactManager.WriteFile(file, contacts));

            List<RosterContactData> read = OfflineContactManager.ReadFile(file);
            Assert.Equal(2, read.Count);
            Assert.Equal("ann@localhost", read[0].imId);
            Assert.Equal("Ann \"A\" & <B>", read[0].name);
            Assert.Equal("Friends", read[0].groupName);
            Assert.Equal("", read[1].name);
        }

        [Fact]
        public void ImportOfAnotherFileReportsTheError()
        {
            string file = Path.GetTempFileName();
            // A history document rather than a contact list, so the import must end with no
            // contacts and some error text.
            File.WriteAllText(file, "<history><message/></history>");
            var done = new ManualResetEvent(false);

            OfflineContactManager.ImportContacts(null, file, () => done.Set());

            Assert.True(done.WaitOne(10000));
            Assert.False(OfflineContactManager.isOk);
            Assert.Equal(0, OfflineContactManager.total);
            Assert.NotEqual("", OfflineContactManager.errorText);
        }
    }
}
