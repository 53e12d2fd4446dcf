/*
 * Holds the rules an automated job-application run follows: which saved decision model a review
 * may use and how many turns it gets, how form questions are keyed and when stored answers may be
 * reused, how page snapshots are classed as unavailable, loading or final, and which agent actions
 * may run. ParseAction checks an agent reply against the current snapshot's controls and approved
 * answers before returning it. TakeTurn counts turns on an ApplicationReview, and StopReason later
 * maps that review's Ready, Missing and Message to a stop code. ResumeFilename and
 * ResumeRoleFilename check and build résumé upload names, and AutoApplyQuestion wraps a stored
 * answer row for reuse or drafting.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Evrovia.Windows;

static class AutoApplyPolicy
{
    /// <summary>
    /// TurnLimit gives MaxTurns only to the Model constant; the other two accepted models get
    /// LegacyMaxTurns.
    /// </summary>
    internal const int MaxTurns = 100, LegacyMaxTurns = 50, MaxNativeSteps = 400;
    /// <summary>
    /// Besides being a field reason, this text is one of the three reasons for which
    /// NeedsSavedContextLookup asks for a saved-context lookup.
    /// </summary>
    internal const string IncompatibleSavedChoice = "Stored answer does not exactly match an available option.";
    internal const string Model = "DeepSeek-V4.1-Flash", LegacyModel = "gpt-6-luna", GptModel = "gpt-6.1-sol";

    /// <summary>
    /// Rejects any DecisionModel other than the three constants, so every caller that goes through
    /// it stops on an unknown saved model instead of running with a guessed one.
    /// </summary>
    internal static string ExpectedModel(ApplicationReview review)
    {
        var model = review.DecisionModel;
        if (model != Model && model != LegacyModel && model != GptModel)
            throw new InvalidOperationException("This application has an unsupported saved model. Start a new review.");
        return review.DecisionModel;
    }

    /// <summary>
    /// This does not validate the model itself; an unknown value gets the 50-turn limit here and is
    /// only rejected where ExpectedModel runs.
    /// </summary>
    internal static int TurnLimit(ApplicationReview review) =>
        review.DecisionModel == Model ? MaxTurns : LegacyMaxTurns;

    /// <summary>
    /// The default arm covers only the Model constant, because ExpectedModel has already thrown for
    /// anything else.
    /// </summary>
    internal static string ModelName(ApplicationReview review) =>
        ExpectedModel(review) switch
        {
            GptModel => "GPT-6.1 Sol",
            LegacyModel => "GPT-6 Luna",
            _ => "DeepSeek V4.1 Flash",
        };

    internal static void VerifyModel(string model, ApplicationReview review)
    {
        if (model != ExpectedModel(review))
            throw new InvalidOperationException("The application decision model changed. No substituted model's action was executed.");
    }

    /// <summary>
    /// FormKC folds compatibility characters before lowercasing, and runs of whitespace and
    /// asterisks collapse to one space before trimming, so "Name *" and "name" both become "name".
    /// </summary>
    internal static string Normalize(string text) =>
        Regex.Replace(text.Normalize(NormalizationForm.FormKC).ToLowerInvariant(), @"[\s*]+", " ").Trim();

    /// <summary>
    /// Credential, upload, hidden and manual-writing fields and any label with a consent or
    /// verification phrase are never answerable; the phrase match is whole-word and
    /// case-insensitive.
    /// </summary>
    internal static bool Answerable(string label, string type) =>
        type is not ("password" or "file" or "hidden" or "manual-writing") &&
        !Regex.IsMatch(label,
            @"\b(password|captcha|verification code|security code|one.time code|i agree|consent|certify|attest|terms of|authorize)\b",
            RegexOptions.IgnoreCase);

    /// <summary>
    /// Free-text areas, citizenship questions tied to a listed set of countries and questions about
    /// this company, role, pay or relocation are not reusable, so QuestionKey ties their keys to
    /// one job.
    /// </summary>
    internal static bool Reusable(string label, string type) =>
        type != "textarea" &&
        !(Regex.IsMatch(label, @"citizenship|permanent\s+residen", RegexOptions.IgnoreCase) &&
          Regex.IsMatch(label, @"(?:following|listed|these)\s+(?:countries|country|administrative|regions)|countries\s+(?:listed|below)",
              RegexOptions.IgnoreCase)) &&
        !Regex.IsMatch(label, @"\b(why|this (company|role|position|job)|our (company|team)|salary|compensation|relocat|cover letter)",
            RegexOptions.IgnoreCase);

    internal static bool NeedsSavedContextLookup(JsonObject field)
    {
        // A lookup is wanted only for a required field outside any history section that Answerable
        // allows, and then only when its reason is one of the three listed texts.
        var needs = (field["required"]?.GetValue<bool>() ?? false) && field["historySection"] == null &&
            Answerable(field["label"]?.ToString() ?? "", field["type"]?.ToString() ?? "");
        if (needs)
        {
            var reason = field["reason"]?.ToString();
            needs = reason is "No approved answer is stored."
                or IncompatibleSavedChoice
                or "Review this question and add a matching example from your work history.";
        }
        return needs;
    }

    internal static string QuestionKey(string label, string type, IEnumerable<string> choices, string jobId)
    {
        // Options are normalized and sorted ordinally, so the same options in another order give
        // the same key.
        var choiceKeys = choices.Select(Normalize).Order(StringComparer.Ordinal).ToArray();
        // Any question with options becomes type "choice", so a radio and a select with the same
        // label and options share a key; checkbox groups keep their own type.
        var effectiveType = choiceKeys.Length is not 0 && type is not "checkbox-group" ? "choice" : type;
        // Parts are joined with the unit-separator character; the last part is empty for reusable
        // questions and the job id otherwise. Example: label "Are you  authorized?*", type
        // "radio", options Yes/No gives "are you authorized?", "choice", "no", "yes" and an empty
        // part.
        return string.Join('\u001f',
            [Normalize(label), effectiveType, .. choiceKeys, Reusable(label, type) ? "" : jobId]);
    }

    internal static string Destination(string url)
    {
        // A relative or malformed URL is returned as given.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url;
        // Tracking keys are dropped by exact, case-insensitive name and the rest sorted, so a
        // query of utm_source=a&b=2&a=1 becomes ?a=1&b=2; the fragment and any trailing slash on
        // the path are also dropped.
        var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !Regex.IsMatch(part.Split('=')[0],
                @"^(utm_.*|trk|trackingId|refId|source|src|ref)$", RegexOptions.IgnoreCase))
            .Order(StringComparer.Ordinal).ToArray();
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + (query.Any() ? "?" + string.Join('&', query) : "");
    }

    internal static bool LeftSelectedLeverJob(string expected, string current)
    {
        // Returns false unless both URLs are absolute, the expected one is on one of the two
        // listed hosts and the current one is on that same host.
        if (!Uri.TryCreate(expected, UriKind.Absolute, out var expectedUri) || !Uri.TryCreate(current, UriKind.Absolute, out var currentUri) ||
            expectedUri.Host is not ("jobs.lever.co" or "jobs.eu.lever.co") || expectedUri.Host != currentUri.Host) return false;
        var expectedPath = expectedUri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var currentPath = currentUri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The expected path must be a team segment followed by a GUID; it counts as left when the
        // current path has fewer than two segments or either segment differs ignoring case, so
        // "/team/guid/apply" still counts as on the job while "/team" does not.
        return expectedPath.Length >= 2 && Guid.TryParse(expectedPath[1], out _) &&
            (currentPath.Length < 2 || !expectedPath[0].Equals(currentPath[0], StringComparison.OrdinalIgnoreCase) ||
             !expectedPath[1].Equals(currentPath[1], StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A page counts as unavailable only when it has no form, isn't final, shows no entry control
    /// and its text carries one of the not-found or closed phrases.
    /// </summary>
    internal static bool IsUnavailable(JsonObject snapshot) =>
        snapshot["hasForm"]?.GetValue<bool>() != true && snapshot["final"]?.GetValue<bool>() != true &&
        !HasEntryControl(snapshot) &&
        Regex.IsMatch(snapshot["text"]?.ToString() ?? "",
            @"the page you are looking for (?:does(?:n't| not) exist|was not found)|(?:this|the) (?:job|position|posting) (?:is no longer available|has been (?:filled|closed)|is closed)",
            RegexOptions.IgnoreCase);

    /// <summary>
    /// The label must match a whole phrase, so "Apply" or "Continue" counts but "Apply filters"
    /// does not; final and forbidden controls are ignored.
    /// </summary>
    private static bool HasEntryControl(JsonObject snapshot) =>
        (snapshot["controls"] as JsonArray ?? []).Any(control =>
            control?["final"]?.GetValue<bool>() != true && control?["forbidden"]?.GetValue<bool>() != true &&
            Regex.IsMatch(control?["label"]?.ToString() ?? "",
                @"^(?:apply(?: now| manually| for (?:this )?job)?|autofill with resum[eé]|start (?:your )?application|next|continue|save (?:and|&) continue|review(?: application)?)$",
                RegexOptions.IgnoreCase));

    internal static bool IsLoading(JsonObject snapshot)
    {
        // A form, a final page, a block reason or an entry control means the page has loaded,
        // whatever its text says.
        if ((snapshot["hasForm"]?.GetValue<bool>() ?? false) || (snapshot["final"]?.GetValue<bool>() ?? false) ||
            !string.IsNullOrEmpty(snapshot["blocked"]?.ToString()) || HasEntryControl(snapshot)) return false;
        var text = snapshot["text"]?.ToString() ?? "";
        // The address counts as a loading application page only when WorkdaySite.Origin gives an
        // origin and the path has an "/apply" segment.
        var workdayLoading = Uri.TryCreate(snapshot["url"]?.ToString(), UriKind.Absolute, out var uri) &&
            WorkdaySite.Origin(uri) is not null && Regex.IsMatch(uri.AbsolutePath, @"/apply(?:/|$)", RegexOptions.IgnoreCase);
        // Either the word "loading" in the text, or such an address whose text shows none of the
        // listed error phrases, means loading.
        return Regex.IsMatch(text, @"\bloading\b", RegexOptions.IgnoreCase) ||
            (workdayLoading && !Regex.IsMatch(text, @"something went wrong|error code|no longer available|job (?:not found|closed)",
                RegexOptions.IgnoreCase));
    }

    internal static string StopReason(ApplicationReview review)
    {
        // Checks run in order, so a ready review wins over missing answers and a message naming a
        // password maps to authentication before any captcha check.
        if (review.Ready) return "ready-for-review";
        if (review.Missing.Length is not 0) return "missing-answers";
        var message = review.Message.ToLowerInvariant();
        if (Regex.IsMatch(message, "sign.?in|log.?in|password")) return "authentication-required";
        if (Regex.IsMatch(message, "captcha|verification|challenge")) return "verification-required";
        // Matches the message TakeTurn throws: "Reached the 100-turn limit..." lowercases to text
        // containing "100-turn", giving "turn-limit".
        if (Regex.IsMatch(message, @"\b(?:50|100)[- ]turn\b|turn limit")) return "turn-limit";
        if (message.Contains("did not change")) return "stalled";
        return "needs-review";
    }

    internal static void TakeTurn(ApplicationReview review)
    {
        // Called for its check: an unsupported saved model throws before any turn is counted.
        ExpectedModel(review);
        // Throws once Turns has reached the limit; with the 50-turn limit, a call at 49 raises
        // Turns to 50 and the next call throws without changing it.
        if (review.Turns >= TurnLimit(review))
            throw new InvalidOperationException($"Reached the {TurnLimit(review)}-turn limit. This application is saved in Review.");
        review.Turns++;
    }

    internal static (HashSet<string> Accepted, HashSet<string> Drafts) MissingAnswers(IEnumerable<JsonNode?> approved, IEnumerable<string> missing)
    {
        // Duplicate missing ids collapse into one set entry.
        var ids = missing.ToHashSet();
        // A row is accepted only with a non-blank value, a source not containing "draft" in any
        // case (a missing source counts as not a draft) and an id among the missing ones.
        var accepted = approved.Where(row => row is not null && !string.IsNullOrWhiteSpace(row["value"]?.ToString()) &&
            !(row["source"]?.ToString().Contains("draft", StringComparison.OrdinalIgnoreCase) ?? false))
            .Select(row => row!["id"]?.ToString()).Where(id => id is not null && ids.Contains(id)).Cast<string>().ToHashSet();
        // Every missing id lands in exactly one of the two sets.
        return (accepted, ids.Except(accepted).ToHashSet());
    }

    internal static bool RegisterKnownRepair(Dictionary<string, int> attempts, JsonNode field, string value,
        string pageUrl)
    {
        // The null character joins the parts so that a label or value holding an ordinary
        // separator can't shift parts into each other.
        const char delimiter = '\0';
        // Both camel-case and snake-case history names are read, preferring camel case, so either
        // field shape yields the same key.
        var key = string.Join(delimiter, pageUrl, Normalize(field["label"]?.ToString() ?? ""),
            field["historySection"]?.ToString() ?? field["history_section"]?.ToString() ?? "",
            field["historyIndex"]?.ToString() ?? field["history_index"]?.ToString() ?? "",
            field["historyKey"]?.ToString() ?? field["history_key"]?.ToString() ?? "",
            field["name"]?.ToString() ?? "", field["repair_key"]?.ToString() ?? "", value);
        attempts[key] = attempts.GetValueOrDefault(key) + 1;
        // The same field and value on the same page may be repaired four times; the fifth call
        // returns false.
        return attempts[key] <= 4;
    }

    private static bool ApprovedValue(JsonNode? row, JsonNode? control, JsonNode? value)
    {
        // The proposed value must be a non-blank JSON string equal, by exact case-sensitive
        // comparison, to the approved row's string value.
        if (value is not JsonValue exact || !exact.TryGetValue<string>(out var text) ||
            string.IsNullOrWhiteSpace(text) || row?["value"] is not JsonValue actual ||
            !actual.TryGetValue<string>(out var actualText) || actualText != text)
            return false;
        // When either side carries a field_id, both must hold the same non-blank string id; a
        // label match alone is not enough then.
        if (row?["field_id"] is not null || control?["field_id"] is not null)
            return row?["field_id"] is JsonValue actualId && actualId.TryGetValue<string>(out var id) &&
                !string.IsNullOrWhiteSpace(id) && control?["field_id"] is JsonValue expectedId &&
                expectedId.TryGetValue<string>(out var expected) && expected == id;
        return row?["label"]?.ToString() == control?["label"]?.ToString();
    }

    internal static JsonObject ParseAction(string output, JsonObject snapshot)
    {
        var text = output.Trim();
        // A fenced reply loses its opening line, including any language tag, and everything from
        // the last fence on.
        if (text.StartsWith("```")) text = text[(text.IndexOf('\n') + 1)..text.LastIndexOf("```", StringComparison.Ordinal)].Trim();
        var action = JsonNode.Parse(text) as JsonObject ?? throw new InvalidOperationException("The application agent returned an invalid action.");
        var kind = action["kind"]?.ToString();
        // Any kind outside the six listed ones is refused before the action is looked at further.
        if (kind is not ("click" or "input" or "select" or "scroll" or "wait" or "done"))
            throw new InvalidOperationException("Unsupported browser action.");
        if (kind is "done" && action["review_status"]?.ToString() is "ready")
        {
            // A "ready" finish is refused unless the page is final, has no validation error, no
            // missing items and no block reason, and shows neither a password control nor an
            // unused next, continue or review control.
            if (snapshot["final"]?.GetValue<bool>() != true || snapshot["validationError"]?.GetValue<bool>() == true ||
                (snapshot["missing"] as JsonArray)?.Count is > 0 || !string.IsNullOrEmpty(snapshot["blocked"]?.ToString()) ||
                (snapshot["controls"] as JsonArray ?? []).Any(c => c?["type"]?.ToString() == "password" ||
                    (c?["final"]?.GetValue<bool>() != true && c?["forbidden"]?.GetValue<bool>() != true &&
                        Regex.IsMatch(c?["label"]?.ToString() ?? "",
                            @"^(?:next|continue|save (?:and|&) continue|review(?: application)?)$",
                            RegexOptions.IgnoreCase))))
                throw new InvalidOperationException("The current page has not reached a verified final review.");
        }
        if (kind is "click" or "input" or "select")
        {
            // The target is found by exact id among this snapshot's controls, so an id from an
            // older page fails the null check below.
            var control = snapshot["controls"]?.AsArray().FirstOrDefault(c =>
                c?["id"]?.ToString() == action["target"]?.ToString());
            if (control is null || control["final"]?.GetValue<bool>() == true || control["forbidden"]?.GetValue<bool>() == true ||
                control["type"]?.ToString() is "password" or "file" or "hidden")
                throw new InvalidOperationException("That browser control is not available for automation.");
            // Choice controls can't be clicked directly and must go through the native filler.
            if (kind is "click" && control["type"]?.ToString() is "option" or "select" or "checkbox" or "radio" or
                "select-one" or "radio-group" or "checkbox-group")
                throw new InvalidOperationException("Use the approved native filler for choice controls.");
            // Input and select need an approved row that ApprovedValue matches for this control
            // and exact value.
            if (kind is "input" or "select" && !(snapshot["approved"] is JsonArray approved &&
                approved.Any(a => ApprovedValue(a, control, action["value"]))))
                throw new InvalidOperationException("Only approved Context answers can be entered.");
        }
        if (action["x"] is not null || action["y"] is not null)
        {
            // Coordinates are allowed only on clicks and must be integers from 0 to 1000
            // inclusive.
            if (kind is not "click" || !int.TryParse(action["x"]?.ToString(), out var x) || !int.TryParse(action["y"]?.ToString(), out var y) ||
                x is < 0 or > 1000 || y is < 0 or > 1000) throw new InvalidOperationException("Invalid screenshot coordinates.");
        }
        return action;
    }
}

sealed class ApplicationReview
{
    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string JobId { get; set; } = "";
    public string JobUrl { get; set; } = "";
    public string Title { get; set; } = "";
    public string Company { get; set; } = "";
    public string Url { get; set; } = "";
    public string TabId { get; set; } = "";
    public string State { get; set; } = "needs_attention";
    public string Message { get; set; } = "Waiting to prepare";
    /// <summary>
    /// The default equals AutoApplyPolicy.LegacyModel, so a review without a saved model gets the
    /// 50-turn limit.
    /// </summary>
    public string DecisionModel { get; set; } = "gpt-6-luna";
    public string HistoryFingerprint { get; set; } = "";
    public int Turns { get; set; }
    public bool HistoryRequired { get; set; }
    public bool WorkHistoryRequired { get; set; }
    public bool EducationHistoryRequired { get; set; }
    public bool WorkHistoryVerified { get; set; }
    public bool EducationHistoryVerified { get; set; }
    public int ExpectedWork { get; set; }
    public int ExpectedEducation { get; set; }
    public int SavedWork { get; set; }
    public int SavedEducation { get; set; }
    /// <summary>
    /// True when history is not required; otherwise a fingerprint must exist and each required part
    /// must be verified with its saved count equal to the expected count.
    /// </summary>
    public bool HistoryVerified =>
        !HistoryRequired || (!string.IsNullOrEmpty(HistoryFingerprint) &&
            (!WorkHistoryRequired || (WorkHistoryVerified && SavedWork == ExpectedWork)) &&
            (!EducationHistoryRequired || (EducationHistoryVerified && SavedEducation == ExpectedEducation)));
    public bool Ready { get; set; }
    public JsonObject Workflow { get; set; } = new();
    public List<JsonObject> ToolHistory { get; set; } = [];
    [System.Text.Json.Serialization.JsonIgnore]
    public JsonNode? Execution { get; set; }
    public string[] Missing { get; set; } = [];

    /// <summary>
    /// Calls TurnLimit, which reads DecisionModel without validating it.
    /// </summary>
    public string Summary => $"{(Ready ? "Ready to review" : State == "applied" ? "Applied" : "Needs attention")} · {Turns}/{AutoApplyPolicy.TurnLimit(this)} turns · {Message}";

    [System.Text.Json.Serialization.JsonIgnore]
    public string ReviewGroup => Ready ? "READY FOR YOUR REVIEW" : "NEEDS YOUR ATTENTION";
}

static class ResumeFilename
{
    internal static string Validate(string name, string extension = ".pdf")
    {
        name = name.Trim();
        // Trims first, then refuses empty or over-long names, control and reserved characters, "."
        // and "..", and names ending in a dot or space.
        if (name.Length is 0 or > 160 || name.Any(c => c < ' ' || "<>:\"/\\|?*".Contains(c)) ||
            name is "." or ".." || name.EndsWith('.') || name.EndsWith(' '))
            throw new InvalidOperationException("Use a résumé filename up to 160 characters without path separators or special characters.");
        // Only the part before the first dot is compared with the device names, so "con.pdf" is
        // refused as well as "CON".
        if (Regex.IsMatch(name.Split('.')[0], @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase))
            throw new InvalidOperationException("Choose a different résumé filename.");
        if (!name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
        {
            // A name with some other extension is refused rather than given a second one:
            // "cv.docx" throws, while "My CV" becomes "My CV.pdf".
            if (name.Contains('.')) throw new InvalidOperationException("Keep the résumé's " + extension + " extension.");
            name += extension;
        }
        // Checked again because the appended extension can push a valid 157-character name to 161.
        if (name.Length > 160) throw new InvalidOperationException("Keep the complete résumé filename within 160 characters.");
        return name;
    }
}

/// <summary>
/// The upload name the résumé card proposes when none is saved: "Jane Doe Resume - Backend
/// Engineer.pdf", or "Resume.pdf" with neither a name nor a title.
/// </summary>
static class ResumeRoleFilename
{
    internal static string Create(string? fullName, string? jobTitle)
    {
        var name = Clean(fullName);
        var title = Clean(jobTitle);
        var stem = (name.Length > 0 ? name + " Resume" : "Resume") + (title.Length > 0 ? " - " + title : "");
        // Room is left for ".pdf" within the 160 characters ResumeFilename allows; a cut never
        // splits a surrogate pair.
        if (stem.Length > 156) stem = stem[..(char.IsHighSurrogate(stem[155]) ? 155 : 156)].TrimEnd(' ', '-');
        return ResumeFilename.Validate(stem + ".pdf", ".pdf");
    }

    /// <summary>
    /// Characters a filename can't hold, and dots, become spaces, and runs of spaces become one.
    /// Without dots the stem has no extension of its own and never starts with a reserved name.
    /// </summary>
    static string Clean(string? text) =>
        Regex.Replace(new string((text ?? "").Select(c => c < ' ' || "<>:\"/\\|?*.".Contains(c) ? ' ' : c).ToArray()), @"\s+", " ").Trim();
}

sealed class AutoApplyQuestion
{
    internal required string Key { get; init; }
    internal required AnswerRow Answer { get; init; }
    internal bool IsDraft { get; set; }
    /// <summary>
    /// An answer flagged for review of an existing answer is never reusable, whatever its label and
    /// type.
    /// </summary>
    internal bool Reusable => !Answer.ReviewExistingAnswer && AutoApplyPolicy.Reusable(Answer.Label, Answer.Type);
    /// <summary>
    /// A choice-type answer that has no options can't be matched to one yet.
    /// </summary>
    internal bool NeedsChoiceOptions => !Answer.HasOptions &&
        Answer.Type is "combobox" or "select" or "select-one" or "radio" or "radio-group" or "checkbox-group";
    /// <summary>
    /// Checkbox groups and answers still needing options or review are never drafted.
    /// </summary>
    internal bool CanDraft => !Answer.ReviewExistingAnswer && !NeedsChoiceOptions &&
        Answer.Type is not "checkbox-group";
    /// <summary>
    /// Returns null for an answer still needing options, an empty value or one over 20,000
    /// characters.
    /// </summary>
    internal string? Accepted()
    {
        var value = Answer.Value.Trim();
        if (NeedsChoiceOptions || value.Length is > 20_000 or 0) return null;
        // Free text returns the trimmed value; with options it returns the Label of the first
        // option whose Value matches exactly or whose Label matches ignoring case, and null when
        // none match.
        return !Answer.HasOptions ? value : Answer.Options.FirstOrDefault(o => o.Value == value ||
            o.Label.Equals(value, StringComparison.OrdinalIgnoreCase))?.Label;
    }
    internal List<ApplicationReview> Applications { get; } = [];
}
