/*
 * Accepts a billing link only if it is absolute HTTPS on port 443 with no user info, on Stripe's
 * checkout host or, for the portal, its billing host.
 */
namespace Evrovia.Windows;

internal static class BillingLink {
    public static Uri Parse(string? value, bool portal = false) {
        // With portal true, a checkout.stripe.com link fails, as does any explicit non-443 port.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            || uri.Host != (portal ? "billing.stripe.com" : "checkout.stripe.com") || uri.UserInfo.Length != 0 || uri.Port != 443)
            throw new InvalidOperationException("The billing service returned an invalid Stripe link.");
        return uri;
    }
}
