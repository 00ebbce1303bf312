using System;

namespace DORDETEC.Helper
{
    /// <summary>
    /// Runs one step and swallows its exception, so that a failing step does not stop the next ones.
    /// </summary>
    public static class ExecuteWrapperHelper
    {
        public static void WrapperExecute(Action a)
        {
            try
            {
                a();
            }
            catch (Exception)
            {
            }
        }

        public static void Execute(Action a)
        {
            WrapperExecute(a);
        }
    }
}
