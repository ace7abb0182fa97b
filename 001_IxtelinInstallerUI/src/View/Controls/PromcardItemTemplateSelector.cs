/*
 * Chooses a Video or Image template for a string item that holds a URI, and returns no template
 * for null, empty or non-string items.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Ixtelin.Installer.UI.View.Controls
{
    public class PromcardItemTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item == null || string.IsNullOrEmpty(item as string))
            {
                return null;
            }
            // new Uri(string) requires an absolute URI and throws UriFormatException for anything
            // else.
            var uri = new Uri(item as string);
            if (uri.OriginalString.Contains(".mp4"))
            {
                return Video;
            }
            return Image;
        }
        public DataTemplate Video { get; set; }
        public DataTemplate Image { get; set; }
    }
}
