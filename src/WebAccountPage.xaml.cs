using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalvoRio;

/// <summary>
/// Shown in MainWindow's MapContainer when a web page asks for a login (MainWindow cancels that
/// navigation). The web account is signed in through the window's own login overlay,
/// NativeLoginGrid, so this page says why the web page stopped, and its button opens that overlay
/// the way the window does when a web session expires: the web and chart pages are hidden and the
/// overlay is shown.
/// </summary>
public sealed partial class WebAccountPage : Page
{
    public WebAccountPage()
    {
        this.InitializeComponent();
    }

    private void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        // The page sits in the window's tree, so the window's named elements are found through
        // the name scope of its root element.
        if (XamlRoot?.Content is FrameworkElement root)
        {
            if (root.FindName("WebGrid") is UIElement webGrid) webGrid.Visibility = Visibility.Collapsed;
            if (root.FindName("ChartGrid") is UIElement chartGrid) chartGrid.Visibility = Visibility.Collapsed;
            if (root.FindName("NativeLoginGrid") is UIElement loginGrid) loginGrid.Visibility = Visibility.Visible;
        }

        // The page leaves its container, so once the login reloads the web page it is not
        // covered by this page any more.
        if (Frame != null) Frame.Content = null;
    }
}
