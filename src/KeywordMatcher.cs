/*
 * Scores job postings against skills taken from a resume or typed keywords, tests job titles
 * against role queries, and picks out job links that lead to an employer or applicant-tracking
 * page rather than a job board. The skill and title checks are built once as closures, so their
 * regexes compile one time and are reused for each job; Match, MatchCandidates and TitleMatches
 * are one-shot wrappers that rebuild them on every call. Both skill scorers map the count of
 * matched skills onto the same 4–10 scale.
 */
using System.Text.RegularExpressions;

namespace Evrovia.Windows;

static class KeywordMatcher
{
    /// <summary>
    /// DirectCareerUrl rejects these hosts and any subdomain of them before it looks at the ATS
    /// list or the path.
    /// </summary>
    private static readonly string[] Aggregators = ["indeed.com","ziprecruiter.com","glassdoor.com","talent.com","jooble.org","simplyhired.com","lensa.com","monster.com","careerbuilder.com","jobrapido.com","dice.com","wellfound.com","builtin.com","freehire.me","jobgether.com","jobleads.com","grabjobs.co"];
    private static readonly string[] Ats = ["greenhouse.io","lever.co","ashbyhq.com","myworkdayjobs.com","myworkdaysite.com","smartrecruiters.com","icims.com","taleo.net","successfactors.com","workable.com","bamboohr.com","recruitee.com","teamtailor.com","applytojob.com","jobvite.com","oraclecloud.com","eightfold.ai","avature.net","brassring.com","paylocity.com","paycomonline.net","pinpointhq.com"];
    private static readonly string[] CareerPrefixes = ["jobs","careers","career","recruiting"];
    /// <summary>
    /// Needs a whole path segment: "/careers/42" and "/jobs" match, but "/jobsearch" does not.
    /// </summary>
    private static readonly Regex CareerPath = new(@"/(?:careers?|jobs?|positions?|opportunities)(?:/|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The order of this array sets the order of every Matched array and of Extract's result.
    /// </summary>
    private static readonly (string Name, Regex Pattern)[] Skills =
    [
        Skill("Go", @"\b(?:golang|go)\b"), Skill("Java", @"\bjava\b(?!script)"), Skill("Python", @"\bpython\b"),
        Skill("Node.js", @"\b(?:node(?:\.js)?|nodejs)\b"), Skill("TypeScript", @"\btypescript\b"), Skill("JavaScript", @"\b(?:javascript|js)\b"),
        Skill("SQL", @"\bsql\b"), Skill("FastAPI", @"\bfastapi\b"), Skill("Spring Boot", @"\bspring\s*(?:boot|mvc)\b"),
        Skill("React", @"\breact(?:\.js|\s+native)?\b"), Skill("Next.js", @"\bnext(?:\.js|js)\b"), Skill("AWS", @"\b(?:aws|amazon\s+web\s+services)\b"),
        Skill("Azure", @"\bazure\b"), Skill("GCP", @"\b(?:gcp|google\s+cloud)\b"), Skill("Docker", @"\bdocker\b"),
        Skill("Kubernetes", @"\b(?:kubernetes|k8s)\b"), Skill("Redis", @"\bredis\b"), Skill("Kafka", @"\bkafka\b"),
        Skill("PostgreSQL", @"\b(?:postgresql|postgres)\b"), Skill("MySQL", @"\bmysql\b"), Skill("DynamoDB", @"\bdynamodb\b"),
        Skill("Microservices", @"\bmicroservices?\b"), Skill("REST", @"\b(?:restful|rest\s*(?:api|service|endpoint)s?)\b"),
        Skill("GraphQL", @"\bgraphql\b"), Skill("gRPC", @"\bgrpc\b"), Skill("RAG", @"\b(?:rag|retrieval[- ]augmented)\b"),
        Skill("CI/CD", @"\bci[/-]cd\b"), Skill("Linux", @"\blinux\b"), Skill("Git", @"\b(?:git|github|gitlab)\b")
    ];

    private static (string, Regex) Skill(string name, string pattern)
        => (name, new(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant));

    internal static string[] Extract(string text) => string.IsNullOrWhiteSpace(text) ? [] : [.. Skills.Where(item => item.Pattern.IsMatch(text)).Select(item => item.Name)];

    internal static (int? Score, string[] Matched) Match(string resumeSource, string title, string description)
        => CreateResumeMatcher(resumeSource)(title, description);

    internal static Func<string, string, (int? Score, string[] Matched)> CreateResumeMatcher(string resumeSource)
    {
        // Without a resume every job scores null, meaning unscored, rather than the floor of 4.
        if (string.IsNullOrWhiteSpace(resumeSource)) return static (_, _) => (null, []);
        // The resume's skills are found once here, and only those are looked for in each job's
        // title and description.
        var skills = Skills.Where(item => item.Pattern.IsMatch(resumeSource)).ToArray();
        return (title, description) =>
        {
            var text = $"{title}\n{description}";
            var matched = skills.Where(item => item.Pattern.IsMatch(text)).Select(item => item.Name).ToArray();
            // Examples: 0 skills give 4, 2 give 7, 5 give 9 and 7 give 10;
            // JobQueuePolicy.MatchScore multiplies this by ten, so the range becomes 40–100.
            var score = matched.Length switch { >= 6 => 10, >= 4 => 9, 3 => 8, 2 => 7, 1 => 6, _ => 4 };
            return (score, matched);
        };
    }

    /// <summary>
    /// Resume skills come first, then the manual keywords, split on commas, semicolons and newlines
    /// and kept at 2–60 characters. Duplicates are dropped case-insensitively, keeping the first
    /// spelling, and the list is capped at 50.
    /// </summary>
    internal static string[] CandidateSkills(string resumeSource, string manualKeywords)
        => [.. Extract(resumeSource).Concat(Regex.Split(manualKeywords, @"[,;\r\n]+").Select(keyword => keyword.Trim()).Where(keyword => keyword.Length is >= 2 and <= 60)).Distinct(StringComparer.OrdinalIgnoreCase).Take(50)];

    internal static (int? Score, string[] Matched) MatchCandidates(string[] candidates, string title, string description)
        => CreateCandidateMatcher(candidates)(title, description);

    internal static Func<string, string, (int? Score, string[] Matched)> CreateCandidateMatcher(string[] candidates)
    {
        // Keywords are escaped and bounded by non-alphanumerics rather than \b, so "C#" matches in
        // "C# developer" and "Go" does not match inside "Google".
        var patterns = candidates.Select(skill => (Name: skill, Pattern: new Regex($@"(?<![A-Za-z0-9]){Regex.Escape(skill)}(?![A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant))).ToArray();
        return (title, description) =>
        {
            // An empty candidate list gives a null score, the same as a missing resume.
            if (patterns.Length == 0) return (null, []);
            var text = $"{title}\n{description}";
            var matched = patterns.Where(item => item.Pattern.IsMatch(text)).Select(item => item.Name).ToArray();
            return ((matched.Length switch { >= 6 => 10, >= 4 => 9, 3 => 8, 2 => 7, 1 => 6, _ => 4 }), matched);
        };
    }

    internal static bool TitleMatches(string title, string query) => CreateTitleMatcher(query)(title);

    /// <summary>
    /// Folds synonyms into one token so that queries and titles compare alike. For example,
    /// "Machine Learning Back-end Engineer" becomes "ai backend engineer". The title patterns are
    /// case-sensitive, so lowercasing both sides here is what lets them meet.
    /// </summary>
    private static string NormalizeRole(string text)
    {
        text = Regex.Replace(text, @"\b(?:artificial intelligence|machine[ -]learning|generative ai|genai|llm|ml)\b", "ai", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"\bcustomer[ -]service\b", "customer support", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"\bdata[ -]?(?:center|centre)\b", "datacenter", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"\b(back|front)[ -]end\b", "${1}end", RegexOptions.IgnoreCase);
        return Regex.Replace(text, @"\bfull[ -]stack\b", "fullstack", RegexOptions.IgnoreCase).ToLowerInvariant();
    }

    internal static string IndexQuery(string role)
        => Regex.Replace(role, @"\bbussiness\b", "business", RegexOptions.IgnoreCase);

    internal static Func<string, bool> CreateTitleMatcher(string query)
    {
        var normalized = NormalizeRole(IndexQuery(query));
        // "c++", "c#" and ".net" are kept whole because a plain letter-and-digit run would cut off
        // their symbols.
        var tokens = Regex.Matches(normalized, @"c\+\+|c#|\.net|[\p{L}\p{N}]+").Select(match => match.Value).Distinct().ToArray();
        // Filler and seniority words are not required. If nothing is left, as with the query
        // "senior", all of the tokens are used instead.
        var required = tokens.Where(token => token is not ("a" or "the" or "and" or "for" or "job" or "or" or "of" or "sr" or "jr" or "jobs" or "lead" or "senior" or "junior" or "staff" or "principal")).ToArray();
        var hasFamily = required.Any(token => token is "backend" or "frontend" or "fullstack" or "platform" or "ai");
        // Trace: "Senior Backend Software Engineer" requires backend, software and engineer.
        // Because backend is a family token, "software" is dropped. The title "Server-side
        // Engineer" then passes both patterns. The default pattern keeps "c" from matching inside
        // "c++" or "c#".
        var patterns = (required.Length == 0 ? tokens : required).Where(token => token != "software" || !hasFamily)
            .Select(token => new Regex(token switch
        {
            "backend" => @"\b(?:backend|server[ -]?side|api)\b",
            "frontend" => @"\b(?:frontend|ui|web)\b",
            "platform" => @"\b(?:platform|infrastructure|devops|site reliability|sre|cloud)\b",
            "engineer" or "developer" => @"\b(?:engineer|developer)\b",
            _ => @"(?<!\w)" + Regex.Escape(token) + @"(?![\w+#])"
        }, RegexOptions.CultureInvariant)).ToArray();
        return title =>
        {
            var normalizedTitle = NormalizeRole(title);
            // Every pattern must match. A query with no tokens, such as an empty one, matches no
            // title.
            return patterns.Length > 0 && patterns.All(pattern => pattern.IsMatch(normalizedTitle));
        };
    }

    internal static string[] ParseRoles(string input, string fallback)
    {
        // Roles are split on newlines, commas and semicolons, kept at 2–100 characters,
        // deduplicated case-insensitively and capped at 20. If none remain, the fallback is used,
        // or "software engineer" when the fallback is blank.
        var roles = Regex.Split(input, @"[\r\n,;]+").Select(role => role.Trim()).Where(role => role.Length is >= 2 and <= 100).Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToArray();
        return roles.Length > 0 ? roles : [string.IsNullOrWhiteSpace(fallback) ? "software engineer" : fallback.Trim()];
    }

    internal static bool DirectCareerUrl(string url)
    {
        // Only absolute https links without user info can qualify.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length > 0) return false;
        var host = uri.Host.ToLowerInvariant();
        if (Aggregators.Any(domain => host == domain || host.EndsWith("." + domain))) return false;
        // A LinkedIn link counts only under /jobs/. This is decided here, so LinkedIn hosts never
        // reach the checks below.
        if (host == "linkedin.com" || host.EndsWith(".linkedin.com")) return uri.AbsolutePath.StartsWith("/jobs/", StringComparison.OrdinalIgnoreCase);
        return Ats.Any(domain => host == domain || host.EndsWith("." + domain))
               || CareerPrefixes.Contains(host.Split('.')[0])
               || CareerPath.IsMatch(uri.AbsolutePath);
    }
}
