/*
 * Lets the user pick a screenshot, reads its text with the Windows OCR engine and passes the
 * recognized lines to ImportContextText. Before the first await it records the signed-in user and
 * bumps contextImportRevision, so a newer read or a user switch turns this read's results and
 * errors into no-ops. Text is imported only if the question and answer boxes still hold what they
 * held at the start.
 */
using System.IO;
using System.Net.Http;
using System.Net.Mail;
using System.Text.Json.Nodes;
using System.Windows;
using Google.Apis.Auth.OAuth2;
using UglyToad.PdfPig;
using W = System.Windows.Controls;
using System.Security.Cryptography;
using System.Linq;
using UglyToad.PdfPig.Content;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
namespace Evrovia.Windows;

/// <summary>User intents and panel updates that orchestrate the window's services.</summary>
public partial class MainWindow {
    async void ReadContextImageClick(object sender, RoutedEventArgs e) {
        if (busy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Screenshot|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff" };
        if (dialog.ShowDialog(this) != true) return;
        // Each click increments the counter, so only the most recent read matches revision after
        // its awaits.
        var user = cloud.UserId; var revision = ++contextImportRevision;
        string question = ContextQuestionInput.Text, answer = ContextAnswerInput.Text;
        ReadContextImageButton.IsEnabled = AddContextAnswerButton.IsEnabled = false;
        ContextQuickAddStatus.Text = "Reading screenshot…";
        try {
            // The 20,000,000-byte limit is checked on the file size before any decoding work.
            if (new FileInfo(dialog.FileName).Length > 20000000L) throw new InvalidOperationException("Choose an image smaller than 20 MB.");
            var engine = OcrEngine.TryCreateFromUserProfileLanguages() ?? throw new InvalidOperationException("Install a Windows OCR language pack, or paste the question and answer instead.");
            var file = await StorageFile.GetFileFromPathAsync(dialog.FileName);
            using var stream = await file.OpenReadAsync();
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Images larger than the engine's maximum in either dimension are rejected here rather
            // than handed to RecognizeAsync.
            if (decoder.PixelWidth > OcrEngine.MaxImageDimension || decoder.PixelHeight > OcrEngine.MaxImageDimension) throw new InvalidOperationException("Crop this screenshot to the question and answer, then try again.");
            using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var recognized = await engine.RecognizeAsync(bitmap);
            if (user == cloud.UserId && revision == contextImportRevision) {
                // Recognized lines are joined with newlines, one per OCR line, in the order the
                // engine returned them.
                if (ContextQuestionInput.Text == question && ContextAnswerInput.Text == answer) ImportContextText(string.Join("\n", recognized.Lines.Select(line => line.Text)), "Screenshot text");
                else ContextQuickAddStatus.Text = "The question or answer changed while reading. Your edits were kept; read the screenshot again to import it.";
            }
        } catch (Exception exception) {
            if (user == cloud.UserId && revision == contextImportRevision) ContextQuickAddStatus.Text = exception.Message;
        } finally {
            // Only the latest read re-enables the buttons, even after a user switch, so an older
            // read finishing late cannot unlock them while a newer one is still running.
            if (revision == contextImportRevision) ReadContextImageButton.IsEnabled = AddContextAnswerButton.IsEnabled = true;
        }
    }
}
