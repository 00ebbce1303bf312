using BRAVOVEL.Base;
using System.Windows;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Formatters;
namespace PGP
{
    public class PGPProtectedStorage : ISJProtectedStorage
    {
        public object LoadObject(string name)
        {
            return null;
        }

        public bool SaveObject(string name, object obj)
        {
            return false;
        }

        public PGPProtectedStorage()
        {
        }
    }
}
