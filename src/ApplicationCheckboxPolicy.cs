using System.Text.RegularExpressions;

namespace Evrovia.Windows;

internal static class ApplicationCheckboxPolicy {
    /// <summary>
    /// Only checkbox rows qualify. A label matching any blocked word is refused even when it also
    /// contains a consent word, and a label with no consent word is refused too.
    /// </summary>
    internal static bool Eligible(AnswerRow row) {
        return row.Type == "checkbox"
            && !Regex.IsMatch(row.Label, @"\b(captcha|robots?|human|security|verification|certif\w*|attest\w*|verify|currently|veteran|disabil\w*|citizen\w*|criminal|convict\w*|background|credit check|government|relative|conflict|non.?compet\w*|authori[sz]ed to work|work permit|sponsor\w*|years old|at least 18|over 18|race|ethnic\w*|gender|military)\b", RegexOptions.IgnoreCase)
            && Regex.IsMatch(row.Label, @"\b(accept|agree|consent|privacy|terms|acknowledge|opt.?in|subscribe|receive.{0,30}(?:messages|emails?|updates|notifications)|(?:may|can)\s+contact\s+me\s+about\s+(?:roles?|jobs?|positions?|applications?))\b", RegexOptions.IgnoreCase);
    }
}
