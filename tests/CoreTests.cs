/*
 * These tests cover two parts of the app's storage. The first round-trips the whole settings
 * object, SJConfig, through BinaryFormatter, reading it back with SmartCompatibilityBinder just as
 * the profile.cfg file is read. It checks the user profile fields and one IM profile found by
 * name. The second checks that PGPProtectedStorage writes an object encrypted to a .pgp file under
 * its folder and reads it back with the passphrase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using DORDETEC.Config;
using DORDETEC.Helper;
using DORDETEC.Main;
using Xunit;

namespace SJ.Tests
{
    public class CoreTests
    {
        [Fact]
        public void ConfigSurvivesProfileFileRoundTrip()
        {
            SJConfig config = new SJConfig();
            config.UserProfile.pgpConfigured = true;
            config.UserProfile.RSASign = "sig";
            config.UserProfile.lastState = MyState.S_AWAY;
            config.UserProfile.appLanguage = "de";
            SJIMProfile profile = new SJIMProfile { profileName = "work", imId = "me@localhost", proto = Protocols.OSCAR };
            profile.useProxy = true;
            profile.proxyHost = "proxy";
            config.ImProfileList.Add(profile.profileName, profile);

            // as SJConfig.Save writes profile.cfg and SJConfig.Reload reads it
            MemoryStream file = new MemoryStream();
            // BinaryFormatter throws here if any type reachable from config, such as SJIMProfile,
            // is not marked serializable.
            new BinaryFormatter().Serialize(file, config);
            file.Position = 0;
            SJConfig read = (SJConfig)new BinaryFormatter { Binder = new SmartCompatibilityBinder() }.Deserialize(file);

            Assert.True(read.UserProfile.pgpConfigured);
            Assert.Equal("sig", read.UserProfile.RSASign);
            Assert.Equal(MyState.S_AWAY, read.UserProfile.lastState);
            Assert.Equal("de", read.UserProfile.appLanguage);
            // The profile was added under its profileName key, "work", and is looked up by that
            // same name.
            SJIMProfile back = read.GetProfileByName("work");
            Assert.Equal("me@localhost", back.imId);
            Assert.Equal(Protocols.OSCAR, back.proto);
            Assert.True(back.useProxy);
            Assert.Equal("proxy", back.proxyHost);
        }

        [Fact]
        public void ProtectedStorageKeepsObjectsEncryptedWithOwnKey()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sjstore-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            string pub = dir + "public.asc", priv = dir + "private.asc";
            PGP.PGPTools.CreateKeyPair(priv, pub, "me@localhost", "secret", 1024);
            // The storage asks for the passphrase through the callback each time it needs one,
            // rather than taking it once.
            PGP.PGPProtectedStorage storage = new PGP.PGPProtectedStorage(dir, pub, priv, () => "secret");

            Dictionary<string, string> data = new Dictionary<string, string> { { "token", "plain-value" } };
            Assert.True(storage.SaveObject("plugin", data));
            // The file is the object name plus ".pgp", and the plain value must not appear in its
            // text.
            Assert.DoesNotContain("plain-value", File.ReadAllText(dir + "plugin.pgp"));

            Dictionary<string, string> loaded = (Dictionary<string, string>)storage.LoadObject("plugin");
            Assert.Equal("plain-value", loaded["token"]);
            // Loading a name that was never saved gives null instead of throwing.
            Assert.Null(storage.LoadObject("nothing"));
        }
    }
}
