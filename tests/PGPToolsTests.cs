/*
 * These tests cover PGPTools and CipherTools. For PGPTools they check key pairs written to .asc
 * files, passphrase checks and changes, encryption to a key file or to a key's text, armor
 * stripping, and public key parsing. For CipherTools they check the ICQ wrappers, which carry a
 * fingerprint, a key or an encrypted body inside a message, and signature checking. Each test
 * makes its own 1024-bit key pair in a new temp folder. Encrypt then Decrypt must give back the
 * original text, including Cyrillic text.
 */
using System;
using System.IO;
using DORDETEC.Main;
using Org.BouncyCastle.Bcpg.OpenPgp;
using PGP;
using Xunit;

namespace SJ.Tests
{
    public class PGPToolsTests
    {
        // CreatePGPKey: private.asc and public.asc in a settings folder, 1024 bits for speed.
        static string MakeKeys(string password, out string pub)
        {
            // A new GUID folder for each call keeps the key files of different tests apart. The
            // private key path is returned, and the public key path comes back through pub.
            string dir = Path.Combine(Path.GetTempPath(), "sjpgp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string priv = Path.Combine(dir, "private.asc");
            pub = Path.Combine(dir, "public.asc");
            PGPTools.CreateKeyPair(priv, pub, "Test User <test@example.org>", password, 1024);
            return priv;
        }

        [Fact]
        public void ProtectedKeyOpensOnlyWithItsPassphraseAndAfterAChangeOnlyWithTheNewOne()
        {
            string pub;
            // The Cyrillic passphrase checks that non-ASCII passphrases work both when creating a
            // key and when checking one.
            string priv = MakeKeys("секрет-1", out pub);
            string error;
            Assert.True(PGPTools.CheckPrivateKeyPass(priv, "секрет-1", out error));
            // Success leaves error empty, and failure fills it in; the tests rely on both.
            Assert.Equal("", error);
            Assert.False(PGPTools.CheckPrivateKeyPass(priv, "wrong", out error));
            Assert.NotEqual("", error);

            // The private key file is rewritten in place, so the very next check with the old
            // passphrase fails.
            PGPTools.ChangeSecretKeyPassword(priv, "секрет-1", "new-pass");
            Assert.False(PGPTools.CheckPrivateKeyPass(priv, "секрет-1", out error));
            Assert.True(PGPTools.CheckPrivateKeyPass(priv, "new-pass", out error));
            // Accounts.DecryptPassword after the change: the saved password opens with the new pass phrase.
            Assert.Equal("pw", PGPTools.Decrypt(PGPTools.Encrypt("pw", pub), priv, "new-pass"));
        }

        [Fact]
        public void UnprotectedKeyEncryptsAndDecryptsThroughTheKeyFiles()
        {
            string pub;
            // A null passphrase gives an unprotected key, which the check then accepts with "" and
            // Decrypt opens with null.
            string priv = MakeKeys(null, out pub);
            string error;
            Assert.True(PGPTools.CheckPrivateKeyPass(priv, "", out error));

            // ContactComments / Accounts: the whole armored text is stored and decrypted.
            string armored = PGPTools.Encrypt("Привет, мир! comment", pub);
            Assert.StartsWith("-----BEGIN PGP MESSAGE-----", armored);
            Assert.Equal("Привет, мир! comment", PGPTools.Decrypt(armored, priv, null));
        }

        [Fact]
        public void ChatMessageToContactKeyTravelsAsBodyWithoutArmor()
        {
            string pub;
            string priv = MakeKeys("pass", out pub);
            // The contact's stored key as SJChatTab sends it: the armored public key.
            string keyText = PGPTools.PublicKeyToString(PGPTools.ReadPublicKey(pub));
            string keyData;
            // keyData, the key text found inside keyText, is what EncryptWithTextKey takes.
            Assert.True(PGPTools.IsPublicKey(keyText, out keyData));

            // RemoveHeaderAndFooter leaves no "-----" armor lines, yet Decrypt still accepts the
            // bare body.
            string body = PGPTools.RemoveHeaderAndFooter(PGPTools.EncryptWithTextKey("Сообщение в чат", keyData));
            Assert.DoesNotContain("-----", body);
            // OnEncryptedMessage gets the jabber:x:encrypted value.
            Assert.Equal("Сообщение в чат", PGPTools.Decrypt(body, priv, "pass"));
            // A wrong passphrase throws PgpException; it does not return null or an empty string.
            Assert.Throws<PgpException>(() => PGPTools.Decrypt(body, priv, "wrong"));
        }

        [Fact]
        public void PublicKeyTextRoundTripsAlsoWithoutLineFeedsAndGarbageIsRefused()
        {
            string pub;
            MakeKeys(null, out pub);
            PgpPublicKey own = PGPTools.ReadPublicKey(pub);
            string fingerprint = PGPTools.BytesToHex(own.GetFingerprint());
            // The fingerprint is 20 bytes, written as exactly 40 uppercase hex digits.
            Assert.Matches("^[0-9A-F]{40}$", fingerprint);

            // SendIcqPkey / "Send my public key": the key file's text with line feeds removed.
            string fileKey;
            Assert.True(PGPTools.IsPublicKeyFile(pub, out fileKey));
            string oneLine = PGPTools.RemoveLineFeeds(fileKey);
            Assert.DoesNotContain("\n", oneLine);
            string keyData;
            // The key is still found with text in front of it and with all its line feeds removed.
            Assert.True(PGPTools.IsPublicKey("My public key:\n\n" + oneLine, out keyData));
            PgpPublicKey parsed = PGPTools.PublicKeyFromString(keyData);
            Assert.Equal(fingerprint, PGPTools.BytesToHex(parsed.GetFingerprint()));
            // Parsing and then re-armoring gives the same text as the original key.
            Assert.Equal(PGPTools.PublicKeyToString(own), PGPTools.PublicKeyToString(parsed));

            // An armored block whose contents are not a key is refused, by both the plain overload
            // and the one with an out key.
            Assert.False(PGPTools.IsPublicKey("-----BEGIN PGP PUBLIC KEY BLOCK-----\n\nnot a key\n-----END PGP PUBLIC KEY BLOCK-----"));
            PgpPublicKey none;
            Assert.False(PGPTools.IsPublicKey("hello", out none));
            Assert.Null(PGPTools.PublicKeyFromString(null));
        }

        [Fact]
        public void IcqInBandCheckKeyAndMessageSurviveTheirWrappers()
        {
            // SJChatTab.CheckIcqPGP / SendIcqPkey / SendMessage, then ReceiveIcqMessage on the other side.
            string pub;
            string priv = MakeKeys("pass", out pub);
            string fingerprint = PGPTools.BytesToHex(PGPTools.ReadPublicKey(pub).GetFingerprint());
            string check = CipherTools.BuildIcqPgpCheckMsg(fingerprint);
            Assert.True(CipherTools.IsIcqPgpCheck(check));
            // The extracted fingerprint keeps leading CR and LF characters, so they are trimmed
            // before comparing.
            Assert.Equal(fingerprint, CipherTools.ExtractIcqPgpFingerprint(check).TrimStart("\r\n".ToCharArray()));

            string fileKey, keyData;
            Assert.True(PGPTools.IsPublicKeyFile(pub, out fileKey));
            string pkey = CipherTools.BuildIcqPgpExchangeMsg(PGPTools.RemoveLineFeeds(fileKey));
            // A key exchange message counts as negotiation but not as a check message, so the two
            // are told apart.
            Assert.True(CipherTools.IsIcqPgpNegotiation(pkey) && !CipherTools.IsIcqPgpCheck(pkey));
            Assert.True(PGPTools.IsPublicKey(CipherTools.ExtractIcqPgpKey(pkey), out keyData));

            string msg = CipherTools.BuildIcqCryptedMsg(PGPTools.RemoveHeaderAndFooter(PGPTools.EncryptWithTextKey("ICQ текст", keyData)));
            Assert.True(CipherTools.IsIcqEncryptedMsg(msg));
            Assert.Equal("ICQ текст", PGPTools.Decrypt(CipherTools.ExtractIcqPgpMsg(msg).Trim(), priv, "pass"));
            // a body or fingerprint may end in letters of the tags
            Assert.Equal("\r\nhQEMA/msg", CipherTools.ExtractIcqPgpMsg(CipherTools.BuildIcqCryptedMsg("hQEMA/msg")));
            Assert.Equal("\r\n0a1c2e", CipherTools.ExtractIcqPgpFingerprint(CipherTools.BuildIcqPgpCheckMsg("0a1c2e")));
        }

        [Fact]
        public void VerifyRefusesAWrongSignature()
        {
            // A signature of 512 zero bytes must make Verify return false rather than throw.
            Assert.False(CipherTools.Verify("key text", Convert.ToBase64String(new byte[512]), DORDETEC.Config.SJGlobals.SJMasterPubKey));
        }
    }
}
