/*
 * Talks to a remote JSON API for one signed-in account, keeping the access token in memory and the
 * refresh token, user id and email encrypted for the current Windows user on disk. Authenticated
 * calls go through SendAsync, which refreshes the token when it is near expiry, retries once after
 * a 401 with a forced refresh, and turns failures into ApiException. A session revision counter,
 * bumped by sign-in and by Clear, lets requests already in flight notice that the account changed
 * and abort with OperationCanceledException instead of applying stale results. Catalog search and
 * policy replies are cached with their ETag and revalidated by conditional GET.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evrovia.Windows;

internal sealed class CloudClient : IDisposable {
  internal static readonly Uri Production = new("https://api.cloud.example/");
  private const string CatalogPolicyPath = "v1/jobs/search-policy";
  private readonly HttpClient http;
  /// <summary>
  /// Non-reentrant lock that serializes token refreshes, so callers arriving together near expiry
  /// wait and then find the token already renewed.
  /// </summary>
  private readonly SemaphoreSlim refreshLock = new(1);
  private readonly string sessionFile;
  private string accessToken = "", refreshToken = "";
  private DateTimeOffset expiresAt;
  /// <summary>
  /// Captured at the start of each operation and compared afterwards to detect a sign-in or
  /// sign-out that happened meanwhile.
  /// </summary>
  private long sessionRevision;
  /// <summary>
  /// Cached reply tagged with the session revision and request path, so data from another session
  /// or query is never reused.
  /// </summary>
  private sealed record CatalogResponse(long Revision, string Path, string? Etag, byte[] Data);
  private CatalogResponse? lastCatalogPage, lastCatalogPolicy;
  public string UserId { get; private set; } = "";
  public string Email { get; private set; } = "";
  public bool SignedIn => accessToken.Length > 0;
  public CloudClient(Uri? endpoint = null, string? storage = null) {
    var uri = endpoint ?? Production;
    // Plain HTTP is accepted only for loopback addresses.
    if (uri.Scheme != "https" && !uri.IsLoopback) throw new ArgumentException("HTTPS is required.");
    // Redirects are not followed, so a 3xx reply other than a conditional 304 reaches SendAsync as
    // a failure.
    http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(660) };
    http.DefaultRequestHeaders.UserAgent.ParseAdd("Evrovia-Windows/1.0");
    sessionFile = Path.Combine(storage ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evrovia"), "session.dat");
  }

  /// <summary>
  /// Stores a token reply, throwing if the session changed since the request began; access_token is
  /// required, while a missing refresh token or user field keeps its previous value.
  /// </summary>
  private void Accept(JsonNode node, long revision) {
    if (revision != sessionRevision) throw new OperationCanceledException("The account session changed.");
    accessToken = node["access_token"]?.GetValue<string>() ?? throw new InvalidDataException("The server returned an invalid session.");
    refreshToken = node["refresh_token"]?.GetValue<string>() ?? refreshToken;
    // For example, expires_in of 3600 sets expiry one hour ahead, and RefreshAsync renews once
    // less than a minute remains; without the field, 900 seconds is assumed.
    expiresAt = DateTimeOffset.UtcNow.AddSeconds(node["expires_in"]?.GetValue<int>() ?? 900);
    UserId = node["user"]?["id"]?.GetValue<string>() ?? UserId;
    Email = node["user"]?["email"]?.GetValue<string>() ?? Email;
    var protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(new { refresh_token = refreshToken, user_id = UserId, email = Email }), null, DataProtectionScope.CurrentUser);
    Directory.CreateDirectory(Path.GetDirectoryName(sessionFile)!);
    // Writing to a temporary file and then moving it over the old one keeps a crash mid-write from
    // leaving a partial session file.
    File.WriteAllBytes(sessionFile + ".tmp", protectedBytes);
    File.Move(sessionFile + ".tmp", sessionFile, true);
  }

  /// <summary>
  /// Decrypts the saved session and forces a refresh to get a new access token; an auth rejection,
  /// decryption failure or malformed JSON deletes the saved session, while other errors such as
  /// network failures propagate and leave the file in place.
  /// </summary>
  public async Task<bool> RestoreAsync() {
    if (!File.Exists(sessionFile)) return false;
    try {
      var stored = JsonNode.Parse(ProtectedData.Unprotect(File.ReadAllBytes(sessionFile), null, DataProtectionScope.CurrentUser))!;
      refreshToken = stored["refresh_token"]!.GetValue<string>();
      UserId = stored["user_id"]?.GetValue<string>() ?? "";
      Email = stored["email"]?.GetValue<string>() ?? "";
      await RefreshAsync(true);
      return true;
    }
    catch (ApiException error) when (error.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) { Clear(); return false; }
    catch (CryptographicException) { Clear(); return false; }
    catch (JsonException) { Clear(); return false; }
  }

  public async Task<JsonNode> AuthenticateAsync(string action, string email, string secret) {
    // Bumping the revision first makes any earlier sign-in or request abandon its result.
    var revision = ++sessionRevision;
    var body = action == "verify-email" ? (object)new { email = email.Trim().ToLowerInvariant(), code = secret } : new { email = email.Trim().ToLowerInvariant(), password = secret };
    var json = JsonNode.Parse(await SendAsync("v1/auth/" + action, HttpMethod.Post, JsonSerializer.SerializeToUtf8Bytes(body), auth: false))!;
    if (revision != sessionRevision) throw new OperationCanceledException("The account session changed.");
    // Tokens may come at the top level or nested under "session"; with neither, nothing is stored
    // and the reply is returned as is.
    if (json["access_token"] != null) Accept(json, revision);
    else if (json["session"] is { } session) Accept(session, revision);
    return json;
  }

  internal Task ResendVerificationAsync(string email) =>
    SendAsync("v1/auth/resend-verification", HttpMethod.Post, JsonSerializer.SerializeToUtf8Bytes(new { email = email.Trim().ToLowerInvariant() }), auth: false);

  private async Task RefreshAsync(bool force = false) {
    // Captured before waiting on the lock, so a caller queued across a sign-out or new sign-in
    // fails instead of acting on the new session.
    var revision = sessionRevision;
    await refreshLock.WaitAsync();
    try {
      if (revision != sessionRevision) throw new OperationCanceledException("The account session changed.");
      if (!force && accessToken.Length > 0 && expiresAt > DateTimeOffset.UtcNow.AddMinutes(1)) return;
      if (refreshToken.Length == 0) throw new ApiException("Please sign in again.", HttpStatusCode.Unauthorized);
      // Sent with auth: false so SendAsync does not call back into RefreshAsync, which would block
      // on the lock already held here.
      Accept(JsonNode.Parse(await SendAsync("v1/auth/refresh", HttpMethod.Post, JsonSerializer.SerializeToUtf8Bytes(new { refresh_token = refreshToken }), auth: false))!, revision);
    }
    finally { refreshLock.Release(); }
  }

  /// <summary>
  /// Defaults to GET without a body and POST with one; a JSON null reply becomes an empty object.
  /// </summary>
  public async Task<JsonNode> CallAsync(string path, object? body = null, HttpMethod? method = null, CancellationToken cancellationToken = default) =>
    JsonNode.Parse(await SendAsync(path, method ?? (body == null ? HttpMethod.Get : HttpMethod.Post), body == null ? null : JsonSerializer.SerializeToUtf8Bytes(body), cancellationToken: cancellationToken)) ?? new JsonObject();

  internal async Task<JsonNode> SearchCatalogAsync(object criteria, CancellationToken token) {
    var encoded = JsonSerializer.Serialize(criteria);
    // Criteria go in the query string so the result can be revalidated by ETag; past 7500
    // characters the search is posted instead, bypassing the cache.
    var path = "v1/jobs/catalog-search?criteria=" + Uri.EscapeDataString(encoded);
    if (path.Length > 7500) return await CallAsync("v1/jobs/catalog-search", criteria, cancellationToken: token);
    return await RevalidateCatalogAsync(path, token);
  }

  internal Task<JsonNode> CatalogPolicyAsync(CancellationToken token) =>
    RevalidateCatalogAsync(CatalogPolicyPath, token);

  private async Task<JsonNode> RevalidateCatalogAsync(string path, CancellationToken token) {
    var isPolicy = path == CatalogPolicyPath;
    var revision = sessionRevision;
    var cached = isPolicy ? lastCatalogPolicy : lastCatalogPage;
    if (cached is { } value && (value.Revision != revision || value.Path != path)) cached = null;
    // The callback replaces the cache slot only on a successful reply that carries an ETag.
    var response = await SendAsync(path, HttpMethod.Get, cancellationToken: token, ifNoneMatch: cached?.Etag,
      onEtag: (tag, data) => {
        var updated = new CatalogResponse(revision, path, tag, data);
        if (isPolicy) lastCatalogPolicy = updated; else lastCatalogPage = updated;
      });
    // An empty array is SendAsync's marker for 304 Not Modified, meaning the cached bytes are
    // still current.
    var json = response.Length == 0 ? cached?.Data : response;
    if (json == null) throw new InvalidDataException("The cached job search response is unavailable.");
    return JsonNode.Parse(json) ?? new JsonObject();
  }

  internal async Task<byte[]> DownloadAsync(string path) =>
    await SendAsync(path, HttpMethod.Get);

  public async Task UploadResumeAsync(string path) {
    var bytes = await File.ReadAllBytesAsync(path);
    var extension = Path.GetExtension(path).ToLowerInvariant();
    // Accepts 5 to 4,000,000 bytes with a .pdf or .docx extension.
    if (bytes.Length is < 5 or > 4_000_000 || extension is not (".pdf" or ".docx")) throw new InvalidDataException("Choose a PDF or DOCX résumé smaller than 4 MB.");
    var type = extension == ".docx" ? "application/vnd.openxmlformats-officedocument.wordprocessingml.document" : "application/pdf";
    var documentBytes = await SendAsync("v1/documents?filename=" + Uri.EscapeDataString(Path.GetFileName(path)), HttpMethod.Post, bytes, type);
    var id = JsonNode.Parse(documentBytes)?["id"]?.GetValue<string>() ?? throw new InvalidDataException("Upload did not return a document.");
    // The document id returned by the upload is then attached to the account context with
    // preparation requested.
    await CallAsync("v1/context/resume/" + Uri.EscapeDataString(id), new { prepare = true });
  }

  /// <summary>
  /// Makes at most two attempts; the session revision is checked only for authenticated requests,
  /// both before sending and after reading the reply.
  /// </summary>
  private async Task<byte[]> SendAsync(string path, HttpMethod method, byte[]? body = null, string type = "application/json", bool auth = true, CancellationToken cancellationToken = default, string? ifNoneMatch = null, Action<string, byte[]>? onEtag = null) {
    var revision = sessionRevision;
    cancellationToken.ThrowIfCancellationRequested();
    if (auth) await RefreshAsync();
    for (var attempt = 0; attempt < 2; attempt++) {
      if (auth && revision != sessionRevision) throw new OperationCanceledException("The account session changed.");
      using var request = new HttpRequestMessage(method, path);
      if (body != null) { request.Content = new ByteArrayContent(body); request.Content.Headers.ContentType = new MediaTypeHeaderValue(type); }
      if (auth) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
      if (ifNoneMatch != null) request.Headers.IfNoneMatch.ParseAdd(ifNoneMatch);
      using var response = await http.SendAsync(request, cancellationToken);
      var data = await response.Content.ReadAsByteArrayAsync(cancellationToken);
      if (auth && revision != sessionRevision) throw new OperationCanceledException("The account session changed.");
      // A 401 on the first attempt forces a refresh and retries with the new token; a second 401
      // is raised like any other failure.
      if (auth && attempt == 0 && response.StatusCode == HttpStatusCode.Unauthorized) { await RefreshAsync(true); continue; }
      // 304 counts as success only for a conditional request.
      if (response.StatusCode == HttpStatusCode.NotModified && ifNoneMatch != null) return Array.Empty<byte>();
      if (!response.IsSuccessStatusCode) {
        var message = $"The service could not complete this request ({(int)response.StatusCode}).";
        // Uses the server's "detail" text when the error body is JSON with that field; any parse
        // failure keeps the generic message.
        try { message = JsonNode.Parse(data)?["detail"]?.GetValue<string>() ?? message; } catch (Exception) { }
        throw new ApiException(message, response.StatusCode);
      }
      if (response.Headers.ETag is { } tag) onEtag?.Invoke(tag.ToString(), data);
      return data;
    }
    throw new ApiException("Please sign in again.", HttpStatusCode.Unauthorized);
  }

  public async Task SignOutAsync() {
    // Local state is cleared before contacting the server, so sign-out takes effect even if
    // revocation fails; errors from that call, including the 8-second timeout, still reach the
    // caller after a second Clear.
    var token = refreshToken;
    Clear();
    try {
      using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
      if (token.Length > 0) await SendAsync("v1/auth/sign-out", HttpMethod.Post, JsonSerializer.SerializeToUtf8Bytes(new { refresh_token = token }), auth: false, cancellationToken: timeout.Token);
    }
    finally { Clear(); }
  }

  private void Clear() {
    // Incrementing the revision makes every operation still in flight fail instead of restoring
    // the old session.
    sessionRevision++;
    lastCatalogPage = lastCatalogPolicy = null;
    UserId = Email = refreshToken = accessToken = "";
    if (File.Exists(sessionFile)) File.Delete(sessionFile);
  }
  public void Dispose() {
    http.Dispose();
    refreshLock.Dispose();
  }
}
