/*
 * Unit tests for the auto-apply rules. They cover turn limits, stop reasons, question keys, which
 * fields may be answered or reused, URL cleanup, page-state detection, repair counting, which
 * model actions are allowed, history checks, résumé file names and answer acceptance. Each test
 * builds its inputs locally, mostly JSON page snapshots parsed by the Json helper, and asserts on
 * static AutoApplyPolicy results or on properties of ApplicationReview and AutoApplyQuestion. No
 * state is shared between tests.
 */
using System.Text.Json.Nodes;

namespace Evrovia.Windows.Tests;

public class ApplicationAutomationTests
{
    /// <summary>
    /// Parses test JSON and throws if the text isn't a JSON object, so a malformed fixture fails
    /// the test at once.
    /// </summary>
    static JsonObject Json(string text) => JsonNode.Parse(text)!.AsObject();

    [Fact]
    public void TurnsStopAtTheModelsLimit()
    {
        // A review with no decision model gets 50 turns and one using AutoApplyPolicy.Model gets
        // 100. The 51st TakeTurn throws without raising Turns past 50, and that error message maps
        // to the "turn-limit" stop reason. An unknown model fails on its first turn with Turns
        // still 0.
        var legacy = new ApplicationReview();
        Assert.Equal(50, AutoApplyPolicy.TurnLimit(legacy));
        Assert.Equal(100, AutoApplyPolicy.TurnLimit(new ApplicationReview { DecisionModel = AutoApplyPolicy.Model }));
        for (var i = 0; i < 50; i++) AutoApplyPolicy.TakeTurn(legacy);
        var error = Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.TakeTurn(legacy));
        Assert.Equal(50, legacy.Turns);
        legacy.Message = error.Message;
        Assert.Equal("turn-limit", AutoApplyPolicy.StopReason(legacy));
        var unsupported = new ApplicationReview { DecisionModel = "other" };
        Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.TakeTurn(unsupported));
        Assert.Equal(0, unsupported.Turns);
        Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.VerifyModel(AutoApplyPolicy.Model, legacy));
    }

    /// <summary>
    /// The cases pin the precedence: Ready wins over missing answers, and missing answers win over
    /// any message. A message naming both sign-in and a captcha gives "authentication-required", so
    /// sign-in is checked before captcha.
    /// </summary>
    [Theory]
    [InlineData(true, new[] { "x" }, "password", "ready-for-review")]
    [InlineData(false, new[] { "x" }, "password", "missing-answers")]
    [InlineData(false, new string[0], "Sign in to continue, then solve the captcha", "authentication-required")]
    [InlineData(false, new string[0], "A captcha appeared", "verification-required")]
    [InlineData(false, new string[0], "The page did not change", "stalled")]
    [InlineData(false, new string[0], "Something else", "needs-review")]
    public void StopReasonFollowsItsOrder(bool ready, string[] missing, string message, string reason)
        => Assert.Equal(reason, AutoApplyPolicy.StopReason(new ApplicationReview { Ready = ready, Missing = missing, Message = message }));

    [Fact]
    public void QuestionsAreKeyedByNormalizedLabelAndSortedChoices()
    {
        // " First  Name *" is trimmed, lowercased, has its inner spaces collapsed and loses the
        // trailing required-field asterisk.
        Assert.Equal("first name", AutoApplyPolicy.Normalize(" First  Name *"));
        // Radio and select questions share a key built from the normalized label, the word
        // "choice" and the lowercased choices sorted and each followed by U+001F. Choice order,
        // case and job id don't matter, while a free-text key ends with its job id.
        var radio = AutoApplyPolicy.QuestionKey("Are you 18+?", "radio", ["Yes", "No"], "job-1");
        Assert.Equal(radio, AutoApplyPolicy.QuestionKey("are you 18+? *", "select", ["no", "YES"], "job-2"));
        Assert.Equal("are you 18+?\u001fchoice\u001fno\u001fyes\u001f", radio);
        Assert.EndsWith("\u001fjob-1", AutoApplyPolicy.QuestionKey("Why this company?", "text", [], "job-1"));
        Assert.Contains("checkbox-group", AutoApplyPolicy.QuestionKey("Skills", "checkbox-group", ["A"], "j"));
    }

    [Theory]
    [InlineData("Email", "email", true, true)]
    [InlineData("Password", "text", false, true)]
    [InlineData("Résumé", "file", false, true)]
    [InlineData("I agree to the terms of use", "checkbox", false, true)]
    [InlineData("Are you authorized to work in the US?", "radio", true, true)]
    [InlineData("Tell us about yourself", "textarea", true, false)]
    [InlineData("Desired salary", "text", true, false)]
    [InlineData("Do you hold citizenship in any of the following countries?", "radio", true, false)]
    public void AnswerableAndReusableFields(string label, string type, bool answerable, bool reusable)
    {
        // Answerable and reusable are independent. A password field isn't answerable but is
        // reusable, while a textarea or salary field is answerable but not reusable.
        Assert.Equal(answerable, AutoApplyPolicy.Answerable(label, type));
        Assert.Equal(reusable, AutoApplyPolicy.Reusable(label, type));
    }

    [Fact]
    public void SavedContextLookupOnlyForRequiredAnswerableFieldsWithAKnownReason()
    {
        // A lookup is needed only when the field is required, has no historySection and carries
        // exactly the "No approved answer is stored." reason.
        Assert.True(AutoApplyPolicy.NeedsSavedContextLookup(Json("""{"required":true,"label":"City","type":"text","reason":"No approved answer is stored."}""")));
        Assert.False(AutoApplyPolicy.NeedsSavedContextLookup(Json("""{"required":false,"label":"City","type":"text","reason":"No approved answer is stored."}""")));
        Assert.False(AutoApplyPolicy.NeedsSavedContextLookup(Json("""{"required":true,"label":"City","type":"text","historySection":"work","reason":"No approved answer is stored."}""")));
        Assert.False(AutoApplyPolicy.NeedsSavedContextLookup(Json("""{"required":true,"label":"City","type":"text","reason":"Other"}""")));
    }

    [Fact]
    public void DestinationDropsTrackingAndOrdersTheQuery()
    {
        // Tracking parameters (utm_*, trk) and the fragment are dropped, the trailing path slash
        // is removed and the remaining keys are sorted, so b=2 comes before id=1. Text that isn't
        // a URL comes back unchanged.
        Assert.Equal("https://jobs.example/a?b=2&id=1", AutoApplyPolicy.Destination("https://jobs.example/a/?utm_source=x&id=1&trk=y&b=2#top"));
        Assert.Equal("not a url", AutoApplyPolicy.Destination("not a url"));
    }

    [Fact]
    public void LeverPostingIsLeftOnlyForAnotherPostingOnItsHost()
    {
        var posting = "https://jobs.lever.co/acme/0b1c2d3e-0000-4000-8000-000000000000";
        // The /apply sub-path still counts as the same posting. Only another page on the same host
        // counts as leaving it, and a start URL that isn't a posting never does.
        Assert.False(AutoApplyPolicy.LeftSelectedLeverJob(posting, posting + "/apply"));
        Assert.True(AutoApplyPolicy.LeftSelectedLeverJob(posting, "https://jobs.lever.co/acme"));
        Assert.False(AutoApplyPolicy.LeftSelectedLeverJob(posting, "https://example.com/"));
        Assert.False(AutoApplyPolicy.LeftSelectedLeverJob("https://jobs.lever.co/acme/jobs", "https://jobs.lever.co/other"));
    }

    [Fact]
    public void PageSnapshotsAreUnavailableOrLoadingByTheirControls()
    {
        // Unavailable text counts only when the snapshot has no controls. A loading phrase counts
        // unless it is an error message or the page already has a form.
        Assert.True(AutoApplyPolicy.IsUnavailable(Json("""{"text":"This job is no longer available"}""")));
        Assert.False(AutoApplyPolicy.IsUnavailable(Json("""{"text":"This job is no longer available","controls":[{"label":"Apply now"}]}""")));
        Assert.True(AutoApplyPolicy.IsLoading(Json("""{"text":"Please wait","url":"https://acme.wd1.myworkdayjobs.com/en-US/ext/job/1/apply"}""")));
        Assert.False(AutoApplyPolicy.IsLoading(Json("""{"text":"Something went wrong","url":"https://acme.wd1.myworkdayjobs.com/en-US/ext/job/1/apply"}""")));
        Assert.True(AutoApplyPolicy.IsLoading(Json("""{"text":"Loading jobs"}""")));
        Assert.False(AutoApplyPolicy.IsLoading(Json("""{"text":"Loading","hasForm":true}""")));
    }

    [Fact]
    public void MissingAnswersAndRepairAttempts()
    {
        // Only "a" is accepted: "b" is an AI draft, "c" is blank and the null entry is skipped.
        // The requested "c" appears once among drafts despite being listed twice, and Order() is
        // used because draft order isn't fixed.
        var approved = new JsonNode?[] { Json("""{"id":"a","value":"Yes"}"""), Json("""{"id":"b","value":"x","source":"AI draft"}"""), Json("""{"id":"c","value":" "}"""), null };
        var (accepted, drafts) = AutoApplyPolicy.MissingAnswers(approved, ["a", "b", "c", "c"]);
        Assert.Equal(["a"], accepted);
        Assert.Equal(["b", "c"], drafts.Order());
        var attempts = new Dictionary<string, int>();
        var field = Json("""{"label":"City","history_index":"1"}""");
        // The same field, value and URL may be repaired four times, and the fifth call fails even
        // with a differently cased label and the historyIndex spelling. So both key spellings and
        // label case map to one entry, and a new value starts its own count.
        Assert.All(Enumerable.Range(0, 4), _ => Assert.True(AutoApplyPolicy.RegisterKnownRepair(attempts, field, "Paris", "https://a")));
        Assert.False(AutoApplyPolicy.RegisterKnownRepair(attempts, Json("""{"label":"city","historyIndex":"1"}"""), "Paris", "https://a"));
        Assert.True(AutoApplyPolicy.RegisterKnownRepair(attempts, field, "Lyon", "https://a"));
    }

    [Fact]
    public void ParsedActionsAreLimitedToSafeApprovedControls()
    {
        var snapshot = Json("""
            {"final":false,"controls":[{"id":"1","label":"Email","type":"text","field_id":"f1"},{"id":"2","label":"Next","type":"button"},
             {"id":"3","label":"Password","type":"password"},{"id":"4","label":"Yes","type":"radio"},{"id":"5","label":"Submit","type":"button","final":true}],
             "approved":[{"field_id":"f1","value":"a@b.c"}]}
            """);
        // A ```json fence around the model's reply is stripped. Input is allowed only when the
        // value equals the approved answer for that control's field_id.
        Assert.Equal("input", AutoApplyPolicy.ParseAction("```json\n{\"kind\":\"input\",\"target\":\"1\",\"value\":\"a@b.c\"}\n```", snapshot)["kind"]!.ToString());
        Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.ParseAction("""{"kind":"input","target":"1","value":"other"}""", snapshot));
        // In turn, a submit action, typing into a password control, clicking the radio, clicking a
        // final control, "done" on a non-final page, coordinates on a wait and an x of 1001 on a
        // click are each rejected.
        Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.ParseAction("""{"kind":"submit"}""", snapshot));
        Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.ParseAction("""{"kind":"input","target":"3","value":"a@b.c"}""", snapshot));
        Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.ParseAction("""{"kind":"click","target":"4"}""", snapshot));
        Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.ParseAction("""{"kind":"click","target":"5"}""", snapshot));
        Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.ParseAction("""{"kind":"done","review_status":"ready"}""", snapshot));
        Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.ParseAction("""{"kind":"wait","x":5,"y":5}""", snapshot));
        Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.ParseAction("""{"kind":"click","target":"2","x":1001,"y":5}""", snapshot));
        // The same "done" action is accepted once the snapshot is final and offers a final Submit
        // control.
        Assert.Equal("done", AutoApplyPolicy.ParseAction("""{"kind":"done","review_status":"ready"}""", Json("""{"final":true,"controls":[{"label":"Submit","final":true}]}"""))["kind"]!.ToString());
    }

    [Fact]
    public void HistoryIsVerifiedOnlyWithMatchingCounts()
    {
        // Equal work counts aren't enough on their own: HistoryVerified also needs a fingerprint
        // and turns false again when the saved count drops to 1 of the expected 2.
        var review = new ApplicationReview { HistoryRequired = true, WorkHistoryRequired = true, WorkHistoryVerified = true, ExpectedWork = 2, SavedWork = 2 };
        Assert.False(review.HistoryVerified);
        review.HistoryFingerprint = "f";
        Assert.True(review.HistoryVerified);
        review.SavedWork = 1;
        Assert.False(review.HistoryVerified);
    }

    [Theory]
    [InlineData(" Jane Resume ", "Jane Resume.pdf")]
    [InlineData("cv.PDF", "cv.PDF")]
    [InlineData("cv.docx", null)]
    [InlineData("con.resume.pdf", null)]
    [InlineData("a/b", null)]
    [InlineData("", null)]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", null)]
    public void ResumeFilenamesKeepTheirExtensionAndAvoidReservedNames(string name, string? expected)
    {
        // Validate trims the name and adds .pdf when there is no extension, keeps ".PDF" as
        // written, and throws for another extension, a reserved device name before the first dot,
        // a path separator, an empty name or the overlong one.
        if (expected is null) Assert.Throws<InvalidOperationException>(() => ResumeFilename.Validate(name));
        else Assert.Equal(expected, ResumeFilename.Validate(name));
    }

    [Fact]
    public void QuestionAnswersAreAcceptedByOptionValueOrLabel()
    {
        // Accepted returns the option label for a match on value ("1" gives "Yes") or on label
        // ignoring case ("no" gives "No"). It returns null for an unknown choice, a select with no
        // options, blank text or text over 20,000 characters, and trims other text.
        AutoApplyQuestion Question(string type, string value, params AnswerOption[] options)
            => new() { Key = "k", Answer = new AnswerRow { Type = type, Value = value, Options = options } };
        var options = new[] { new AnswerOption { Label = "Yes", Value = "1" }, new AnswerOption { Label = "No", Value = "0" } };
        Assert.Equal("Yes", Question("radio", "1", options).Accepted());
        Assert.Equal("No", Question("radio", "no", options).Accepted());
        Assert.Null(Question("radio", "maybe", options).Accepted());
        Assert.Null(Question("select", "Yes").Accepted());
        Assert.Null(Question("text", "  ").Accepted());
        Assert.Null(Question("text", new string('a', 20_001)).Accepted());
        Assert.Equal("Paris", Question("text", " Paris ").Accepted());
    }

    [Fact]
    public void QuestionsNeedLiveChoicesBeforeDraftingAndSaving()
    {
        AutoApplyQuestion Question(string label, string type, bool review = false, params AnswerOption[] options)
            => new() { Key = "k", Answer = new AnswerRow { Label = label, Type = type, Options = options, ReviewExistingAnswer = review } };
        // A combobox without listed options needs live choices before it can be drafted. Once
        // options exist it can be drafted and reused unless ReviewExistingAnswer is set, and a
        // checkbox group is never drafted.
        var combobox = Question("Country", "combobox");
        Assert.True(combobox.NeedsChoiceOptions);
        Assert.False(combobox.CanDraft);
        var listed = Question("Country", "combobox", false, new AnswerOption { Label = "France", Value = "FR" });
        Assert.False(listed.NeedsChoiceOptions);
        Assert.True(listed.CanDraft);
        Assert.True(listed.Reusable);
        var reviewed = Question("Country", "select", true, new AnswerOption { Label = "France", Value = "FR" });
        Assert.False(reviewed.CanDraft);
        Assert.False(reviewed.Reusable);
        Assert.False(Question("Skills", "checkbox-group", false, new AnswerOption { Label = "C#", Value = "cs" }).CanDraft);
        Assert.False(Question("Why this company?", "text").Reusable);
    }

    [Fact]
    public void ApplicationIsReadyOnlyOnACompleteFinalPage()
    {
        const string ready = """{"kind":"done","review_status":"ready"}""";
        const string submit = """{"label":"Submit application","final":true}""";
        // "ready" on a final page is rejected if anything is still missing, a validation error
        // shows, a non-forbidden "Save and continue" remains or a sign-in block appears. It passes
        // with an empty missing list and only a forbidden extra control.
        Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.ParseAction(ready, Json($$"""{"final":true,"missing":["City"],"controls":[{{submit}}]}""")));
        Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.ParseAction(ready, Json($$"""{"final":true,"validationError":true,"controls":[{{submit}}]}""")));
        Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.ParseAction(ready, Json($$"""{"final":true,"controls":[{{submit}},{"label":"Save and continue"}]}""")));
        Assert.Throws<InvalidOperationException>(() => AutoApplyPolicy.ParseAction(ready, Json($$"""{"final":true,"blocked":"Sign in","controls":[{{submit}}]}""")));
        Assert.Equal("done", AutoApplyPolicy.ParseAction(ready, Json($$"""{"final":true,"missing":[],"controls":[{{submit}},{"label":"Continue","forbidden":true}]}"""))["kind"]!.ToString());
    }
}
