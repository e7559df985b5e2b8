using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ZalviLia.Auth;

namespace GameLauncher.Models;

/// <summary>
/// A title-bar segment entry, one per server.  The
/// <see cref="FrameworkElement.Tag"/> carries the brush for the small status
/// dot: the online brush for the public server, the maintenance brush for
/// any other.
/// </summary>
public static class ServerSegment
{
    public static ListBoxItem Item(GameServer server)
    {
        var item = new ListBoxItem
        {
            Content = server.DisplayName,
            Tag = DotFor(server),
        };
        if (Application.Current?.TryFindResource("AtlasSegmentItem") is Style style)
        {
            item.Style = style;
        }

        item.SetValue(AutomationProperties.NameProperty, server.DisplayName + " server");
        item.DataContext = server;
        return item;
    }

    private static Brush DotFor(GameServer server)
    {
        // Only the server with id "public" gets the online brush; every other id, including null,
        // gets maintenance.
        var key = server.Id == "public" ? "AtlasOnline" : "AtlasMaintenance";
        // Gray when no application is running or the key is missing.
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
    }
}
