/*
 * These tests cover HistoryStore, the chat history kept in an SQLite file, and HistorySmiles,
 * which splits message text into plain text, smiley images and links. xUnit makes a new ChatTests
 * instance for each test, so each test works on its own database file, named from a new GUID in
 * the temp folder. Dispose then disconnects the store and deletes that file. The history tests
 * check that changing the passphrase re-encrypts rows, that the old five-column table gets
 * encrypted, and that renaming an account and deleting a contact's history work. The smiley tests
 * call Compile first and then look up codes and split messages.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DORDETEC.Main;
using Xunit;

namespace SJ.Tests
{
    public class ChatTests : IDisposable
    {
        private readonly string db = Path.Combine(Path.GetTempPath(), "sj-history-" + Guid.NewGuid().ToString("N") + ".db3");
        private readonly HistoryStore store = new HistoryStore();

        public void Dispose()
        {
            store.Disconnect();
            File.Delete(db);
        }

        private List<string> Texts(string account, string jid, string password)
        {
            // Each message is flattened to "type:text", so the Add call with "hello" and type 1
            // reads back as "1:hello". A whole conversation can then be compared in one assertion.
            return store.GetMessages(account, jid, password).Select(m => m.Key + ":" + m.Value).ToList();
        }

        [Fact]
        public void PassphraseChangeKeepsHistoryReadable()
        {
            store.Connect("Data Source=" + db);
            store.Add("work", "bob@localhost", "hello", 1, "old secret");
            store.Add("work", "bob@localhost", "hi there", 2, "old secret");

            // Two rows were added under "old secret", and ChangePassword is expected to return
            // that same count of two.
            Assert.Equal(2, store.ChangePassword("old secret", "new secret"));

            Assert.Equal(new[] { "1:hello", "2:hi there" }, Texts("work", "bob@localhost", "new secret"));
            // After the change, the old passphrase no longer decrypts the rows; it throws rather
            // than returning garbled text.
            Assert.ThrowsAny<CryptographicException>(() => store.GetMessages("work", "bob@localhost", "old secret"));
        }

        [Fact]
        public void WrongOldPassphraseChangesNothing()
        {
            store.Connect("Data Source=" + db);
            store.Add("work", "bob@localhost", "hello", 1, "secret");

            // A wrong old passphrase throws, and the history still opens with the original
            // passphrase, so no row was rewritten.
            Assert.ThrowsAny<CryptographicException>(() => store.ChangePassword("wrong", "new"));
            Assert.Equal(new[] { "1:hello" }, Texts("work", "bob@localhost", "secret"));
        }

        [Fact]
        public void OldPlainHistoryIsEncryptedAtStart()
        {
            // the older five-column table, as a start without internet finds it (App.CheckHistoryEncryption has not run)
            using (SQLiteConnection cn = new SQLiteConnection("Data Source=" + db))
            {
                cn.Open();
                // This is the older table, with no column for encrypted state, holding one plain
                // row of type 2.
                new SQLiteCommand("CREATE TABLE history (id INTEGER PRIMARY KEY AUTOINCREMENT, account TEXT, jid TEXT, type INT, message TEXT);" +
                    "INSERT INTO history (account, jid, type, message) VALUES ('icq', '12345', 2, 'plain words')", cn).ExecuteNonQuery();
            }
            store.Connect("Data Source=" + db);

            // The first pass encrypts the one plain row and returns 1. The second pass returns 0,
            // so running it again leaves rows that are already encrypted alone.
            Assert.Equal(1, store.EncryptAll("pw"));
            Assert.Equal(0, store.EncryptAll("pw"));
            Assert.Equal(new[] { "2:plain words" }, Texts("icq", "12345", "pw"));
        }

        [Fact]
        public void RenameAccountAndDeleteContactHistory()
        {
            store.Connect("Data Source=" + db);
            store.Add("old", "a@x", "1", 1, "");
            store.Add("old", "b@x", "2", 1, "");

            store.RenameAccount("old", "new");
            // The delete uses the new account name, so it only hits rows that the rename moved.
            store.DeleteByJid("new", "a@x");

            Assert.Equal(new[] { "new" }, store.GetAccounts());
            Assert.Equal(new[] { "b@x" }, store.GetContacts("new"));
        }

        [Fact]
        public void SmileyCodesMatchTheirImages()
        {
            HistorySmiles.Compile();
            Assert.Equal(":)", HistorySmiles.FindSmileByImage("001.png"));
            // Images run from 001.png to 080.png; 081.png has no code and gives null.
            Assert.Null(HistorySmiles.FindSmileByImage("081.png"));

            // every picker code comes back as its own image, the longer codes first (">:(" is not ":(")
            for (int i = 1; i <= 80; i++)
            {
                // The {0:000} format pads the number to three digits, so 7 becomes "007.png".
                string file = String.Format("{0:000}.png", i);
                var parts = HistorySmiles.Split(HistorySmiles.FindSmileByImage(file));
                Assert.Equal(HistorySmiles.PartKind.Smile, parts.Single().Key);
                Assert.Equal(file, parts.Single().Value);
            }
        }

        [Fact]
        public void MessageSplitsIntoTextSmileysAndLinks()
        {
            HistorySmiles.Compile();
            // The colon inside the link does not start a smiley; only the standalone ";)" becomes
            // 003.png.
            var parts = HistorySmiles.Split("see http://example.org/a:b ;) ok");

            Assert.Equal(new[] { "Text:see ", "Link:http://example.org/a:b", "Text: ", "Smile:003.png", "Text: ok" },
                parts.Select(p => p.Key + ":" + p.Value));
        }
    }
}
