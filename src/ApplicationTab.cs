/*
 * Holds the state of one browser tab: its own WebView2 control, its frames, an optional job and
 * upload details. The title is bindable, so a tab header shows the current title.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.ComponentModel;

namespace Evrovia.Windows;
internal sealed class ApplicationTab : INotifyPropertyChanged {
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");
    private string title = "New tab";
    /// <summary>
    /// Raising PropertyChanged on every set, even for an equal value, is what refreshes bound
    /// headers.
    /// </summary>
    public string Title { get => title; set { title = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title))); } }
    internal JobRow? Job { get; set; }
    internal long Revision { get; set; }
    internal bool Loading { get; set; }
    internal WebView2 View { get; } = new();
    internal List<CoreWebView2Frame> Frames { get; } = [];
    internal string UploadedHash { get; set; } = "";
    internal string UploadedFilename { get; set; } = "";
    public event PropertyChangedEventHandler? PropertyChanged;
}
