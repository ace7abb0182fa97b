/*
 * Routed event arguments carrying an IsOpen flag, built from the routed event alone or with an
 * explicit source.
 */
using System.Windows;

namespace Ixtelin.Installer.UI.IxtelinControls
{
	public class IsOpenChangedEventArgs : RoutedEventArgs
	{
		public IsOpenChangedEventArgs(bool isOpen, RoutedEvent routedEvent)
        : base(routedEvent)
		{
			IsOpen = isOpen;
		}

		public IsOpenChangedEventArgs(bool isOpen, RoutedEvent routedEvent, object source)
			: base(routedEvent, source)
		{
			IsOpen = isOpen;
		}

		public bool IsOpen { get; private set; }
	}
}
