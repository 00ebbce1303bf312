using BRAVOVEL.Base;
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using DORDETEC.Config;
namespace PGP
{
    /// <summary>
    /// A plugin's stored objects: each is serialized, encrypted with the own public key and kept in
    /// the settings folder as name.pgp; LoadObject decrypts it with the own private key and the
    /// pass phrase of this run, and gives null when nothing is stored under the name.
    /// </summary>
    public class PGPProtectedStorage : ISJProtectedStorage
    {
        private readonly string folder;
        private readonly string publicKeyFile;
        private readonly string privateKeyFile;
        private readonly Func<string> password;

        public object LoadObject(string name)
        {
            string file = folder + name + ".pgp";
            if (!File.Exists(file))
                return null;

            string data = PGPTools.Decrypt(File.ReadAllText(file), privateKeyFile, password());
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(data)))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }

        public bool SaveObject(string name, object obj)
        {
            try
            {
                MemoryStream stream = new MemoryStream();
                new BinaryFormatter().Serialize(stream, obj);
                File.WriteAllText(folder + name + ".pgp", PGPTools.Encrypt(Convert.ToBase64String(stream.ToArray()), publicKeyFile));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public PGPProtectedStorage()
            : this(SJConfig.GetSettingsDir(), SJConfig.GetPublicKeyFileName(), SJConfig.GetPrivateKeyFileName(), () => DORDETEC.App.RTPGPPassword)
        {
        }

        public PGPProtectedStorage(string folder, string publicKeyFile, string privateKeyFile, Func<string> password)
        {
            this.folder = folder;
            this.publicKeyFile = publicKeyFile;
            this.privateKeyFile = privateKeyFile;
            this.password = password;
        }
    }
}
