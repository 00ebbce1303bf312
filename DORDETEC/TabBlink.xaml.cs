/*
 * Code-behind for a WPF user control whose constructor only loads the visuals defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;



namespace DORDETEC
{
    public partial class TabBlink : UserControl
    {
        public TabBlink()
        {
            InitializeComponent();
        }
    }
}
