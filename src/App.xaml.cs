/*
 * Starts the WPF application and, unless SuppressMainWindow was set beforehand, creates and shows
 * a new MainWindow.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.Net.Http.Json;

namespace Evrovia.Windows;

public partial class App : Application
{
    /// <summary>
    /// Read only once, in OnStartup, so setting it afterwards does not hide or close a window
    /// already shown.
    /// </summary>
    internal bool SuppressMainWindow { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (!SuppressMainWindow) new MainWindow().Show();
    }
}
