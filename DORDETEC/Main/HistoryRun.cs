/*
 * A WPF Run subclass that registers a Style-typed RunStyle dependency property owned by
 * HistoryRun.
 */
using System.Windows;
using System.Windows.Documents;

namespace DORDETEC.Main
{
	public class HistoryRun : Run
	{
		public HistoryRun() : base()
		{
			
		}

		// register
		public static DependencyProperty RunStyle =
			DependencyProperty.Register("RunStyle",
				typeof(Style),
				typeof(HistoryRun));
	}
}
