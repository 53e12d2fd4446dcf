/*
 * Keeps a signed-in account session for an HTTPS JSON API and sends every request through one
 * HttpClient. Sign-in and refresh responses pass through Accept, which holds the access token in
 * memory and writes the refresh token and user identity to a file encrypted with DPAPI for the
 * current Windows user. RestoreAsync reads that file back and forces a refresh. Authenticated
 * calls go through SendAsync, which refreshes a token near expiry first and retries once after a
 * 401. A session revision counter, raised by each sign-in attempt and by Clear, lets in-flight
 * work notice that the account changed and stop with OperationCanceledException. Documents checks
 * a downloaded résumé against its stated size, SHA-256 hash and leading file bytes.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evrovia.Windows;

internal sealed class CloudClient : IDisposable
{
    internal static readonly Uri Production = new("https://api.service.example/");
    private readonly HttpClient http; private readonly string sessionFile;
    private readonly SemaphoreSlim refreshLock = new(1);
    /// <summary>
    /// sessionRevision is compared after every await against the value captured before it, so a
    /// response from an older session is never stored.
    /// </summary>
    private string accessToken = "", refreshToken = ""; private DateTimeOffset expiresAt; private long sessionRevision;
    public string UserId { get; private set; } = ""; public string Email { get; private set; } = "";
    public bool SignedIn => accessToken.Length > 0;
    public CloudClient(Uri? endpoint = null, string? storage = null)
    {
        // Plain HTTP is accepted only for a loopback endpoint, such as a local test server; any
        // other non-HTTPS address throws.
        var api = endpoint ?? Production; if (api.Scheme != "https" && !api.IsLoopback) throw new ArgumentException("HTTPS is required.");
        // With redirects off, a 3xx response comes back as is and, not being a success status,
        // becomes an ApiException in SendAsync; the 660-second timeout is eleven minutes.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = api, Timeout = TimeSpan.FromSeconds(660) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Evrovia-Windows/1.0");
        sessionFile = Path.Combine(storage ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evrovia"), "session.dat");
    }
    /// <summary>
    /// access_token is required, while the refresh token, user id and email keep their previous
    /// values when the response omits them; for example, expires_in 3600 sets expiry one hour from
    /// now, and a missing expires_in gives 900 seconds.
    /// </summary>
    private void Accept(JsonNode node, long revision)
    {
        if (revision != sessionRevision) throw new OperationCanceledException("The account session changed.");
        accessToken = node["access_token"]?.GetValue<string>() ?? throw new InvalidDataException("The server returned an invalid session.");
        refreshToken = node["refresh_token"]?.GetValue<string>() ?? refreshToken;
        expiresAt = DateTimeOffset.UtcNow.AddSeconds(node["expires_in"]?.GetValue<int>() ?? 900);
        UserId = node["user"]?["id"]?.GetValue<string>() ?? UserId; Email = node["user"]?["email"]?.GetValue<string>() ?? Email;
        var protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(new { refresh_token = refreshToken, user_id = UserId, email = Email }), null, DataProtectionScope.CurrentUser);
        // Writing to a .tmp file and then moving it over the target means an interrupted write
        // leaves the previous session file rather than a truncated one.
        Directory.CreateDirectory(Path.GetDirectoryName(sessionFile)!); File.WriteAllBytes(sessionFile + ".tmp", protectedBytes); File.Move(sessionFile + ".tmp", sessionFile, true);
    }
    public async Task<bool> RestoreAsync()
    {
        // A missing file returns false without touching state; undecryptable bytes, bad JSON, or a
        // 401 or 403 from the forced refresh clear the session and delete the file, while other
        // failures such as network errors propagate and leave the file for a later attempt.
        if (!File.Exists(sessionFile)) return false;
        try { var saved = JsonNode.Parse(ProtectedData.Unprotect(File.ReadAllBytes(sessionFile), null, DataProtectionScope.CurrentUser))!; refreshToken = saved["refresh_token"]!.GetValue<string>(); UserId = saved["user_id"]?.GetValue<string>() ?? ""; Email = saved["email"]?.GetValue<string>() ?? ""; await RefreshAsync(true); return true; }
        catch (ApiException ex) when (ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) { Clear(); return false; }
        catch (CryptographicException) { Clear(); return false; }
        catch (JsonException) { Clear(); return false; }
    }
    public async Task<JsonNode> AuthenticateAsync(string action, string email, string secret)
    {
        // Incrementing before the request makes any refresh or call still running for the previous
        // session abort instead of overwriting this one.
        var revision = ++sessionRevision;
        // Only "verify-email" sends the secret as code; every other action sends it as
        // session_signature, and the email is trimmed and lowercased in both cases.
        object body = action == "verify-email" ? new { email = email.Trim().ToLowerInvariant(), code = secret } : new { email = email.Trim().ToLowerInvariant(), session_signature = secret };
        var node = JsonNode.Parse(await SendAsync("v1/auth/" + action, HttpMethod.Post, JsonSerializer.SerializeToUtf8Bytes(body), "application/json", false))!;
        if (revision != sessionRevision) throw new OperationCanceledException("The account session changed.");
        // Tokens may sit at the top level or under "session"; when neither is present the response
        // is returned and no session is stored.
        if (node["access_token"] is not null) Accept(node, revision); else if (node["session"] is JsonNode session) Accept(session, revision);
        return node;
    }

    /// <summary>
    /// The response body is ignored, but a non-success status still throws an ApiException.
    /// </summary>
    internal async Task ResendVerificationAsync(string email)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(new { email = email.Trim().ToLowerInvariant() });
        await SendAsync("v1/auth/resend-verification", HttpMethod.Post, body, "application/json", false);
    }
    /// <summary>
    /// refreshLock lets one refresh run at a time, so a caller that waited behind another usually
    /// finds a fresh token and returns without spending the refresh token again; a token counts as
    /// fresh with more than a minute left, so 90 seconds skips the refresh and 30 seconds triggers
    /// it, unless force is set.
    /// </summary>
    private async Task RefreshAsync(bool force = false)
    {
        var revision = sessionRevision;
        await refreshLock.WaitAsync(); try {
        if (revision != sessionRevision) throw new OperationCanceledException("The account session changed.");
        if (!force && accessToken.Length > 0 && expiresAt > DateTimeOffset.UtcNow.AddMinutes(1)) return;
        // A missing refresh token is reported with status Unauthorized, the same status
        // RestoreAsync treats as a rejected session.
        if (refreshToken.Length == 0) throw new ApiException("Please sign in again.", HttpStatusCode.Unauthorized);
        var data = await SendAsync("v1/auth/refresh", HttpMethod.Post, JsonSerializer.SerializeToUtf8Bytes(new { refresh_token = refreshToken }), "application/json", false); Accept(JsonNode.Parse(data)!, revision);
        } finally { refreshLock.Release(); } }
    /// <summary>
    /// The method defaults to GET without a body and POST with one; a response of JSON null yields
    /// an empty JsonObject.
    /// </summary>
    public async Task<JsonNode> CallAsync(string path, object? body = null, HttpMethod? method = null, CancellationToken cancellationToken = default)
    {
        var data = await SendAsync(path, method ?? (body is null ? HttpMethod.Get : HttpMethod.Post), body is null ? null : JsonSerializer.SerializeToUtf8Bytes(body), "application/json", true, cancellationToken);
        return JsonNode.Parse(data) ?? new JsonObject();
    }

    internal Task<byte[]> DownloadAsync(string path) => SendAsync(path, HttpMethod.Get, null, "application/json", true);

    public async Task UploadResumeAsync(string path)
    {
        var data = await File.ReadAllBytesAsync(path); var ext = Path.GetExtension(path).ToLowerInvariant();
        // The extension is compared after lowercasing, so ".PDF" passes; the size must lie between
        // 5 and 4,000,000 bytes, and the content itself is not inspected here.
        if (data.Length < 5 || data.Length > 4_000_000 || ext is not (".pdf" or ".docx")) throw new InvalidDataException("Choose a PDF or DOCX résumé smaller than 4 MB.");
        var type = ext == ".docx" ? "application/vnd.openxmlformats-officedocument.wordprocessingml.document" : "application/pdf";
        var uploaded = JsonNode.Parse(await SendAsync("v1/documents?filename=" + Uri.EscapeDataString(Path.GetFileName(path)), HttpMethod.Post, data, type, true));
        var id = uploaded?["id"]?.GetValue<string>() ?? throw new InvalidDataException("Upload did not return a document.");
        // The returned document id is activated by a second request; if that request fails, the
        // upload itself has already happened.
        await CallAsync("v1/context/resume/" + Uri.EscapeDataString(id), new { active = true });
    }
    private async Task<byte[]> SendAsync(string path, HttpMethod method, byte[]? body, string type, bool auth, CancellationToken cancellationToken = default)
    {
        var revision = sessionRevision; cancellationToken.ThrowIfCancellationRequested();
        if (auth)
            await RefreshAsync();
        // On the first attempt a 401 forces a refresh and resends with the new token; a 401 on the
        // second attempt goes through the normal error path below.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            if (auth && revision != sessionRevision) throw new OperationCanceledException("The account session changed.");
            // A new HttpRequestMessage is built per attempt because one message instance cannot be
            // sent twice.
            using var req = new HttpRequestMessage(method, path);
            if (body != null)
            {
                req.Content = new ByteArrayContent(body);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue(type);
            }
            if (auth)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var res = await http.SendAsync(req, cancellationToken);
            // The body is read before the status check so an error response's detail text is
            // available for the message.
            var data = await res.Content.ReadAsByteArrayAsync(cancellationToken);
            // Only authenticated requests check the revision here; unauthenticated sign-in
            // requests compare it themselves in AuthenticateAsync.
            if (auth && revision != sessionRevision) throw new OperationCanceledException("The account session changed.");
            if (auth && attempt == 0 && res.StatusCode == HttpStatusCode.Unauthorized)
            {
                await RefreshAsync(true);
                continue;
            }
            if (!res.IsSuccessStatusCode)
            {
                var message = $"The service could not complete this request ({(int)res.StatusCode}).";
                // A string "detail" field replaces the generic message; a non-JSON body or a
                // missing field keeps the generic text with the code, such as "(503)".
                try { message = JsonNode.Parse(data)?["detail"]?.GetValue<string>() ?? message; } catch (Exception) { }
                throw new ApiException(message, res.StatusCode);
            }
            return data;
        }
        throw new ApiException("Please sign in again.", HttpStatusCode.Unauthorized);
    }
    public async Task SignOutAsync()
    {
        // Local state is cleared before contacting the server, so the app is signed out even if
        // the sign-out request fails or hits its 8-second timeout; such failures still propagate
        // to the caller.
        var savedRefresh = refreshToken; Clear();
        try {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        if (savedRefresh.Length > 0) await SendAsync("v1/auth/sign-out", HttpMethod.Post, JsonSerializer.SerializeToUtf8Bytes(new { refresh_token = savedRefresh }), "application/json", false, timeout.Token);
        } finally { Clear(); }
    }
    private void Clear()
    {
        // Raising the revision makes any call that captured the old value throw instead of storing
        // tokens for the signed-out account.
        sessionRevision++; accessToken = refreshToken = UserId = Email = ""; if (File.Exists(sessionFile)) File.Delete(sessionFile);
    }
    public void Dispose()
    {
        http.Dispose(); refreshLock.Dispose();
    }
}

internal static class Documents
{
    /// <summary>
    /// PDF content must begin with "%PDF-" and DOCX content with the ZIP bytes "PK"; any other
    /// content_type fails the signature check, and the length and a case-insensitive SHA-256 hex
    /// comparison must also match.
    /// </summary>
    internal static byte[] VerifiedBytes(JsonNode result)
    {
        var resume = result["transfer"]?["resume"] ?? throw new InvalidDataException("No prepared résumé is available.");
        var bytes = Convert.FromBase64String(resume["content_base64"]!.GetValue<string>());
        var type = resume["content_type"]?.GetValue<string>() ?? "application/pdf";
        var signatureOk = bytes.Length >= 5 && (type == "application/pdf" && Encoding.ASCII.GetString(bytes, 0, 5) == "%PDF-" || type == "application/vnd.openxmlformats-officedocument.wordprocessingml.document" && bytes[0] == 0x50 && bytes[1] == 0x4B);
        if (bytes.Length != resume["size"]!.GetValue<int>() || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(resume["sha256"]!.GetValue<string>(), StringComparison.OrdinalIgnoreCase) || !signatureOk) throw new InvalidDataException("The downloaded résumé failed verification. Please try again.");
        return bytes;
    }
}
