/*
 * Storage the host keeps for add-ons, protected by the host's own key.
 */
namespace BRAVOVEL.Base
{
    public interface ISJProtectedStorage
    {
        object LoadObject(string name);

        bool SaveObject(string name, object obj);
    }
}
