/*
 * Keeps one process-wide registry of host contexts and loaded add-ons, reached through the lazily
 * created Instance. InitPath loads each DLL in a folder through InitPlugin, which registers the
 * add-on and calls OnLoad for every context already present. AddContext and RemoveContext only
 * change the registry; the host announces contexts with OnLoadPluginContext and
 * OnUnloadPluginContext.
 */
namespace BRAVOVEL.Base
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    public class SJPluginManager
    {
        /// <summary>
        /// Static and keyed by the name the host chooses, so every caller of Instance shares it.
        /// </summary>
        private static Dictionary<string, ISJPluginContext> contexts = new Dictionary<string, ISJPluginContext>();
        private static SJPluginManager instance = null;
        private static Dictionary<string, ISJPlugin> plugins = new Dictionary<string, ISJPlugin>();

        private SJPluginManager()
        {
        }

        public void AddContext(string name, ISJPluginContext context)
        {
            // Dictionary.Add throws on a duplicate or null name, so a name can be registered again
            // only after RemoveContext.
            contexts.Add(name, context);
        }

        public ICollection<string> PluginNames
        {
            get { return plugins.Keys; }
        }

        public ISJPluginContext GetContext(string name)
        {
            if (contexts.ContainsKey(name))
            {
                return contexts[name];
            }
            return null;
        }

        public bool InitPath(string path)
        {
            string[] files = Directory.GetFiles(path, "*.dll");
            foreach (string name in files)
            {
                string file = Path.Combine(Directory.GetCurrentDirectory(), name);
                // Stops at the first file that fails and returns false; add-ons loaded before it
                // stay registered and notified.
                if (!InitPlugin(file))
                {
                    return false;
                }
            }
            return true;
        }

        public bool InitPlugin(string file)
        {
            try
            {
                Assembly assembly = Assembly.LoadFile(file);
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(file);
                Type type = null;
                foreach (Type candidate in assembly.GetTypes())
                {
                    // Matches on the simple name only, ignoring namespace, so Chat.dll needs a
                    // type named Chat; the first match wins.
                    if (candidate.Name == fileNameWithoutExtension)
                    {
                        type = candidate;
                        break;
                    }
                }
                if (type == null)
                {
                    return false;
                }
                // A type without a public parameterless constructor makes this throw, and one not
                // implementing ISJPlugin gives null; either way the result is false.
                ISJPlugin plugin = Activator.CreateInstance(type) as ISJPlugin;
                if (plugin == null)
                {
                    return false;
                }
                // A second add-on with the same file name makes Add throw, which the catch turns
                // into false, as it does for exceptions from OnLoad, after which the add-on is
                // unloaded from every context and dropped.
                plugins.Add(fileNameWithoutExtension, plugin);
                try
                {
                    foreach (ISJPluginContext context in contexts.Values)
                    {
                        plugin.OnLoad(context);
                    }
                }
                catch
                {
                    plugins.Remove(fileNameWithoutExtension);
                    foreach (ISJPluginContext context in contexts.Values)
                    {
                        plugin.OnUnload(context);
                    }
                    throw;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void OnLoadPluginContext(ISJPluginContext context)
        {
            foreach (ISJPlugin plugin in plugins.Values)
            {
                plugin.OnLoad(context);
            }
        }

        public void OnUnloadPluginContext(ISJPluginContext context)
        {
            foreach (ISJPlugin plugin in plugins.Values)
            {
                plugin.OnUnload(context);
            }
        }

        public void RemoveContext(string name)
        {
            if (contexts.ContainsKey(name))
            {
                contexts.Remove(name);
            }
        }

        public static SJPluginManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SJPluginManager();
                }
                return instance;
            }
        }
    }
}
