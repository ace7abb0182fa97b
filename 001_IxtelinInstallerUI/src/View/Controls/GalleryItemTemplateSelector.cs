/*
 * Chooses between two templates for gallery items by checking whether a Uri item looks like an MP4
 * video.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Ixtelin.Installer.UI.View.Controls
{
    public class GalleryItemTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if ((item as Uri) == null)
            {
                return Image;
            }
            Uri uri = item as Uri;
            // This is a substring match anywhere in the text, so "clip.mp4?x=1" counts as video;
            // null and non-Uri items already fell back to Image.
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
