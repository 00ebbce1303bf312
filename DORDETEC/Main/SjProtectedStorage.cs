/*
 * Exposes one shared ISJProtectedStorage instance, created on the first read of Singleton. The
 * private constructor keeps other code from creating more.
 */
using BRAVOVEL.Base;
using System.Threading;

namespace DORDETEC.Main
{
    public class SjProtectedStorage : ISJProtectedStorage
    {
        private static SjProtectedStorage _singleton = null;

        public static SjProtectedStorage Singleton
        {
            get
            {
                // Concurrent first reads may run the factory more than once, but only one instance
                // is stored and returned to all callers.
                return LazyInitializer.EnsureInitialized<SjProtectedStorage>(ref _singleton, () => new SjProtectedStorage());
            }
        }

        #region IProtectedStorage Members

        private SjProtectedStorage()
        {}

        public object LoadObject(string name)
        {
            return null;
        }

        public bool SaveObject(string name, object obj)
        {

            return false;
        }

        #endregion
    }
}
