// A plugin as a third party writes one: a type named like its DLL that implements ISJPlugin.
namespace Sample
{
    using BRAVOVEL.Base;

    public class SamplePlugin : ISJPlugin
    {
        public void OnLoad(ISJPluginContext context)
        {
            context.onMessageHandler = Upper;
        }

        public void OnUnload(ISJPluginContext context)
        {
            context.onMessageHandler = null;
        }

        private static void Upper(ISJPluginContext context, ISJContact from, bool encrypted, string messageIn, out string messageOut)
        {
            messageOut = messageIn.ToUpperInvariant();
        }
    }
}
