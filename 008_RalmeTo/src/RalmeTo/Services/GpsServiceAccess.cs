using System.Globalization;
using System.Text;

namespace RalmeTo.Services;

/// <summary>
/// Route geometry editing enables the live stop bridge, so keep it behind the
/// dispatcher role. The client repeats this check for fast feedback, but the
/// authenticated API remains the security boundary.
/// </summary>
internal static class GpsServiceAccess
{
    private static readonly TimeSpan MaximumPrivilegeAge = TimeSpan.FromMinutes(15);
    private const string RequiredNormalizedRole = "dispecer";

    public static bool CanCurrentUserEditGpsStops()
    {
        // All three checks must pass. Role claims older than 15 minutes deny editing even to a
        // logged-in dispatcher.
        return UserSession.IsUserLoggedIn &&
               UserSession.AreRoleClaimsFresh(MaximumPrivilegeAge) &&
               CanEditGpsStops(UserSession.UserRole);
    }

    public static bool CanEditGpsStops(IEnumerable<string>? roles)
    {
        if (roles == null)
            return false;

        // Keep equivalent to the server-side comparer. New profile values need
        // an explicit product decision before being added here.
        foreach (var role in roles)
        {
            // Null entries are skipped. Accents are stripped before an ordinal case-insensitive
            // compare, so "Dispečer" and "DISPECER" both match, but surrounding whitespace or
            // extra text does not.
            if (role != null &&
                string.Equals(
                    RemoveDiacritics(role),
                    RequiredNormalizedRole,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only combining marks are removed; letters with no canonical decomposition, such as ø, stay
    /// unchanged.
    /// </summary>
    private static string RemoveDiacritics(string value)
    {
        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) !=
                UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
