using System.Collections.Generic;
using System.Globalization;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using DORDETEC;
using DORDETEC.Config;
using DORDETEC.Main;
using DORDETEC.Main.Helpers;

namespace PGP
{
    /// <summary>
    /// The licence questions about the own key (App.CheckPGPPassword, App.CheckRegistration). They
    /// only ask: the own key and the licence server; nothing here opens the licence gate.
    /// </summary>
    public static partial class PGPTools
    {
        /// <summary>
        /// Trial days left for the own key, as the licence server counts them for its fingerprint
        /// (WebRequestTools.GetLicenseTrial checks the answer against "rand").
        /// </summary>
        public static int CheckKeyLicense()
        {
            Dictionary<string, string> request = new Dictionary<string, string>
            {
                { "fp", BytesToHex(ReadPublicKey(SJConfig.GetPublicKeyFileName()).GetFingerprint()) },
                { "rand", new SecureRandom().Next().ToString(CultureInfo.InvariantCulture) }
            };
            return WebRequestTools.GetLicenseTrial(request);
        }

        /// <summary>
        /// Whether the own key bears a certification naming the trust signer
        /// (CipherTools.GetSjSignerId) as its signer; a key without one is asked about at the
        /// licence server, and with no licence there the reminder stays on. The pass phrase has
        /// already opened the key in CheckPGPPassword and is not needed for these questions.
        /// </summary>
        public static void CheckNonSignedKey(string password)
        {
            PgpPublicKey key = ReadPublicKey(SJConfig.GetPublicKeyFileName());
            string signerId = CipherTools.GetSjSignerId();
            foreach (PgpSignature signature in key.GetSignatures())
            {
                PgpSignatureSubpacketVector hashed = signature.GetHashedSubPackets();
                if (hashed != null && hashed.GetSignerUserId() == signerId)
                    return;
            }
            if (!WebRequestTools.LicenseExistsRequest(BytesToHex(key.GetFingerprint())))
                App.isReminder = true;
        }
    }
}
