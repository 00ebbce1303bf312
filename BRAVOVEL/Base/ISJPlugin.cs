/*
 * The entry point of an add-on: SJPluginManager creates it by its file name and announces each
 * host context to it.
 */
namespace BRAVOVEL.Base
{
    public interface ISJPlugin
    {
        void OnLoad(ISJPluginContext context);

        void OnUnload(ISJPluginContext context);
    }
}
