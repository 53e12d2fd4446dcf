/*
 * Checks KeywordMatcher's skill extraction, resume-based scoring, candidate-skill parsing, title
 * matching, role parsing and career-URL filtering. Scoring works by building a matcher from resume
 * text once and then calling it with a job title and description. Most assertions pin exact
 * outputs, so they document ordering, caps and score values.
 */
namespace Evrovia.Windows.Tests;

public class KeywordMatcherTests
{
    [Fact]
    public void ExtractsSkillsInTableOrder()
    {
        // Results follow the skill table's order, not the input's, and matching ignores case. It
        // matches whole words, so "JavaScript" does not count as Java, and blank text gives no
        // skills.
        Assert.Equal(["Java", "Python", "SQL"], KeywordMatcher.Extract("SQL, python and JAVA"));
        Assert.DoesNotContain("Java", KeywordMatcher.Extract("JavaScript only"));
        Assert.Empty(KeywordMatcher.Extract("  "));
    }

    [Fact]
    public void ResumeMatcherScoresOnlyTheResumesSkills()
    {
        // An empty resume gives a null score and no matches.
        Assert.Equal((null, []), KeywordMatcher.Match("", "Python Engineer", ""));
        var match = KeywordMatcher.CreateResumeMatcher("Python, SQL, Docker, Kafka, Redis, Linux, Go");
        // With this resume, 0 matches score 4, 1 scores 6, 2 score 7, 3 score 8, 4 score 9, and 6
        // score 10.
        Assert.Equal(4, match("Nurse", "care").Score);
        Assert.Equal(6, match("Python Engineer", "").Score);
        Assert.Equal(7, match("Python", "SQL").Score);
        Assert.Equal(8, match("Python", "SQL Docker").Score);
        Assert.Equal(9, match("Python", "SQL Docker Kafka").Score);
        Assert.Equal(10, match("Python SQL", "Docker Kafka Redis Linux").Score);
        // Skills in the job but not in the resume, here AWS and React, are never reported.
        var (_, matched) = match("Python", "AWS and React");
        Assert.Equal(["Python"], matched);
    }

    [Fact]
    public void CandidateSkillsPreferTheResumeSpellingAndMatchSymbols()
    {
        // Splits on ';', newline and ','. The duplicate "PYTHON" collapses into the first entry,
        // returned as "Python", and the one-letter "x" is dropped. Symbol skills such as "C#" and
        // ".NET" survive.
        Assert.Equal(["Python", "C#", ".NET"], KeywordMatcher.CandidateSkills("python", "PYTHON; C#\n.NET, x"));
        // Eighty numeric entries are cut to the first 50.
        Assert.Equal(50, KeywordMatcher.CandidateSkills("", string.Join(",", Enumerable.Range(10, 80))).Length);
        Assert.Null(KeywordMatcher.MatchCandidates([], "C# developer", "").Score);
        // Two of three candidates match, which gives 7; "JavaScript" does not match "Java".
        var (score, matched) = KeywordMatcher.MatchCandidates(["C#", ".NET", "Java"], "C# developer", ".NET and JavaScript");
        Assert.Equal(7, score);
        Assert.Equal(["C#", ".NET"], matched);
    }

    /// <summary>
    /// Synonyms are folded, for example machine learning with AI and backend with API or Back-end.
    /// A misspelt "bussiness" still matches. The lone letter "c" matches neither C++ nor C#, every
    /// query token must be present, and an empty query matches nothing.
    /// </summary>
    [Theory]
    [InlineData("Machine Learning Engineer", "Senior AI Developer", true)]
    [InlineData("backend engineer", "API Developer", true)]
    [InlineData("software backend engineer", "Back-end Engineer", true)]
    [InlineData("platform engineer", "Site Reliability Engineer", true)]
    [InlineData("frontend developer", "Web Engineer", true)]
    [InlineData("senior", "Senior Nurse", true)]
    [InlineData("bussiness analyst", "Business Analyst", true)]
    [InlineData("customer service", "Customer Support Lead", true)]
    [InlineData("c developer", "C++ Developer", false)]
    [InlineData("c developer", "C# Developer", false)]
    [InlineData("data engineer", "Data Analyst", false)]
    [InlineData("", "Anything", false)]
    public void TitleMatcherFoldsSynonymsAndNeedsEveryToken(string query, string title, bool matches)
        => Assert.Equal(matches, KeywordMatcher.TitleMatches(title, query));

    [Fact]
    public void ParseRolesSplitsDeduplicatesAndFallsBack()
    {
        // Roles are split on ';', newline and ','. Duplicates are removed ignoring case, keeping
        // the first spelling, and the one-letter "x" is dropped.
        Assert.Equal(["Backend Engineer", "Data Analyst"], KeywordMatcher.ParseRoles("Backend Engineer;\nbackend engineer, Data Analyst, x", ""));
        // Thirty roles are capped at 20.
        Assert.Equal(20, KeywordMatcher.ParseRoles(string.Join(",", Enumerable.Range(10, 30).Select(i => "role " + i)), "").Length);
        // With no roles, the trimmed second argument is used, and "software engineer" when that is
        // blank too.
        Assert.Equal(["software engineer"], KeywordMatcher.ParseRoles("", " "));
        Assert.Equal(["Nurse"], KeywordMatcher.ParseRoles("", " Nurse "));
    }

    /// <summary>
    /// Only https without user info passes. Indeed hosts are refused, but "xindeed.com" is
    /// accepted, so the host is not matched by suffix alone. LinkedIn passes only for /jobs/ paths,
    /// and other hosts need a careers host or a /jobs path.
    /// </summary>
    [Theory]
    [InlineData("https://boards.greenhouse.io/acme/jobs/1", true)]
    [InlineData("https://careers.acme.com/role", true)]
    [InlineData("https://acme.com/jobs/42", true)]
    [InlineData("https://www.linkedin.com/jobs/view/1", true)]
    [InlineData("https://www.linkedin.com/in/someone", false)]
    [InlineData("https://www.indeed.com/jobs/1", false)]
    [InlineData("https://xindeed.com/jobs/1", true)]
    [InlineData("http://careers.acme.com/role", false)]
    [InlineData("https://user@careers.acme.com/role", false)]
    [InlineData("https://acme.com/about", false)]
    public void DirectCareerUrlAcceptsOnlyEmployerPages(string url, bool direct)
        => Assert.Equal(direct, KeywordMatcher.DirectCareerUrl(url));
}
