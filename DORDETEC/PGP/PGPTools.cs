/*
 * Creates, reads and converts OpenPGP keys, and encrypts and decrypts chat text with them through
 * BouncyCastle. Every exported key and every encrypted message is written as ASCII armor by Armor.
 * Contact keys arrive as text whose line feeds may have been stripped, so RestoreLineFeeds
 * rebuilds the armor before EncryptionKey picks the first encryption-capable key. Encryption wraps
 * UTF-8 text in a literal packet, then in an AES-256 packet addressed to one public key. Decrypt
 * reverses this with the own secret key ring and the pass phrase, and it also accepts a
 * compression layer.
 */
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace PGP
{
    /// <summary>
    /// OpenPGP work over BouncyCastle. The own keys are armored files (one RSA key that signs and
    /// encrypts); contacts' keys are armored strings. Pass phrases are UTF-8; a null or empty one
    /// means an unprotected key. The chat payload (jabber:x:encrypted, ICQ pgp:msg) is the armored
    /// message without its header and footer.
    /// </summary>
    public static partial class PGPTools
    {
        /// <summary>
        /// Armor markers that RestoreLineFeeds and Decrypt search for or add; the searches are
        /// ordinal, so case and dashes must match exactly.
        /// </summary>
        const string PublicKeyBegin = "-----BEGIN PGP PUBLIC KEY BLOCK-----";
        const string PublicKeyEnd = "-----END PGP PUBLIC KEY BLOCK-----";
        const string MessageBegin = "-----BEGIN PGP MESSAGE-----";
        const string MessageEnd = "-----END PGP MESSAGE-----";

        #region Key pair

        public static void CreateKeyPair(string privateKeyFile, string publicKeyFile, string identity, string password, int keyLength)
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            // The arguments are the public exponent 65537 (0x10001), a fresh random source, the
            // requested modulus size in bits, and 25 as the certainty for the prime tests.
            generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), keyLength, 25));
            // RsaGeneral marks the single key as able to both sign and encrypt, so EncryptionKey
            // later finds it as the first key of the public block.
            PgpKeyPair keyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, generator.GenerateKeyPair(), DateTime.UtcNow);
            // Self-certifies the identity with SHA-256. The secret part is protected with AES-256
            // under the pass phrase, or left unprotected when the pass phrase is null or empty, as
            // KeyAlgorithm decides.
            PgpSecretKey secretKey = new PgpSecretKey(PgpSignature.DefaultCertification, keyPair, identity,
                KeyAlgorithm(password), HashAlgorithmTag.Sha256, true, Pass(password), true, null, null, new SecureRandom());

            // Both files are overwritten; the public file holds only the public half taken from
            // the secret key.
            File.WriteAllText(privateKeyFile, Armor(secretKey.Encode));
            File.WriteAllText(publicKeyFile, Armor(secretKey.PublicKey.Encode));
        }

        /// <summary>
        /// Success means the pass phrase decrypts the first secret key of the file. Any failure,
        /// including a missing or unreadable file, returns false with the exception text in
        /// errorMessage.
        /// </summary>
        public static bool CheckPrivateKeyPass(string privateKeyFile, string password, out string errorMessage)
        {
            errorMessage = "";
            try
            {
                ReadPrivateKey(privateKeyFile).ExtractPrivateKeyUtf8(Pass(password));
                return true;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Every secret key of the first ring is re-encrypted under the new pass phrase, and the
        /// old pass phrase must open each one. The file is written only after the loop, so a
        /// failure on any key leaves it unchanged.
        /// </summary>
        public static void ChangeSecretKeyPassword(string privateKeyFile, string oldPassword, string newPassword)
        {
            PgpSecretKeyRing ring = ReadSecretKeyRing(privateKeyFile);
            foreach (PgpSecretKey key in ring.GetSecretKeys())
            {
                // InsertSecretKey returns a new ring in which the key with the same ID is
                // replaced. The loop walks the keys of the original ring, so reassigning ring does
                // not disturb it.
                ring = PgpSecretKeyRing.InsertSecretKey(ring, PgpSecretKey.CopyWithNewPasswordUtf8(key,
                    Pass(oldPassword), Pass(newPassword), KeyAlgorithm(newPassword), new SecureRandom()));
            }
            File.WriteAllText(privateKeyFile, Armor(ring.Encode));
        }

        /// <summary>
        /// An empty pass phrase selects no encryption for the secret key, so the key is written
        /// unprotected, and Pass then hands over an empty array.
        /// </summary>
        static SymmetricKeyAlgorithmTag KeyAlgorithm(string password)
        {
            return string.IsNullOrEmpty(password) ? SymmetricKeyAlgorithmTag.Null : SymmetricKeyAlgorithmTag.Aes256;
        }

        static char[] Pass(string password)
        {
            return (password ?? "").ToCharArray();
        }

        #endregion

        #region Reading and formatting keys

        public static PgpPublicKey ReadPublicKey(string file)
        {
            // Throws when the file holds no encryption-capable key, so callers get either a key or
            // an exception, never null.
            using (Stream input = File.OpenRead(file))
            {
                PgpPublicKey key = EncryptionKey(input);
                if (key == null)
                    throw new PgpException("No encryption key in " + file);
                return key;
            }
        }

        public static PgpSecretKey ReadPrivateKey(string file)
        {
            // Returns the first secret key of the first ring; for a file made by CreateKeyPair
            // this is the single RSA key.
            return ReadSecretKeyRing(file).GetSecretKey();
        }

        static PgpSecretKeyRing ReadSecretKeyRing(string file)
        {
            using (Stream input = File.OpenRead(file))
            {
                // Returns the first ring found; GetDecoderStream accepts both armored and binary
                // input. When there is no ring, the loop falls through to the exception.
                foreach (PgpSecretKeyRing ring in new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(input)).GetKeyRings())
                    return ring;
            }
            throw new PgpException("No secret key in " + file);
        }

        // The first key of the armored public key block that can encrypt, or null.
        static PgpPublicKey EncryptionKey(Stream input)
        {
            foreach (PgpPublicKeyRing ring in new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(input)).GetKeyRings())
            {
                foreach (PgpPublicKey key in ring.GetPublicKeys())
                {
                    if (key.IsEncryptionKey)
                        return key;
                }
            }
            return null;
        }

        public static string PublicKeyToString(PgpPublicKey key)
        {
            return Armor(key.Encode);
        }

        public static string SecretKeyToString(PgpSecretKey key)
        {
            return Armor(key.Encode);
        }

        /// <summary>
        /// Any parse failure becomes null, so the IsPublicKey overloads use null as their test.
        /// Null text or text without a key block reaches the parser as a trimmed string and yields
        /// null.
        /// </summary>
        public static PgpPublicKey PublicKeyFromString(string text)
        {
            try
            {
                return EncryptionKey(new MemoryStream(Encoding.ASCII.GetBytes(RestoreLineFeeds(text))));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsPublicKey(string text)
        {
            return PublicKeyFromString(text) != null;
        }

        public static bool IsPublicKey(string text, out PgpPublicKey key)
        {
            key = PublicKeyFromString(text);
            return key != null;
        }

        /// <summary>keyData is the key text with its line feeds restored, as PublicKeyFromString and EncryptWithTextKey take it.</summary>
        public static bool IsPublicKey(string text, out string keyData)
        {
            keyData = RestoreLineFeeds(text);
            return IsPublicKey(keyData);
        }

        public static bool IsPublicKeyFile(string file, out string keyData)
        {
            try
            {
                return IsPublicKey(File.ReadAllText(file, Encoding.ASCII), out keyData);
            }
            catch (Exception)
            {
                keyData = null;
                return false;
            }
        }

        public static string RemoveLineFeeds(string text)
        {
            // Joins armored text into a single line; RestoreLineFeeds reverses this for public key
            // blocks.
            return text.Replace("\r", "").Replace("\n", "");
        }

        // The public key block found in the text (as pasted or as sent by "Send my public key"),
        // with the line feeds RemoveLineFeeds took out put back: header, blank line, base64,
        // checksum line, footer.
        static string RestoreLineFeeds(string text)
        {
            if (text == null)
                return "";
            // Unless both markers are present and in order, the text is returned trimmed and left
            // for the parser to reject.
            int begin = text.IndexOf(PublicKeyBegin, StringComparison.Ordinal);
            int end = text.IndexOf(PublicKeyEnd, StringComparison.Ordinal);
            if (begin < 0 || end < begin)
                return text.Trim();
            string block = text.Substring(begin, end + PublicKeyEnd.Length - begin);
            // Text that still contains line feeds is taken as intact armor and is only cut out of
            // the surrounding text.
            if (block.IndexOf('\n') >= 0)
                return block + "\n";
            string body = block.Substring(PublicKeyBegin.Length, end - begin - PublicKeyBegin.Length).Trim();
            // The armor checksum is '=' followed by four base64 characters, so a '=' five places
            // from the end marks it. For example, "...AbCd=XyZw" becomes "...AbCd", with "=XyZw"
            // on its own line.
            if (body.Length > 5 && body[body.Length - 5] == '=')
                body = body.Substring(0, body.Length - 5) + "\n" + body.Substring(body.Length - 5);
            // The blank line after the header stands for an empty armor header section, which
            // Armor guarantees by dropping the Version header.
            return PublicKeyBegin + "\n\n" + body + "\n" + PublicKeyEnd + "\n";
        }

        public static string BytesToHex(byte[] data)
        {
            // BitConverter gives "0A-1B"; removing the dashes yields upper-case hex such as
            // "0A1B", the form sent for fingerprints.
            return BitConverter.ToString(data).Replace("-", "");
        }

        public static byte[] StringToBytes(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        #endregion

        #region Encryption

        public static string Encrypt(string data, string publicKeyFile)
        {
            return EncryptTo(data, ReadPublicKey(publicKeyFile));
        }

        public static string EncryptWithTextKey(string data, string publicKeyText)
        {
            PgpPublicKey key = PublicKeyFromString(publicKeyText);
            if (key == null)
                throw new PgpException("Invalid public key");
            return EncryptTo(data, key);
        }

        static string EncryptTo(string data, PgpPublicKey key)
        {
            byte[] text = Encoding.UTF8.GetBytes(data);
            MemoryStream literal = new MemoryStream();
            // Creates a literal packet marked as UTF-8, with the console file name and the exact
            // byte length. Disposing the stream completes the packet before literal is read.
            using (Stream output = new PgpLiteralDataGenerator().Open(literal, PgpLiteralData.Utf8, PgpLiteralData.Console, text.Length, DateTime.UtcNow))
                output.Write(text, 0, text.Length);
            byte[] packet = literal.ToArray();

            // AES-256 with the integrity-check flag set, which Decrypt later verifies.
            PgpEncryptedDataGenerator generator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true, new SecureRandom());
            generator.AddMethod(key);
            return Armor(armored =>
            {
                // Opening with the known length writes a definite-length packet. Disposing the
                // stream finishes that packet inside the armor before Armor closes the armor.
                using (Stream output = generator.Open(armored, packet.Length))
                    output.Write(packet, 0, packet.Length);
            });
        }

        /// <summary>Takes a whole armored message or its body alone, as RemoveHeaderAndFooter leaves it.</summary>
        public static string Decrypt(string data, string privateKeyFile, string password)
        {
            // A bare body, as RemoveHeaderAndFooter returns it, is wrapped back in armor with a
            // blank line for the empty header section.
            if (data.IndexOf(MessageBegin, StringComparison.Ordinal) < 0)
                data = MessageBegin + "\n\n" + data.Trim() + "\n" + MessageEnd + "\n";

            PgpObjectFactory factory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(new MemoryStream(Encoding.ASCII.GetBytes(data))));
            PgpObject o = factory.NextPgpObject();
            // If the first object is not the encrypted data list, the second object is taken and
            // must be one, otherwise the cast throws.
            PgpEncryptedDataList list = o as PgpEncryptedDataList ?? (PgpEncryptedDataList)factory.NextPgpObject();

            PgpSecretKeyRing ring = ReadSecretKeyRing(privateKeyFile);
            foreach (PgpEncryptedData item in list.GetEncryptedDataObjects())
            {
                PgpPublicKeyEncryptedData encrypted = item as PgpPublicKeyEncryptedData;
                // Only public-key-encrypted parts whose key ID is in the own ring are tried; all
                // other parts are skipped.
                PgpSecretKey key = encrypted == null ? null : ring.GetSecretKey(encrypted.KeyId);
                if (key == null)
                    continue;

                // A wrong pass phrase makes ExtractPrivateKeyUtf8 throw here.
                PgpObject message = new PgpObjectFactory(encrypted.GetDataStream(key.ExtractPrivateKeyUtf8(Pass(password)))).NextPgpObject();
                if (message is PgpCompressedData)
                    message = new PgpObjectFactory(((PgpCompressedData)message).GetDataStream()).NextPgpObject();
                PgpLiteralData literal = message as PgpLiteralData;
                if (literal == null)
                    throw new PgpException("Message is not a simple encrypted text");

                MemoryStream text = new MemoryStream();
                literal.GetInputStream().CopyTo(text);
                // Verify needs the whole stream read first, so the check comes after the copy. A
                // message without integrity protection is accepted unchecked.
                if (encrypted.IsIntegrityProtected() && !encrypted.Verify())
                    throw new PgpException("Message failed integrity check");
                return Encoding.UTF8.GetString(text.ToArray());
            }
            // Reached when no part matches a key in the ring, which includes an empty list.
            throw new PgpException("Message is not encrypted to the own key");
        }

        /// <summary>The body of an armored block: without the header line, the armor headers and the footer line.</summary>
        public static string RemoveHeaderAndFooter(string armored)
        {
            StringBuilder body = new StringBuilder();
            bool inBody = false;
            // Example: a header line, "Version: x", a blank line, two base64 lines, a checksum and
            // the footer give the two base64 lines and the checksum, each ending in a line feed.
            // Text with no blank line gives an empty string.
            foreach (string line in armored.Replace("\r\n", "\n").Split('\n'))
            {
                if (line.StartsWith("-----END "))
                    break;
                if (inBody)
                    body.Append(line).Append("\n");
                else if (line.Trim().Length == 0)
                    inBody = true;
            }
            return body.ToString();
        }

        // Armored output without a Version header, so that the text survives RemoveLineFeeds.
        static string Armor(Action<Stream> write)
        {
            MemoryStream buffer = new MemoryStream();
            using (ArmoredOutputStream armored = new ArmoredOutputStream(buffer))
            {
                // A null value removes the Version header, so the block has no armor headers and a
                // single blank line follows the header line. This is the layout that
                // RestoreLineFeeds rebuilds.
                armored.SetHeader(ArmoredOutputStream.HeaderVersion, null);
                write(armored);
            }
            // The buffer is read only after disposal, because disposal writes the checksum and the
            // footer line into it.
            return Encoding.ASCII.GetString(buffer.ToArray());
        }

        #endregion
    }
}
