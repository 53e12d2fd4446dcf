/*
 * Holds one inbox message, with Received shown as a local date, or empty when it is MinValue.
 */
namespace Evrovia.Windows;

internal sealed record InboxMessage(string Subject, string Sender, DateTimeOffset Received, string Preview, string Body, string Category)
{
    public string ReceivedLabel => Received == DateTimeOffset.MinValue ? "" : Received.ToLocalTime().ToString("MMM d, yyyy");
}
