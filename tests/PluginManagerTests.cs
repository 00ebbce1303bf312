/*
 * Checks that the plugin manager loads a plugin DLL from a folder and hands each registered
 * context to it. The plugin's handler must appear on contexts added before and after loading,
 * uppercase a message, and be cleared on unload. A copy whose file name matches no type inside it
 * must fail to load.
 */
using System;
using System.IO;
using BRAVOVEL.Base;
using Xunit;

namespace SJ.Tests
{
    public class PluginManagerTests
    {
        class HostContext : ISJPluginContext
        {
            public override string Build { get { return "1"; } }
            public override ISJContact Contact { get { return null; } }
            public override ISJProtectedStorage Storage { get { return null; } }
            public override void SendMessage(ISJPluginContext context, ISJContact to, bool encrypt, string message) { }
            public override string Version { get { return "1"; } }
        }

        static string PluginFolder(string fileName)
        {
            // The "N" GUID gives each call its own folder, so the two tests never share files.
            string dir = Path.Combine(Path.GetTempPath(), "sjplugins-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SamplePlugin.dll");
            // The copy can be given any name, so its file name can differ from the type inside it.
            File.Copy(built, Path.Combine(dir, fileName));
            return dir;
        }

        [Fact]
        public void HostLoadsPluginAndAnnouncesContexts()
        {
            SJPluginManager manager = SJPluginManager.Instance;
            HostContext early = new HostContext();
            manager.AddContext("early", early);
            Assert.Same(early, manager.GetContext("early"));

            Assert.True(manager.InitPath(PluginFolder("SamplePlugin.dll")));
            // Loading runs the plugin on contexts that are already registered, so early gets a
            // handler without any further call.
            Assert.NotNull(early.onMessageHandler);

            HostContext late = new HostContext();
            manager.AddContext("late", late);
            // A context added after loading is announced to the plugin explicitly before its
            // handler is used.
            manager.OnLoadPluginContext(late);
            string shown;
            late.onMessageHandler(late, null, false, "hello", out shown);
            Assert.Equal("HELLO", shown);

            manager.OnUnloadPluginContext(late);
            manager.RemoveContext("late");
            Assert.Null(late.onMessageHandler);
            Assert.Null(manager.GetContext("late"));
            manager.RemoveContext("early");
        }

        [Fact]
        public void InitPathStopsAtDllWithoutPluginType()
        {
            Assert.False(SJPluginManager.Instance.InitPath(PluginFolder("NoSuchPlugin.dll")));
        }
    }
}
