using System.Windows.Controls;

namespace Ixtelin.Installer.UI.IxtelinControls
{
    /// <summary>
    /// A text block; localized through the Text attached properties like any TextBlock.
    /// </summary>
    public class IxtelinTextBlock : TextBlock
    {
    }

    public class IxtelinButton : Button
    {
    }

    /// <summary>
    /// A small badge on an app: update available, installed, new or beta.
    /// </summary>
    public class IxtelinAppLabel : Label
    {
    }

    /// <summary>
    /// The tab strip of MainPage; its style in App.xaml shows the tab headers only, as the page
    /// of the selected tab is shown by an IxtelinFrame.
    /// </summary>
    public class IxtelinTabControl : TabControl
    {
    }

    /// <summary>
    /// A tab: its Header is shown, its Content holds what the tab navigates to.
    /// </summary>
    public class IxtelinTabItem : TabItem
    {
    }
}
