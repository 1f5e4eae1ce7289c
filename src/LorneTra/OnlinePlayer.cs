using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace LorneTra;

/// <summary>Shows a provider's official embedded player in a WebView2 with its own browser profile.</summary>
public sealed class OnlinePlayer : Window
{
    public OnlinePlayer(Uri address)
    {
        Title = "DockWave • Online player";
        Width = 960; Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var view = new WebView2
        {
            CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTra", "OnlinePlayer")
            },
            Source = address
        };
        Content = view;
        Closed += (_, _) => view.Dispose();
    }
}
