/*
 * Drives the Inbox tab's Gmail connection: connecting with a Google OAuth client file,
 * disconnecting, scanning for application responses, and showing the stored connection. Every
 * action goes through RunInboxAsync. It allows one operation at a time and ties it to the
 * signed-in account and a four-minute cancellation source. That source is kept in inboxOperation,
 * which UpdateInboxActions reads to enable the buttons. ShowInboxConnection switches the UI
 * between connected and not connected. LoadInboxIfSelectedAsync reads the stored connection once
 * per account, tracked in inboxOwner, and ClearInbox cancels any running operation and resets both
 * fields.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Google.Apis.Auth.OAuth2;

namespace Evrovia.Windows;

public partial class MainWindow
{
    private async void DisconnectInbox_Click(object sender, RoutedEventArgs e)
    {
        await RunInboxAsync(async (inbox, token) =>
        {
            await inbox.DisconnectAsync();
            // If the operation was cancelled while disconnecting, the exception skips the UI
            // update and is handled by RunInboxAsync.
            token.ThrowIfCancellationRequested();
            ShowInboxConnection(null);
        });
    }

    private async void ScanInbox_Click(object sender, RoutedEventArgs e)
        => await RunInboxAsync(ReadInboxAsync);

    /// <summary>
    /// Asks for the Google OAuth client file of a Desktop app, as GmailInbox.ConnectAsync expects,
    /// and connects through the browser consent page.
    /// </summary>
    private async void ConnectInbox_Click(object sender, RoutedEventArgs e)
    {
        // Only JSON files are offered; cancelling the dialog returns before any operation starts,
        // so the buttons are never disabled.
        var file = new OpenFileDialog { Filter = "Google OAuth client (JSON)|*.json" };
        if (file.ShowDialog(this) != true) return;
        await RunInboxAsync(async (inbox, token) =>
        {
            InboxStatus.Text = "Connecting Gmail in your browser…";
            var address = await inbox.ConnectAsync(file.FileName, token);
            // A cancelled or superseded operation must not mark the tab connected after
            // ConnectAsync returns.
            token.ThrowIfCancellationRequested();
            ShowInboxConnection(address);
            InboxStatus.Text = "Gmail connected. Scan the inbox for application responses.";
        });
    }

    /// <summary>
    /// The Inbox tab shows the connection this PC keeps for the signed-in account, read once per
    /// account.
    /// </summary>
    private async Task LoadInboxIfSelectedAsync()
    {
        // Reads only when the tab at index 2 is selected, someone is signed in, and this account
        // has not been read yet.
        if (InspectorTabs.SelectedIndex != 2 || !cloud.SignedIn || inboxOwner == cloud.UserId) return;
        var owner = cloud.UserId;
        string? address;
        // A stored connection this Windows user cannot read counts as not connected.
        try { address = await new GmailInbox(owner).ConnectedAddressAsync(); }
        catch (Exception error) when (error is System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or IOException) { address = null; }
        // The account changed during the read, so the address belongs to someone else and is
        // dropped without marking the new account as read.
        if (owner != cloud.UserId) return;
        inboxOwner = owner;
        ShowInboxConnection(address);
    }

    private async void Inspector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes of lists inside the tabs bubble up here too; only the tab control's
        // own change counts.
        if (e.OriginalSource == InspectorTabs) await LoadInboxIfSelectedAsync();
    }

    private async Task ReadInboxAsync(GmailInbox inbox, CancellationToken token)
    {
        InboxStatus.Text = "Scanning Gmail for application responses…";
        var messages = await inbox.ReadAsync(token);
        token.ThrowIfCancellationRequested();
        // An empty result shows the empty card. The totals are counted from the same list, and
        // categories are compared exactly, so only "INTERVIEW" and "OFFER" are counted.
        InboxMessages.ItemsSource = messages;
        InboxEmptyCard.Visibility = messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        InboxTotal.Text = messages.Count.ToString();
        InboxInterviews.Text = messages.Count(row => row.Category == "INTERVIEW").ToString();
        InboxOffers.Text = messages.Count(row => row.Category == "OFFER").ToString();
        InboxMetrics.Visibility = Visibility.Visible;
        InboxStatus.Text = $"Last scanned {DateTime.Now:g}";
    }

    private async Task RunInboxAsync(Func<GmailInbox, CancellationToken, Task> work)
    {
        // A second click while an operation runs is ignored rather than queued.
        if (!cloud.SignedIn || inboxOperation is not null)
            return;
        var owner = cloud.UserId;
        // The timeout and ClearInbox both cancel through this source; a timeout surfaces as
        // OperationCanceledException and gets the timed-out message.
        var operation = new CancellationTokenSource(TimeSpan.FromMinutes(4));
        inboxOperation = operation;
        UpdateInboxActions();
        try
        {
            await work(new GmailInbox(owner), operation.Token);
        }
        catch (Exception error) when (inboxOperation == operation && owner == cloud.UserId)
        {
            // Only errors of the current operation for the same account are shown. After
            // ClearInbox, inboxOperation no longer matches, and the second filter swallows the
            // error silently.
            InboxStatus.Text = error is OperationCanceledException ? "The Gmail request timed out. Try again." :
                error is Google.Apis.Auth.OAuth2.Responses.TokenResponseException ? "Google could not refresh the connection. Disconnect and connect Gmail again." :
                $"Gmail could not complete the request. {error.Message}";
        }
        catch (Exception) when (inboxOperation != operation)
        {
        }
        finally
        {
            // ClearInbox may already have replaced or cleared the field, so only the owning
            // operation resets it and re-enables the buttons.
            if (object.ReferenceEquals(inboxOperation, operation))
            {
                inboxOperation = null;
                UpdateInboxActions();
            }
            operation.Dispose();
        }
    }

    private void ShowInboxConnection(string? address)
    {
        // A null, empty or whitespace address counts as not connected, and the scan results and
        // metrics are cleared.
        var connected = !string.IsNullOrWhiteSpace(address);
        InboxConnection.Text = connected ? "Gmail connected · Read only" : "Gmail not connected";
        InboxAddress.Text = address ?? "";
        InboxAddress.Visibility = DisconnectInboxButton.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        ConnectInboxButton.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        if (!connected)
        {
            InboxMessages.ItemsSource = null;
            InboxEmptyCard.Visibility = InboxMetrics.Visibility = Visibility.Collapsed;
            InboxStatus.Text = "Choose a Google Desktop OAuth client to connect your Gmail account.";
        }
        UpdateInboxActions();
    }

    private void UpdateInboxActions()
    {
        ConnectInboxButton.IsEnabled = DisconnectInboxButton.IsEnabled = inboxOperation is null;
        // Scanning needs a shown address, which ShowInboxConnection writes only from the address
        // it receives.
        ScanInboxButton.IsEnabled = inboxOperation is null && InboxAddress.Text.Length > 0;
    }

    private void ClearInbox()
    {
        inboxOperation?.Cancel();
        inboxOperation = null;
        // An empty owner makes the next LoadInboxIfSelectedAsync read the stored connection again.
        inboxOwner = "";
        ShowInboxConnection(null);
    }
}
