/*
 * Holds a short-lived notification's text and an optional icon, as a URI or ready UI element.
 */
using System;
using System.Windows;

namespace Ixtelin.Installer.UI.ViewModel;

public class TransientNotificationViewModel
{
    public string Content { get; set; } = string.Empty;

    public TransientNotificationViewModel()
    {
    }

    public Uri? IconUri { get; set; }

    public UIElement? IconControl { get; set; }
}
