/*
 * Connects one account to a Gmail mailbox with read-only OAuth, keeps the client details and token
 * encrypted for the current Windows user, and turns recent job-related mail into classified
 * InboxMessage records. ConnectAsync runs the browser consent flow, requires a refresh token and
 * exactly the read-only scope, reads the profile address, and only then saves the token and
 * connection under the same key. ReadAsync needs both records, rebuilds a credential whose flow
 * uses the same store, lists matching messages and fetches them in concurrent groups of six. Each
 * message is reduced to headers, date, snippet and first plain-text body, and Classify labels it
 * or drops it.
 */
using System.Net;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Threading;
using System.Text.RegularExpressions;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Util.Store;
using Google.Apis.Services;
using Message = Google.Apis.Gmail.v1.Data.Message;

namespace Evrovia.Windows;

internal sealed class GmailInbox
{
    /// <summary>
    /// Shared by every method; files are named by type as well as key, so the InboxConnection and
    /// TokenResponse records live side by side under the one key.
    /// </summary>
    private readonly GmailCredentialStore store;
    private static readonly string ReadOnlyScope = GmailService.Scope.GmailReadonly;

    private sealed record InboxConnection(string ClientId, string ClientSecret, string Address);
    /// <summary>
    /// Used both as the storage key and as the OAuth user id passed to the broker and
    /// UserCredential.
    /// </summary>
    private const string Key = "gmail";

    public GmailInbox(string account)
    {
        store = new GmailCredentialStore(account);
    }

    internal async Task<string?> ConnectedAddressAsync()
    {
        var connection = await store.GetAsync<InboxConnection>(Key);
        // A stored connection without a token counts as not connected, so null is returned.
        return await store.GetAsync<TokenResponse>(Key) != null ? connection?.Address : null;
    }

    internal async Task<string> ConnectAsync(string oauthFile, CancellationToken cancellation)
    {
        // Only the "installed" section of a client JSON is read; any other layout leaves id and
        // secret empty and fails the check below.
        var installed = JsonNode.Parse(await File.ReadAllTextAsync(oauthFile, cancellation))?["installed"];
        var clientId = installed?["client_id"]?.GetValue<string>() ?? "";
        var secret = installed?["client_secret"]?.GetValue<string>() ?? "";
        if (string.IsNullOrWhiteSpace(clientId) || !clientId.EndsWith(".apps.googleusercontent.com", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(secret))
            throw new InvalidOperationException("Choose a Google OAuth client JSON created for a Desktop app.");
        // NullDataStore stops the broker from saving the token itself; it is written only after
        // the profile check succeeds. IncludeGrantedScopes false keeps earlier grants out of the
        // returned scope, so it can be compared against read-only alone.
        var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(new GoogleAuthorizationCodeFlow.Initializer
        {
            ClientSecrets = new ClientSecrets { ClientId = clientId, ClientSecret = secret },
            IncludeGrantedScopes = false, Prompt = "consent select_account"
        }, [ReadOnlyScope], Key, true, cancellation, new NullDataStore());
        // Without a refresh token the saved credential could not be renewed once the access token
        // expires.
        if (string.IsNullOrWhiteSpace(credential.Token.RefreshToken)) throw new InvalidOperationException("Google did not return a renewable connection. Reauthorize Gmail and try again.");
        EnsureReadOnlyScope(credential.Token);
        var gmail = Open(credential);
        try
        {
            var profile = await gmail.Users.GetProfile("me").ExecuteAsync(cancellation);
            if (string.IsNullOrWhiteSpace(profile.EmailAddress)) throw new InvalidOperationException("Google did not return the Gmail address.");
            // Checked before any write, so a cancelled connect leaves nothing stored.
            cancellation.ThrowIfCancellationRequested();
            await store.StoreAsync(Key, credential.Token);
            await store.StoreAsync(Key, new InboxConnection(clientId, secret, profile.EmailAddress));
            return profile.EmailAddress;
        }
        finally { gmail.Dispose(); }
    }

    internal async Task DisconnectAsync()
    {
        await store.DeleteAsync<InboxConnection>(Key);
        await store.DeleteAsync<TokenResponse>(Key);
    }

    internal async Task<IReadOnlyList<InboxMessage>> ReadAsync(CancellationToken cancellation)
    {
        var connection = await store.GetAsync<InboxConnection>(Key) ?? throw new InvalidOperationException("Connect Gmail first.");
        var token = await store.GetAsync<TokenResponse>(Key) ?? throw new InvalidOperationException("Reconnect Gmail to continue.");
        // The stored token's scope is checked again on every read, not only at connect time.
        EnsureReadOnlyScope(token);
        // Giving the flow this store as its DataStore lets the library save a refreshed token back
        // to the same file.
        var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
        {
            ClientSecrets = new ClientSecrets { ClientId = connection.ClientId, ClientSecret = connection.ClientSecret },
            Scopes = [ReadOnlyScope], DataStore = store
        });
        try
        {
            using var gmail = Open(new UserCredential(flow, Key, token));
            var request = gmail.Users.Messages.List("me");
            // Gmail search: last 90 days, not in Sent, and a subject containing any of the braced
            // terms, which Gmail treats as alternatives.
            request.Q = "newer_than:90d -in:sent {subject:application subject:interview subject:candidate subject:\"next steps\" subject:\"offer letter\"}";
            // Only the first page of up to 100 results is read.
            request.MaxResults = 100;
            var list = await request.ExecuteAsync(cancellation);
            if (list.Messages is null)
                return Array.Empty<InboxMessage>();
            var result = new List<InboxMessage>();
            // Blank ids are skipped and duplicates removed before the messages are fetched six at
            // a time, which bounds the number of parallel requests.
            foreach (var batch in list.Messages.Where(message => !string.IsNullOrEmpty(message.Id)).DistinctBy(message => message.Id!).Chunk(6))
            {
                var messages = await Task.WhenAll(batch.Select(async item =>
                {
                    var request = gmail.Users.Messages.Get("me", item.Id);
                    request.Format = UsersResource.MessagesResource.GetRequest.FormatEnum.Full;
                    // A message deleted between listing and fetching returns 404 and becomes null,
                    // which OfType drops; any other API error aborts the whole read.
                    try { return ToInboxMessage(await request.ExecuteAsync(cancellation)); }
                    catch (GoogleApiException error) when (error.HttpStatusCode == HttpStatusCode.NotFound) { return null; }
                }));
                result.AddRange(messages.OfType<InboxMessage>());
            }
            // Newest first; a message without InternalDate gets MinValue and sorts last.
            return result.OrderByDescending(message => message.Received).ToArray();
        }
        finally { flow.Dispose(); }
    }

    private static GmailService Open(UserCredential credential) =>
        new(new BaseClientService.Initializer { HttpClientInitializer = credential, ApplicationName = "Evrovia" });

    private static void EnsureReadOnlyScope(TokenResponse token)
    {
        // The scope must split into exactly one entry equal to the read-only scope, so a token
        // carrying read-only plus any second scope throws; a blank scope passes unchecked.
        if (!string.IsNullOrWhiteSpace(token.Scope) && !token.Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .SequenceEqual(new[] { ReadOnlyScope })) throw new InvalidOperationException("Google returned access beyond Gmail read-only. Revoke that grant in your Google account and reconnect with read-only access.");
    }

    internal static InboxMessage? ToInboxMessage(Message message)
    {
        // Header names match case-insensitively and the first match wins; a missing header yields
        // an empty string.
        string Header(string key) => message.Payload?.Headers?.FirstOrDefault(header => key.Equals(header.Name, StringComparison.OrdinalIgnoreCase))?.Value ?? "";
        var subject = Header("Subject");
        var from = Header("From");
        var snippet = WebUtility.HtmlDecode(message.Snippet ?? "");
        // The decoded snippet stands in for the body when no plain-text part is found.
        var body = PlainBody(message.Payload) ?? snippet;
        // Messages that are not job-related or match no rule return null and are left out of
        // ReadAsync's result.
        var kind = Classify(subject, body);
        if (kind is null)
            return null;
        var received = message.InternalDate is { } millis ? DateTimeOffset.FromUnixTimeMilliseconds(millis) : DateTimeOffset.MinValue;
        return new InboxMessage(subject.Length == 0 ? "No subject" : subject, from, received, snippet, body, kind);
    }

    private static string? PlainBody(MessagePart? part)
    {
        // Parts with a file name are attachments and are never read as the body.
        if (part is null || !string.IsNullOrEmpty(part.Filename)) return null;
        if (part.MimeType == "text/plain" && part.Body?.Data is { Length: > 0 } data)
        {
            try
            {
                // Gmail returns base64url text; it is mapped to standard base64 and padded.
                // Example: 10 characters give (4 - 2) % 4 = 2 '=' signs, 12 characters give (4 -
                // 0) % 4 = 0.
                var base64 = data.Replace('-', '+').Replace('_', '/');
                base64 += new string('=', (4 - base64.Length % 4) % 4);
                var text = Encoding.UTF8.GetString(Convert.FromBase64String(base64)).Trim();
                // The body is capped at 8000 characters.
                return text[..Math.Min(text.Length, 8000)];
            }
            catch (FormatException) { return null; }
        }
        // Child parts are searched depth-first in order and the first non-blank text wins.
        return part.Parts?.Select(PlainBody).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
    }

    internal static string? Classify(string subject, string body)
    {
        // Only the first 1500 body characters are scanned, bounding regex work on long mail.
        var text = subject + " " + body[..Math.Min(body.Length, 1500)];
        // Gate: without at least one employment word the message is not classified at all.
        if (!Regex.IsMatch(text, @"\b(job|role|position|recruit(?:er|ing|ment)?|career|hiring|candidate|interview|employment)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return null;
        // Order matters because the first matching rule wins. Example: body "the position ... we
        // will not be moving forward" with subject "Your application" matches REJECTION before the
        // later FOLLOW UP rule for "your application".
        var rules = new (string Kind, bool SubjectOnly, string Pattern)[]
        {
            ("REJECTION", false, @"not (?:be )?(?:moving|proceeding|selected)|other candidates|unable to offer|(?:position|role) has been filled"),
            ("FOLLOW UP", false, @"verify (?:your|the) (?:candidate|account|email)|verification code|complete (?:your|the) (?:profile|assessment)"),
            ("INTERVIEW", false, @"offer you an interview"),
            ("OFFER", false, @"offer letter|offer of employment|pleased to offer"),
            ("INTERVIEW", true, @"interview (?:invitation|request|confirmation|for)|(?:schedule|confirm) (?:your|an?) interview"),
            ("INTERVIEW", false, @"schedule (?:an?|your) interview|invite you (?:to|for) an interview"),
            ("CONFIRMATION", false, @"thank you for applying|received your application|application (?:received|confirmation|submitted)"),
            ("FOLLOW UP", false, @"next steps|your application|candidate account|application status"),
        };
        foreach (var rule in rules)
            if (Regex.IsMatch(rule.SubjectOnly ? subject : text, rule.Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return rule.Kind;
        return null;
    }
}

/// <summary>
/// Stores Google's token at a user-local application-data location using DPAPI.
/// It implements Google's data-store lifecycle.
/// </summary>
internal sealed class GmailCredentialStore : IDataStore
{
    /// <summary>
    /// Per-account folder named by the SHA-256 hex of the account, so the account text never
    /// appears in the path.
    /// </summary>
    private readonly string folder;
    public GmailCredentialStore(string account)
    {
        folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Evrovia", "Gmail", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account))));
    }

    private string FileFor<T>(string key)
    {
        // For example a token under key "gmail" lands in "TokenResponse.<64 hex chars>.dat".
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".dat";
        return Path.Combine(folder, typeof(T).Name + "." + name);
    }

    public Task StoreAsync<T>(string key, T value)
    {
        Directory.CreateDirectory(folder);
        var final = FileFor<T>(key);
        var data = JsonSerializer.SerializeToUtf8Bytes(value);
        // Writing to a unique temp file and then moving it over the target means readers see
        // either the old file or the complete new one.
        var temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CurrentUser scope means only the same Windows user can decrypt the file.
            File.WriteAllBytes(temp, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
            File.Move(temp, final, overwrite: true);
        }
        finally { File.Delete(temp); }
        return Task.CompletedTask;
    }

    public Task<T?> GetAsync<T>(string key)
    {
        var path = FileFor<T>(key);
        // A missing file reads as default, which callers treat as not stored.
        if (!File.Exists(path)) return Task.FromResult(default(T));
        var protectedData = File.ReadAllBytes(path);
        var value = JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser));
        return Task.FromResult(value);
    }

    public Task DeleteAsync<T>(string key)
    {
        File.Delete(FileFor<T>(key));
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        // Removes every record for this account at once.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        return Task.CompletedTask;
    }
}
