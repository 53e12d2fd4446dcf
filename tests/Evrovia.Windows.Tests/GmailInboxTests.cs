/*
 * Checks how GmailInbox turns a Gmail API Message into an inbox entry and how it classifies mail.
 * The helpers build messages by hand: Url produces the base64url body data Gmail uses, Part builds
 * nested MIME parts, and Mail adds the Subject and From headers plus snippet and date. The tests
 * cover body selection across nested parts, base64url decoding, snippet fallback, the length cap,
 * defaults for missing data, and the ordered classification rules.
 */
using System.Text;
using Google.Apis.Gmail.v1.Data;

namespace Evrovia.Windows.Tests;

public class GmailInboxTests
{
    /// <summary>
    /// Standard base64 made URL-safe: '+' becomes '-', '/' becomes '_', and the '=' padding is
    /// removed.
    /// </summary>
    static string Url(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// A null data gives a part with no Body, and an empty parts list gives null Parts, matching
    /// how leaf parts arrive from the API.
    /// </summary>
    static MessagePart Part(string mime, string? data = null, string? filename = null, params MessagePart[] parts)
        => new() { MimeType = mime, Filename = filename, Body = data is null ? null : new MessagePartBody { Data = data }, Parts = parts.Length == 0 ? null : parts };

    /// <summary>
    /// The sender header name is lower-case, so the test also checks that header lookup ignores
    /// case. The default date of 1709640000000 ms since the epoch is 2024-03-05 12:00 UTC.
    /// </summary>
    static Message Mail(MessagePart payload, string subject = "Interview invitation", string? snippet = "Snippet", long? date = 1709640000000)
    {
        payload.Headers = [new MessagePartHeader { Name = "Subject", Value = subject }, new MessagePartHeader { Name = "from", Value = "Recruiter <r@example.com>" }];
        return new Message { Snippet = snippet, InternalDate = date, Payload = payload };
    }

    [Fact]
    public void ReadsHeadersAndTheFirstPlainPartOfNestedPartsSkippingAttachments()
    {
        // The first text/plain part has a filename, so it is an attachment and is skipped. The
        // HTML part and the whitespace-only plain part are skipped too, leaving the last plain
        // part as the body. The category is INTERVIEW even though the attachment says "offer".
        var message = GmailInbox.ToInboxMessage(Mail(Part("multipart/mixed", null, null,
            Part("text/plain", Url("We are pleased to offer you the position."), "offer.txt"),
            Part("multipart/alternative", null, null,
                Part("text/html", Url("<p>html</p>")),
                Part("text/plain", Url("   ")),
                Part("text/plain", Url("Can we talk on Monday?")))),
            snippet: "Tom &amp; Jerry"))!;
        Assert.Equal(("Interview invitation", "Recruiter <r@example.com>", "Can we talk on Monday?", "INTERVIEW"), (message.Subject, message.Sender, message.Body, message.Category));
        Assert.Equal("Tom & Jerry", message.Preview);
        Assert.Equal(new DateTimeOffset(2024, 3, 5, 12, 0, 0, TimeSpan.Zero), message.Received);
        Assert.Contains("2024", message.ReceivedLabel);
    }

    /// <summary>
    /// The same text is encoded without and with '=' padding, plus longer inputs; all use the
    /// URL-safe '-' and '_' characters.
    /// </summary>
    [Theory]
    [InlineData("SW50ZXJ2aWV3Pz8_ID4-Pg", "Interview??? >>>")]
    [InlineData("SW50ZXJ2aWV3Pz8_ID4-Pg==", "Interview??? >>>")]
    [InlineData("SW50ZXJ2aWV3Pz8_ID4-PiA", "Interview??? >>>")]
    [InlineData("SW50ZXJ2aWV3Pz8_ID4-PiB-", "Interview??? >>> ~")]
    public void DecodesBase64UrlBodiesWithOrWithoutPadding(string data, string body)
        => Assert.Equal(body, GmailInbox.ToInboxMessage(Mail(Part("text/plain", data)))!.Body);

    /// <summary>
    /// An HTML-only part, data that is not valid base64, and a part with no body all fall back to
    /// the snippet. The snippet is HTML-decoded, so "&amp;amp;" becomes "&amp;", and it is then
    /// classified as CONFIRMATION.
    /// </summary>
    [Theory]
    [InlineData("text/html", "PHA-aGk8L3A-")]
    [InlineData("text/plain", "!not base64!")]
    [InlineData("text/plain", null)]
    public void FallsBackToTheDecodedSnippetWithoutAReadablePlainPart(string mime, string? data)
    {
        var message = GmailInbox.ToInboxMessage(Mail(Part(mime, data), "Hello", "Thank you for applying to the role &amp; team"))!;
        Assert.Equal(("Thank you for applying to the role & team", "CONFIRMATION"), (message.Body, message.Category));
    }

    /// <summary>
    /// The input is 10 + 9000 characters; keeping the first 8000 leaves "Interview " plus 7990
    /// 'a's.
    /// </summary>
    [Fact]
    public void CapsTheBodyAt8000Characters()
        => Assert.Equal("Interview " + new string('a', 7990), GmailInbox.ToInboxMessage(Mail(Part("text/plain", Url("Interview " + new string('a', 9000)))))!.Body);

    [Fact]
    public void AMissingDateOrSubjectGetsDefaultsAndUnclassifiedMailIsDropped()
    {
        // An empty subject becomes "No subject", and a null date gives DateTimeOffset.MinValue
        // with an empty label. The second message matches no rule, so ToInboxMessage returns null
        // rather than an entry.
        var message = GmailInbox.ToInboxMessage(Mail(Part("text/plain", Url("We would like to schedule an interview for the role.")), "", date: null))!;
        Assert.Equal(("No subject", DateTimeOffset.MinValue, ""), (message.Subject, message.Received, message.ReceivedLabel));
        Assert.Null(GmailInbox.ToInboxMessage(Mail(Part("text/plain", Url("Lunch on Friday?")), "Hello")));
    }

    /// <summary>
    /// The rows fix the precedence. Rejection wording wins over "Next steps", and a verification
    /// code is FOLLOW UP. "Offer you an interview" is INTERVIEW, not OFFER. An "Application
    /// received" subject gives CONFIRMATION despite "interview" in the body. The last two rows
    /// expect null, meaning no category.
    /// </summary>
    [Theory]
    [InlineData("Update on your application", "We will not be moving forward with your candidacy for the role. Next steps: none.", "REJECTION")]
    [InlineData("Action needed", "Please enter this verification code to continue with the role.", "FOLLOW UP")]
    [InlineData("Your offer letter", "Welcome to the role.", "OFFER")]
    [InlineData("Good news", "We are pleased to offer you the position.", "OFFER")]
    [InlineData("Interview invitation: Analyst", "See the details below.", "INTERVIEW")]
    [InlineData("Hello", "We would like to schedule an interview for the role.", "INTERVIEW")]
    [InlineData("Interview for Analyst", "We are pleased to offer you an interview.", "INTERVIEW")]
    [InlineData("Good news", "We are pleased to offer you an interview for the role.", "INTERVIEW")]
    [InlineData("Application received", "An interview confirmation will follow for the role.", "CONFIRMATION")]
    [InlineData("Thank you for applying", "We are reviewing your application for the role.", "CONFIRMATION")]
    [InlineData("Next steps", "About your application for the role.", "FOLLOW UP")]
    [InlineData("Your offer letter is ready", "Sign it today: next steps inside.", null)]
    [InlineData("Hello", "Just checking in about the role.", null)]
    public void ClassifiesByTheFirstMatchingRule(string subject, string body, string? kind)
        => Assert.Equal(kind, GmailInbox.Classify(subject, body));
}
