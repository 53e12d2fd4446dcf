/*
 * Permits only absolute http, https or about URIs; unparsable or relative values are refused.
 */
namespace Evrovia.Windows;

internal static class EmbeddedBrowserPolicy
{
    internal static bool CanNavigate(string value) => Uri.TryCreate(value, UriKind.Absolute, out var u) && u.Scheme is "https" or "http" or "about";
}
