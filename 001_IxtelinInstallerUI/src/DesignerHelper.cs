/*
 * Reports whether the code runs under the XAML designer, checking only on the first read and
 * caching the answer in a nullable field.
 */
using System.ComponentModel;
using System.Windows;

namespace Ixtelin.Installer.UI
{
    public static class DesignerHelper
    {
        private static bool? _isDesignMode;

        /// <summary>
        /// Whether the code runs inside the XAML designer.
        /// </summary>
        public static bool IsDesignMode
        {
            get
            {
                // Null means not yet checked; every later read returns the cached value.
                if (_isDesignMode == null)
                {
                    _isDesignMode = DesignerProperties.GetIsInDesignMode(new DependencyObject());
                }
                return _isDesignMode.Value;
            }
        }
    }
}
