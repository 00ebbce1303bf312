/*
 * The message history database behind the History window (history.db3, table "history").
 * The table's five columns (id, account, jid, type, message) are the ones App.CheckHistoryEncryption
 * expects before it adds "encrypted"; a new database is created with all six. The message text is
 * stored encrypted (AES, with an HMAC) under a key derived from the PGP pass phrase (App.RTPGPPassword), so a
 * pass phrase change re-encrypts the rows (ChangePassword) before the secret key itself is changed.
 * Plain class without WPF; the window passes the pass phrase in.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DORDETEC.Main
{
    public class HistoryStore
    {
        private SQLiteConnection cn;

        public void Connect(string connectionString)
        {
            lock (this)
            {
                cn = new SQLiteConnection(connectionString);
                cn.Open();
                Execute("CREATE TABLE IF NOT EXISTS history (id INTEGER PRIMARY KEY AUTOINCREMENT, account TEXT, jid TEXT, type INT, message TEXT, encrypted INT DEFAULT 0)");
                // An older five-column table gets the column as App.CheckHistoryEncryption adds it
                if (Query("PRAGMA table_info(history)").Count == 5)
                    Execute("ALTER TABLE history ADD encrypted INT DEFAULT 0");
                Execute("CREATE INDEX IF NOT EXISTS encrypted_index ON history(encrypted)");
            }
        }

        public void Disconnect()
        {
            lock (this)
            {
                if (cn != null)
                {
                    cn.Close();
                    cn = null;
                    SQLiteConnection.ClearAllPools();
                }
            }
        }

        private SQLiteCommand Command(string sql, params object[] values)
        {
            SQLiteCommand sc = new SQLiteCommand(sql, cn);
            for (int i = 0; i < values.Length; i++)
                sc.Parameters.AddWithValue("@p" + i, values[i]);
            return sc;
        }

        private void Execute(string sql, params object[] values)
        {
            using (SQLiteCommand sc = Command(sql, values))
                sc.ExecuteNonQuery();
        }

        private List<object[]> Query(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (SQLiteCommand sc = Command(sql, values))
            using (SQLiteDataReader r = sc.ExecuteReader())
            {
                while (r.Read())
                {
                    object[] row = new object[r.FieldCount];
                    r.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }

        public void Add(string account, string jid, string text, int type, string password)
        {
            lock (this)
                Execute("INSERT INTO history (account, jid, type, message, encrypted) VALUES (@p0, @p1, @p2, @p3, 1)",
                    account, jid, type, Encrypt(text, password));
        }

        public List<string> GetAccounts()
        {
            List<string> list = new List<string>();
            lock (this)
                foreach (object[] row in Query("SELECT DISTINCT account FROM history ORDER BY account"))
                    list.Add(Convert.ToString(row[0]));
            return list;
        }

        public List<string> GetContacts(string account)
        {
            List<string> list = new List<string>();
            lock (this)
                foreach (object[] row in Query("SELECT DISTINCT jid FROM history WHERE account=@p0 ORDER BY jid", account))
                    list.Add(Convert.ToString(row[0]));
            return list;
        }

        /// <summary>The contact's messages in the order written: (type, readable text).</summary>
        public List<KeyValuePair<int, string>> GetMessages(string account, string jid, string password)
        {
            List<KeyValuePair<int, string>> list = new List<KeyValuePair<int, string>>();
            lock (this)
                foreach (object[] row in Query("SELECT type, message, encrypted FROM history WHERE account=@p0 AND jid=@p1 ORDER BY id", account, jid))
                {
                    string text = Convert.ToString(row[1]);
                    if (Convert.ToInt32(row[2]) != 0)
                        text = Decrypt(text, password);
                    list.Add(new KeyValuePair<int, string>(Convert.ToInt32(row[0]), text));
                }
            return list;
        }

        public void DeleteByJid(string account, string jid)
        {
            lock (this)
                Execute("DELETE FROM history WHERE account=@p0 AND jid=@p1", account, jid);
        }

        public void RenameAccount(string oldAccount, string newAccount)
        {
            lock (this)
                Execute("UPDATE history SET account=@p0 WHERE account=@p1", newAccount, oldAccount);
        }

        /// <summary>Encrypts the rows still stored in plain text; returns how many.</summary>
        public int EncryptAll(string password)
        {
            lock (this)
                return Recrypt("SELECT id, message FROM history WHERE encrypted=0", null, password);
        }

        /// <summary>Re-encrypts every row from the old pass phrase to the new one, all or nothing.</summary>
        public int ChangePassword(string oldPassword, string newPassword)
        {
            lock (this)
                return Recrypt("SELECT id, message FROM history WHERE encrypted=1", oldPassword, newPassword);
        }

        private int Recrypt(string select, string oldPassword, string newPassword)
        {
            List<object[]> rows = Query(select);
            using (SQLiteTransaction t = cn.BeginTransaction())
            {
                foreach (object[] row in rows)
                {
                    string text = Convert.ToString(row[1]);
                    if (oldPassword != null)
                        text = Decrypt(text, oldPassword);
                    Execute("UPDATE history SET message=@p0, encrypted=1 WHERE id=@p1", Encrypt(text, newPassword), row[0]);
                }
                t.Commit();
            }
            return rows.Count;
        }

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password ?? ""), salt, 1000))
                return kdf.GetBytes(64);
        }

        private static byte[] Mac(byte[] key, byte[] data, int count)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key.Skip(32).ToArray()))
                return hmac.ComputeHash(data, 0, count);
        }

        /// <summary>Base64 of salt (16 bytes), IV (16 bytes), AES-CBC cipher text and its HMAC-SHA256.</summary>
        public static string Encrypt(string text, string password)
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            byte[] key = DeriveKey(password, salt);
            using (Aes aes = Aes.Create())
            {
                aes.Key = key.Take(32).ToArray();
                aes.GenerateIV();
                byte[] data = Encoding.UTF8.GetBytes(text);
                byte[] cipher;
                using (ICryptoTransform e = aes.CreateEncryptor())
                    cipher = e.TransformFinalBlock(data, 0, data.Length);
                byte[] raw = salt.Concat(aes.IV).Concat(cipher).ToArray();
                return Convert.ToBase64String(raw.Concat(Mac(key, raw, raw.Length)).ToArray());
            }
        }

        /// <summary>Throws CryptographicException when the pass phrase is not the one the text was stored with.</summary>
        public static string Decrypt(string data, string password)
        {
            byte[] raw = Convert.FromBase64String(data);
            byte[] key = DeriveKey(password, raw.Take(16).ToArray());
            int length = raw.Length - 32;
            if (!Mac(key, raw, length).SequenceEqual(raw.Skip(length)))
                throw new CryptographicException("The history was stored with another pass phrase");
            using (Aes aes = Aes.Create())
            {
                aes.Key = key.Take(32).ToArray();
                aes.IV = raw.Skip(16).Take(16).ToArray();
                using (ICryptoTransform d = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(d.TransformFinalBlock(raw, 32, length - 32));
            }
        }
    }
}
