/*
 * Checks that the window's images and its Launcher.xaml layout are embedded and readable through
 * UpdateEngine.Resource, and that the layout names every element in Elements. The XAML is parsed
 * as plain XML, each x:Name is mapped to its element's local name, and that name is compared with
 * the type given as the first entry of its group.
 */
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Dalviren;
using Xunit;

public class LauncherWindowTests
{
    // Every element that LauncherWindow looks up by name, with the type it casts it to.
    static readonly string[][] Elements =
    {
        new[] { "Border", "DragBar" }, new[] { "Image", "Logo", "Hero" },
        new[] { "TextBlock", "FooterVersion", "FolderLabel", "StatusTitle", "StatusDetail", "PlayHint", "VersionBadge", "SizeLabel", "RealmStatus", "OverlayTitle", "NewsText" },
        new[] { "Ellipse", "RealmDot" }, new[] { "ProgressBar", "ProgressBar" }, new[] { "TextBox", "FolderBox" },
        new[] { "Button", "CloseButton", "MinButton", "SettingsButton", "NewsButton", "HomeButton", "OverlayClose", "AccountButton", "DiscordButton", "StoreButton", "WebButton", "ChooseFolderButton", "RepairButton", "CheckButton", "PauseButton", "PlayButton" },
        new[] { "Grid", "Overlay" }, new[] { "StackPanel", "SettingsContent" }, new[] { "ScrollViewer", "NewsContent" },
    };

    [Fact]
    public void WindowResourcesAreEmbeddedAndTheLayoutNamesEveryElement()
    {
        foreach (var name in new[] { "logo.png", "hero.jpg", "icon.png" })
            Assert.NotEmpty(UpdateEngine.Resource(name));
        var layout = XDocument.Parse(Encoding.UTF8.GetString(UpdateEngine.Resource("Launcher.xaml")));
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // XName.ToString gives the {namespace}local form, so this requires the root to be a Grid
        // in the WPF presentation namespace, not just any element called Grid.
        Assert.Equal("{http://schemas.microsoft.com/winfx/2006/xaml/presentation}Grid", layout.Root.Name.ToString());
        // ToDictionary throws on a repeated key, so two elements with the same x:Name also fail
        // the test; elements without x:Name are left out.
        var named = layout.Descendants().Where(e => e.Attribute(x + "Name") != null).ToDictionary(e => (string)e.Attribute(x + "Name"), e => e.Name.LocalName);
        foreach (var group in Elements)
            foreach (var name in group.Skip(1))
                Assert.Equal(group[0], named.TryGetValue(name, out var type) ? type : "missing " + name);
    }
}
