/*
 * Paints the window's native caption, caption text and border in fixed dark colors by passing
 * packed color values to the Desktop Window Manager. The colors are applied once the window handle
 * exists and again after every DPI change.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Color = System.Drawing.Color;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Brushes = System.Windows.Media.Brushes;
using DataGrid = System.Windows.Controls.DataGrid;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using RadioButton = System.Windows.Controls.RadioButton;

namespace Evrovia.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// PreserveSig returns the HRESULT instead of throwing on failure. The value is passed by
    /// reference as a 4-byte int.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(IntPtr hwnd,
        int attribute, ref int value, int valueSize);
    const int CaptionColorAttribute = 35;
    const int TextColorAttribute = 36;
    const int BorderColorAttribute = 34;
    /// <summary>
    /// System.Drawing colors, converted by ToColorRef before they are sent.
    /// </summary>
    static readonly Color DarkCaption = Color.FromArgb(5, 7, 10);
    static readonly Color DarkText = Color.FromArgb(240, 244, 248);
    static readonly Color DarkBorder = Color.FromArgb(31, 39, 51);

    /// <summary>
    /// The handle first exists here, so earlier calls would find no HwndSource.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ApplyTitleBarColors();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        ApplyTitleBarColors();
    }

    void ApplyTitleBarColors()
    {
        // Returns without effect while the window has no Win32 handle.
        if (PresentationSource.FromVisual(this) is not HwndSource source) return;
        var caption = ToColorRef(DarkCaption);
        var text = ToColorRef(DarkText);
        var border = ToColorRef(DarkBorder);
        int darkMode = 1;
        DwmSetWindowAttribute(source.Handle, CaptionColorAttribute, ref caption, sizeof(int));
        DwmSetWindowAttribute(source.Handle, TextColorAttribute, ref text, sizeof(int));
        DwmSetWindowAttribute(source.Handle, BorderColorAttribute, ref border, sizeof(int));
        DwmSetWindowAttribute(source.Handle, 20, ref darkMode, sizeof(int));
    }

    /// <summary>
    /// Packs the color as 0x00BBGGRR, with red in the low byte. For example, DarkCaption (5, 7, 10)
    /// gives 5 | 1792 | 655360 = 657157. Alpha is dropped.
    /// </summary>
    static int ToColorRef(Color color) => color.R | (color.G << 8) | (color.B << 16);
}
