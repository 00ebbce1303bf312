/*
 * Verifies RSA signatures on messages, protects strings and the application's settings section
 * with Windows DPAPI, and derives lowercase hex HMAC-SHA1 identifiers keyed by the Integrity
 * setting. GetSjSignerId feeds an embedded PEM public key through GenerateHmac, so the identifier
 * changes whenever that setting changes. EncryptString and DecryptString share the static entropy
 * bytes and the current-user scope, and both must match for a round trip. The remaining helpers
 * wrap text in pgp:msg, pgp:pkey or pgp:check tags, test for those tags and strip them, and keep a
 * fingerprint under the registry name "Stamp".
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Configuration;
using System.Reflection;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using BRAVOVEL;
using DORDETEC.Main.Enums;

namespace DORDETEC.Main
{
    public class CipherTools
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; data protected with one value cannot
        /// be unprotected with another.
        /// </summary>
        static byte[] entropy = Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER");

        /// <summary>
        /// Converts a PEM format public key to RsaKeyParameters Object
        /// </summary>
        /// <param name="key">PEM format public key</param>
        /// <returns>RsaKeyParameters</returns>
        private static RsaKeyParameters GetPemPublicKey(string key)
        {
            // Strings are immutable, by definition.
            // Using strings to hold any type of private key is not recommended for security sensitive applications.
            using (var reader = new StringReader(key))
            {
                // ReadObject yields whatever object the PEM block encodes, so a private key or key
                // pair is not RsaKeyParameters and gives null.
                object keyPEM = new PemReader(reader).ReadObject();
                if (keyPEM != null && keyPEM is RsaKeyParameters)
                    return (RsaKeyParameters)keyPEM;
                else
                    return null;
            }
        }

        /// <summary>
        /// Verification of a digitally signed message
        /// </summary>
        /// <param name="msg">message to verify</param>
        /// <param name="signature">digital sign</param>
        /// <param name="publicKey">PEM format public key of the signer</param>
        /// <returns>bool</returns>
        public static bool Verify(string msg, string signature, string publicKey)
        {
            try
            {
                RsaKeyParameters pubKey = GetPemPublicKey(publicKey);

                // The signature must be PKCS#1 RSA over a SHA-1 digest of the message bytes, or
                // verification fails.
                ISigner signer = SignerUtilities.GetSigner("SHA1withRSA");

                signer.Init(false, pubKey);

                // Non-Base64 signature text throws FormatException here, which the catch turns
                // into false.
                byte[] sign = Convert.FromBase64String(signature);
                // The signer must have hashed UTF-8 bytes of the same text, or the digest will not
                // match.
                byte[] msgBuff = Encoding.UTF8.GetBytes(msg);

                signer.BlockUpdate(msgBuff, 0, msgBuff.Length);
                bool verified = signer.VerifySignature(sign);
                return verified;
            }
            catch (Exception)
            {
                // Any failure, including a key that does not parse, reads as an unverified message
                // rather than an exception.
                return false;
            }
        }

        #region Security Strings

        /// <summary>
        /// Encrypt the given string with DPAPI for the current user.  The string can be decrypted using 
        /// DecryptString().
        /// </summary>
        /// <param name="input">The text to encrypt.</param>
        public static string EncryptString(SecureString input)
        {
            // The secret is briefly a managed string, then UTF-16 bytes, before DPAPI encrypts it
            // for the current Windows user only.
            byte[] encryptedData = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(ToInsecureString(input)),
                entropy,
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// Decrypt the given string.  Assumes the string was encrypted using 
        /// EncryptString() by the same user.
        /// </summary>
        /// <param name="encryptedData">The text to decrypt.</param>
        public static SecureString DecryptString(string encryptedData)
        {
            try
            {
                // Unprotect succeeds only for the same user and the same entropy bytes used in
                // EncryptString.
                byte[] decryptedData = ProtectedData.Unprotect(
                   Convert.FromBase64String(encryptedData),
                   entropy,
                   DataProtectionScope.CurrentUser);
                return ToSecureString(Encoding.Unicode.GetString(decryptedData));
            }
            catch
            {
                // On failure the caller gets an empty, still writable SecureString, which looks
                // the same as decrypting an empty input.
                return new SecureString();
            }
        }

        public static SecureString ToSecureString(string input)
        {
            SecureString secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }
            // Successful results are read-only, so callers cannot append to them.
            secure.MakeReadOnly();
            return secure;
        }


        public static string ToInsecureString(SecureString input)
        {
            string returnValue = string.Empty;
            // The BSTR holds an unmanaged plain-text copy; the finally block zeroes and frees it
            // even if the copy to a string throws.
            IntPtr ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }

        public static void ProtectAppConfigSettings()
        {
            // CodeBase is a file URI, so it is turned into a path and unescaped ("%20" becomes a
            // space) before opening the config.
            string assemblyPath = Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(assemblyPath);
            string filePath = Uri.UnescapeDataString(uri.Path);
            string assemblyFolder = Path.GetDirectoryName(filePath);

            // Opens the .config file beside the executable at that path; the section must exist
            // there.
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(filePath);
            ConfigurationSection section = configuration.GetSection("applicationSettings/DORDETEC.Properties.Settings");
            if (!section.SectionInformation.IsProtected)
            {
                // Already-protected sections are left as they are, so repeated calls do not
                // encrypt twice.
                section.SectionInformation.ProtectSection("DPAPIProtection");
            }
            // ForceSave makes Save write the section even when Modified mode sees no other change.
            section.SectionInformation.ForceSave = true;
            configuration.Save(ConfigurationSaveMode.Modified);
        }

        #endregion

        public static string GenerateHmac(string data)
        {
            try
            {
                Encoding encoding = Encoding.UTF8;
                // The key is the UTF-8 bytes of the Integrity setting, so every caller sharing
                // that setting gets the same MAC for the same data.
                HMACSHA1 MAC1 = new HMACSHA1(encoding.GetBytes(Properties.Settings.Default.Integrity));
                byte[] MACBytes = MAC1.ComputeHash(encoding.GetBytes(data));
                // For example, bytes AB 01 give "AB-01", then "ab01"; a SHA-1 MAC always yields 40
                // hex characters.
                string str = BitConverter.ToString(MACBytes);
                str = str.Replace("-", "");
                return str.ToLower();
            }
            catch
            {
                // Any error, such as an unreadable setting, yields an empty string instead of
                // throwing.
                return "";
            }
        }

        public static string GetSjSignerId()
        {
            string PK = "-----BEGIN PUBLIC KEY-----\n" + 
                    "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAxniBsKnnT8jTgJNgODfc\n" + 
                    "138SyLjlJcb/C9L+DqfzA2n1m1p5vK+Ce2Zcesy1vsexWEfwsLB6VrYJb84n80L3\n" + 
                    "f8snFTaJwJdfjYdzqCcE/5mKJj6dRotfUvO0bwoDBpuUCHmrpXZHvXDtFAL3Z+Os\n" + 
                    "T7O0nyipGXNkilLdMDyJZA8ZrpJJc1AZWtuAtQ3lWlSRamKuY4oi1CjdBeOSC07A\n" + 
                    "uFZ8uEQCSFpAv05TElK0eAJmgEoxPmOYjqeedF3G4gOAms/cFgneCADWLNOt4Xr2\n" + 
                    "gzuYWA2iX9Rv2ynkpkKjtSwaiIuOjCA3L9oG1dlJdULlzT6UHywl/JjxpigrhwH4\n" + 
                    "QPTSF5bLYDuVIqrgTMIGX6CfTiTVq8iWujlrV8oAQPKlfqeZVlSTybAP0Arc8Nh9\n" + 
                    "lO0UPS+ICYWDqYnn2Bm3F74TpntZVQZPPWZEucVC8Dw4iCnuSuutnIZET5K2N0o0\n" + 
                    "82YnNw1/bgvw4U2m7icJYgtfDXOKbI6iJUQACHAmqcgCwGbT+lH5E1f8kIhw+w/k\n" + 
                    "LVr9ZvF7yJt9yZ0CiOXzX7EpidAv7CBzO1ziD8Ce1Ee9RH/uBW03mDOPrzxaeQaC\n" + 
                    "8EDWDsDlJllldk+hRBY0qbZAZuAZqX6FZjTuzfWoSvOiFq4xi5LBuJgvVhW+bvAc\n" + 
                    "0FeEUenvnUUXEZaKit4y9YsCAwEAAQ==\n" + 
                    "-----END PUBLIC KEY-----\n";

            string signerId = DORDETEC.Main.CipherTools.GenerateHmac(PK) + " <trust@signer.example>";
            return signerId;
        }

        public static long GetSecondsFromDays(int days)
        {
            // Multiplies days by 86400, so 2 days gives 172800.
            long seconds = 24 * 60 * 60 * days;
            return seconds;
        }

        // ICQ constants >>
        
        // Create a ICQ message that can be understood by 
        // other ICQ clients that support ZalnoMex plugins
        public static string BuildIcqCryptedMsg(string msg)
        {
            // A CRLF follows only the opening tag, so "abc" becomes "<pgp:msg>\r\nabc</pgp:msg>"
            // and ExtractIcqPgpMsg returns "\r\nabc".
            return "<pgp:msg>\r\n" + msg + "</pgp:msg>";
        }

        public static string BuildIcqPgpExchangeMsg(string pKey)
        {
            return "<pgp:pkey>\r\n" + pKey + "</pgp:pkey>";
        }

        public static string BuildIcqPgpCheckMsg(string fingerprint)
        {
            return "<pgp:check>\r\n" + fingerprint + "</pgp:check>";
        }

        public static bool IsIcqPgpNegotiation(string msg)
        {
            bool status = false;
            // Only the outer tags are checked; the body between them is not validated.
            if (msg.StartsWith("<pgp:pkey>") && msg.EndsWith("</pgp:pkey>"))
            {
                status = true;
            }
            return status;
        }

        public static bool IsIcqPgpCheck(string msg)
        {
            bool status = false;
            if (msg.StartsWith("<pgp:check>") && msg.EndsWith("</pgp:check>"))
            {
                status = true;
            }
            return status;
        }

        public static bool IsIcqEncryptedMsg(string msg)
        {
            bool status = false;
            if (msg.StartsWith("<pgp:msg>") && msg.EndsWith("</pgp:msg>"))
            {
                status = true;
            }
            return status;
        }

        public static string ExtractIcqPgpFingerprint(string msg)
        {
            string fingerprint = "";

            // Strips the tags by length alone, so the input should first pass IsIcqPgpCheck; a
            // string shorter than both tags throws ArgumentOutOfRangeException.
            fingerprint = msg.Substring("<pgp:check>".Length);	//remove starting sub string
            fingerprint = fingerprint.Remove(fingerprint.Length - "</pgp:check>".Length);	//remove ending sub string

            return fingerprint;
        }

        public static string ExtractIcqPgpMsg(string msg)
        {
            string msgBody = "";

            // Expects input accepted by IsIcqEncryptedMsg; the CRLF added by BuildIcqCryptedMsg
            // stays at the front of the body.
            msgBody = msg.Substring("<pgp:msg>".Length);	//remove starting sub string
            msgBody = msgBody.Remove(msgBody.Length - "</pgp:msg>".Length);	//remove ending sub string

            return msgBody;
        }

        public static string ExtractIcqPgpKey(string msg)
        {
            string key = "";

            // Expects input accepted by IsIcqPgpNegotiation; the leading CRLF from
            // BuildIcqPgpExchangeMsg is kept.
            key = msg.Substring("<pgp:pkey>".Length);	//remove starting sub string
            key = key.Remove(key.Length - "</pgp:pkey>".Length);	//remove ending sub string

            return key;
        }

        public static string GetStamp()
        {
            RegistryTools reg = new RegistryTools();
            // Read takes the null-terminated form of the name, while SetStamp writes under the
            // plain name with a null-terminated value.
            string hexStr = reg.Read(reg.GetNullTerminatedStr("Stamp"));
            return hexStr;
        }

        public static void SetStamp(string fingerprint)
        {
            RegistryTools reg = new RegistryTools();
            reg.Write("Stamp", reg.GetNullTerminatedStr(fingerprint));
        }

        public static void RemoveStamp()
        {
            RegistryTools reg = new RegistryTools();
            // Deletes the same "Stamp" name used by GetStamp and SetStamp.
            reg.DeleteKey("Stamp");
        }
        
        // ICQ constants <<

    }
}
