using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Microsoft.Web.WebView2.Core;
using UglyToad.PdfPig;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using ContextMenu = System.Windows.Controls.ContextMenu;
using FlowDirection = System.Windows.FlowDirection;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using RowDefinition = System.Windows.Controls.RowDefinition;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using Tab = System.Windows.Controls.TabItem;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Evrovia.Windows;

public partial class MainWindow
{
    async Task RecordHistoryCoverageAsync(AutoPage page, ApplicationReview review, JsonObject plan, string owner, CancellationToken token)
    {
        // Without a resume history, the review is left untouched.
        if (plan["summary"] is not JsonObject summary || summary["resume_history"] is not JsonObject source) return;
        var history = new JsonObject
        {
            ["work"] = HistoryEntries(source, "work", "title", "company"),
            ["education"] = HistoryEntries(source, "education", "school", "degree")
        };
        var counts = new JsonObject
        {
            ["work"] = summary["work_history_count"]?.GetValue<int>() ?? 0,
            ["education"] = summary["education_history_count"]?.GetValue<int>() ?? 0
        };
        var payload = JsonSerializer.Serialize(new { history, counts });
        // Hashes the entries and counts together, so a change to either one resets progress.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        // A changed fingerprint, including the first run when none is stored, clears saved counts
        // and verified flags so progress from older history is not carried over.
        if (review.HistoryFingerprint != fingerprint)
        {
            review.HistoryFingerprint = fingerprint;
            review.SavedWork = 0;
            review.SavedEducation = 0;
            review.WorkHistoryVerified = false;
            review.EducationHistoryVerified = false;
        }
        review.ExpectedWork = counts["work"]!.GetValue<int>();
        review.ExpectedEducation = counts["education"]!.GetValue<int>();
        // The same serialized text that was hashed replaces __PAYLOAD__ in the page script.
        var coverage = JsonNode.Parse(await ExecutePageAsync(page, Script("automation-history-coverage").Replace("__PAYLOAD__", payload)));
        // Rechecked after the await, before any page result is written to the review.
        CheckAutoPage(page, owner, token);
        // Anything but an explicit true leaves only the expected counts updated. Required flags
        // are set here but never cleared.
        if (coverage?["required"]?.GetValue<bool>() != true) return;
        review.HistoryRequired = true;
        // Sections the page did not observe keep their earlier values.
        if (coverage["workObserved"]?.GetValue<bool>() ?? false)
        {
            review.WorkHistoryRequired = true;
            review.SavedWork = coverage["work"]?["saved"]?.GetValue<int>() ?? 0;
            review.WorkHistoryVerified = coverage["work"]?["verified"]?.GetValue<bool>() ?? false;
        }
        if (coverage["educationObserved"]?.GetValue<bool>() ?? false)
        {
            review.EducationHistoryRequired = true;
            review.SavedEducation = coverage["education"]?["saved"]?.GetValue<int>() ?? 0;
            review.EducationHistoryVerified = coverage["education"]?["verified"]?.GetValue<bool>() ?? false;
        }
    }
}
