using System.Reflection;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// The views ship as text and are parsed when the window opens (Application.LoadComponent). That
/// parser throws on an attribute it cannot resolve on the element's WinUI type, and it skips only
/// its legacy event names, so one wrong attribute keeps the whole window from opening.
/// </summary>
public class ViewTests
{
    const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

    // Event names that WinUI's runtime parser skips (a part of its legacy list).
    static readonly HashSet<string> SkippedEvents = new()
    {
        "Click", "Loaded", "Unloaded", "SizeChanged", "Checked", "Unchecked", "Indeterminate",
        "Toggled", "SelectionChanged", "TextChanged", "PasswordChanged", "ValueChanged",
        "ImageOpened", "ImageFailed", "Opened", "Closed", "KeyUp", "KeyDown", "GotFocus",
        "LostFocus", "PointerPressed", "PointerReleased", "PointerEntered", "PointerExited",
        "Tapped", "DoubleTapped", "RightTapped", "Holding", "ItemClick",
    };

    // The namespaces the presentation XML namespace maps to, in the parser's order.
    static readonly string[] Namespaces =
    {
        "Microsoft.UI.Xaml", "Microsoft.UI.Xaml.Controls", "Microsoft.UI.Xaml.Controls.Primitives",
        "Microsoft.UI.Xaml.Data", "Microsoft.UI.Xaml.Documents", "Microsoft.UI.Xaml.Input",
        "Microsoft.UI.Xaml.Markup", "Microsoft.UI.Xaml.Media", "Microsoft.UI.Xaml.Media.Animation",
        "Microsoft.UI.Xaml.Media.Imaging", "Microsoft.UI.Xaml.Shapes", "Microsoft.UI.Xaml.Automation",
    };

    static Type WinUIType(string name) =>
        Namespaces.Select(ns => typeof(Microsoft.UI.Xaml.Window).Assembly.GetType(ns + "." + name)).FirstOrDefault(t => t != null)
        ?? throw new Xunit.Sdk.XunitException($"no WinUI type {name}");

    [Theory]
    [InlineData("MainWindow.xaml")]
    [InlineData("WebAccountPage.xaml")]
    public void EveryAttributeResolvesOnItsElementsType(string view)
    {
        var unknown = new List<string>();
        foreach (var element in XDocument.Load(Path.Combine(AppContext.BaseDirectory, view)).Descendants())
        {
            // Property elements (Grid.Resources) and other namespaces' elements are not objects here.
            if (element.Name.NamespaceName != Presentation || element.Name.LocalName.Contains('.')) continue;
            var type = WinUIType(element.Name.LocalName);
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None))
            {
                string name = attribute.Name.LocalName;
                var parts = name.Split('.');
                bool known = parts.Length == 2
                    ? WinUIType(parts[0]).GetMethod("Set" + parts[1], BindingFlags.Public | BindingFlags.Static) != null
                    : type.GetProperties().Any(p => p.Name == name)
                      || (type.GetEvents().Any(e => e.Name == name) && SkippedEvents.Contains(name));
                if (!known) unknown.Add($"{element.Name.LocalName}.{name}");
            }
        }
        Assert.Empty(unknown);
    }
}
