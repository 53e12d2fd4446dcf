/*
 * Provides the credential types, Workday site recognition, password rules and an encrypted store
 * of accepted account terms. Site URLs are reduced to a lowercase origin, or for myworkdaysite.com
 * hosts to a recruiting path, which then serves as the site key. Accepted terms are kept as
 * SHA-256 hashes of site, email and context, stored as a JSON set and encrypted with DPAPI for the
 * current Windows user.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

#nullable enable

namespace Evrovia.Windows;

sealed record WorkdayCredential(string Username, string Password)
{
    /// <summary>
    /// Username is capped at 320 characters and password at 1 to 2048; whitespace-only usernames
    /// fail.
    /// </summary>
    internal bool Valid => !string.IsNullOrWhiteSpace(Username) && Username.Length <= 320 &&
        Password.Length is > 0 and <= 2048;
}

sealed record WorkdaySignInAnswer(
    WorkdayCredential Credential,
    bool Remember,
    bool ReuseForAllEmployers = false);

static class WorkdaySite
{
    internal static string? Origin(Uri? url) =>
        url is { Scheme: "https" } primary && primary.IsDefaultPort && primary.UserInfo is { Length: 0 } &&
        (primary.Host.EndsWith(".myworkdayjobs.com", StringComparison.OrdinalIgnoreCase) ||
         primary.Host.EndsWith(".myworkdaysite.com", StringComparison.OrdinalIgnoreCase))
            ? primary.GetLeftPart(UriPartial.Authority).ToLowerInvariant() : null;

    internal static string? CredentialSite(Uri? url)
    {
        string? origin = Origin(url);
        if (origin is null || url is null)
            return null;
        // Only myworkdaysite.com hosts need a tenant from the path; myworkdayjobs.com hosts use
        // the origin alone.
        if (!url.Host.EndsWith(".myworkdaysite.com", StringComparison.OrdinalIgnoreCase))
            return origin;
        string[] parts = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        int index = Array.IndexOf(parts, "recruiting");
        // "recruiting" must be the first or second segment and be followed by a plain name, so
        // "/en-US/recruiting/Example/jobs" gives origin + "/recruiting/example", and anything else
        // gives null.
        return index is >= 0 and <= 1 && parts.Length > index + 1 &&
            Regex.IsMatch(parts[index + 1], "^[A-Za-z0-9_-]+$")
            ? origin + "/recruiting/" + parts[index + 1].ToLowerInvariant()
            : null;
    }
}

static class WorkdayPasswordRequirements
{
    internal static (string Label, bool Met)[] Checks(string password) =>
    [
        ("At least 12 characters", password.Length >= 12),
        ("A lowercase character", Regex.IsMatch(password, "[a-z]")),
        ("An uppercase character", Regex.IsMatch(password, "[A-Z]")),
        ("An alphabetic character", Regex.IsMatch(password, "[A-Za-z]")),
        ("A numeric character", Regex.IsMatch(password, "[0-9]")),
        ("A special character", Regex.IsMatch(password, "[^A-Za-z0-9\\s]"))
    ];
    /// <summary>
    /// A password is valid only when all six checks pass; a special character is anything that is
    /// not a letter, digit or whitespace.
    /// </summary>
    internal static bool Valid(string password) => password.Length <= 2048 &&
        Checks(password).All(check => check.Met);
}

sealed class WorkdayTermsVault
{
    private readonly string file;
    /// <summary>
    /// One file per account, named by the SHA-256 hex of the account string, under the given
    /// directory or LocalAppData\Evrovia\Credentials.
    /// </summary>
    public WorkdayTermsVault(string account, string? directory) =>
        file = Path.Combine(directory ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Evrovia", "Credentials"), Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(account))) + ".terms.dat");
    private static string Key(string site, string email, string context) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{site}\0{email.ToLowerInvariant()}\0{context}")));

    private HashSet<string> Read()
    {
        if (!File.Exists(file))
            return [];
        // Decryption works only for the same Windows user, and a JSON null is treated as an empty
        // set.
        return JsonSerializer.Deserialize<HashSet<string>>(
            ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)) ?? [];
    }

    internal bool Approved(string site, string email, string context)
    {
        // Any read, decryption or parse failure counts as not approved.
        try { return Read().Contains(Key(site, email, context)); }
        catch (Exception) { return false; }
    }

    internal void Approve(string site, string email, string context)
    {
        // Unlike Approved, read failures propagate here rather than being treated as empty.
        HashSet<string> terms = Read();
        terms.Add(Key(site, email, context));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file + ".tmp", ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(terms), null, DataProtectionScope.CurrentUser));
        // Writing to a temporary file and then moving it over the old one replaces the store in a
        // single step.
        File.Move(file + ".tmp", file, true);
    }
}
