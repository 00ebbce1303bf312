using System.Windows;

namespace DORDETEC.Helper
{
    public static class FindResourceHelper
    {
        /// <summary>
        /// A style from the application resources (App.xaml); throws when the key is missing.
        /// </summary>
        public static Style FindStyle(string key)
        {
            return (Style)Application.Current.FindResource(key);
        }
    }
}
