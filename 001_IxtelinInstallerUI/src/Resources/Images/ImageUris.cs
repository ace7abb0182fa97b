/*
 * Pack URI for an empty image stored as a resource of the UI assembly.
 */
using System;

namespace Ixtelin.Installer.UI.Resources.Images
{
	static class ImageUris
	{
		public static readonly Uri Empty = new Uri("/Ixtelin.Installer.UI;component/Resources/Images/empty.png", UriKind.RelativeOrAbsolute);
	}
}
