using System;

namespace Ixtelin.Installer.UI.ViewModel
{
    /// <summary>
    /// Represents the sell point needed for the install page.
    /// </summary>
    public class InstallPageSellPoint
    {
        /// <summary>
        /// Gets or sets <see cref="System.Uri"/> of the source for the image.
        /// </summary>
        public Uri? ImageSource { get; set; }

        /// <summary>
        /// Gets or sets the description for the section of this sell point.
        /// </summary>
        public string Tagline { get; set; } = string.Empty;
    }
}
