using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace Evrovia.Windows;

public partial class MainWindow
{
    private async void AutoApply_Click(object sender, RoutedEventArgs e)
    {
        // While a run is active the same button stops it.
        if (autoApplyCancellation is not null) StopAutoApply();
        else await StartAutoApplyAsync(queuedAutoApply.ToArray(), false);
    }

    private async void PrepareSelected_Click(object sender, RoutedEventArgs e)
    {
        if (busy || autoApplyCancellation is not null) return;
        JobRow job;
        try { job = await SelectedOrLinkedInJobAsync(); }
        catch (Exception error) { StatusText.Text = error.Message; return; }
        await StartAutoApplyAsync([job], true);
    }

    private void StopAutoApply()
    {
        // The run notices at its next check and clears its own state as it ends.
        if (autoApplyCancellation is not { IsCancellationRequested: false } run) return;
        run.Cancel();
        AutoApplyMessage.Text = "Stopping Auto Apply…";
    }

    /// <summary>
    /// Throws OperationCanceledException once the run is stopped, or once the account the work
    /// started under has signed out or changed.
    /// </summary>
    private void CheckAutoApply(string? owner, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!cloud.SignedIn || owner != cloud.UserId)
            throw new OperationCanceledException("The account changed, so this work stopped.");
    }

    /// <summary>
    /// Prepares each job's application into Review, one job at a time. A queue run passes over jobs
    /// already in Review, while jobs chosen again (prepareAgain) are prepared anew. The run ends on
    /// StopAutoApply or on sign-out; autoApplyCompletion completes when it has ended.
    /// </summary>
    private async Task StartAutoApplyAsync(IEnumerable<JobRow> jobs, bool prepareAgain)
    {
        if (busy || autoApplyStarting || autoApplyCancellation is not null) return;
        if (!cloud.SignedIn) { AutoApplyMessage.Text = "Sign in to use Auto Apply."; return; }
        var pending = jobs.Where(job => CanQueueForAutoApply(job) &&
            (prepareAgain || !Reviews.Any(review => review.JobId == job.Id && review.State != "applied"))).ToArray();
        if (pending.Length == 0)
        {
            AutoApplyMessage.Text = "No job here can be prepared. Queue a job with a web address that isn’t applied or in Review.";
            return;
        }
        var owner = cloud.UserId;
        var cancellation = new CancellationTokenSource();
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        autoApplyCancellation = cancellation;
        autoApplyCompletion = completion;
        autoApplyStarting = true;
        RefreshAutoApplyQueue();
        UpdateFormActions();
        var ready = 0;
        try
        {
            // Answer edits still waiting are saved first, so that the plans use them.
            await FlushAnswerEditsAsync();
            autoApplyStarting = false;
            RefreshAutoApplyQueue();
            popupAnswers.Clear();
            answeredQuestionKeys.Clear();
            foreach (var job in pending)
            {
                AutoApplyMessage.Text = $"Preparing {job.Title} at {job.Company}… Choose Auto Apply to stop.";
                if (await PrepareApplicationAsync(job, owner, cancellation.Token)) ready++;
            }
            AutoApplyMessage.Text = $"{ready} of {pending.Length} applications are ready for your review. The others need your attention in Review.";
        }
        catch (Exception error)
        {
            AutoApplyMessage.Text = error is OperationCanceledException
                ? "Auto Apply stopped. Prepared applications are in Review."
                : error.Message;
        }
        finally
        {
            autoApplyStarting = false;
            autoApplyCancellation = null;
            automationTab = null;
            completion.TrySetResult(!cancellation.IsCancellationRequested);
            cancellation.Dispose();
            RefreshAutoApplyQueue();
            RefreshReviews();
            UpdateFormActions();
        }
    }

    /// <summary>
    /// Opens one job's application in a tab of its own, reaches its form, fills in the plan's
    /// approved answers, asks the person for the answers that remain, and records the outcome in
    /// the job's review. Returns whether the form is ready to submit. A stop ends the run; any other
    /// failure stays on the review.
    /// </summary>
    private async Task<bool> PrepareApplicationAsync(JobRow job, string owner, CancellationToken token)
    {
        // A job prepared again keeps its review. The job leaves the queue for Review.
        var review = Reviews.FirstOrDefault(item => item.JobId == job.Id && item.State != "applied");
        if (review is null) Reviews.Add(review = new ApplicationReview { JobId = job.Id, JobUrl = job.Url, Title = job.Title, Company = job.Company });
        review.Ready = false;
        review.State = "needs_attention";
        review.Turns = 0;
        review.Missing = [];
        review.Message = "Preparing…";
        RemoveQueuedApplication(job);
        SaveLocalWorkspace();
        RefreshReviews();
        try
        {
            var tab = automationTab = await CreateBrowserTabAsync(WebUri(job.Url), job);
            await WaitForTabAsync(tab, token);
            await CaptureLinkedInPostingAsync(job, tab, owner, token);
            await ReachWorkdayApplicationAsync(job, review, [], owner, token);
            AutoPage page;
            while (true)
            {
                AutoApplyPolicy.TakeTurn(review);
                tab = automationTab ?? throw new OperationCanceledException();
                await WaitForTabAsync(tab, token);
                page = await ObserveApplicationAsync(tab, token);
                // A page still showing its loading state is observed again, for up to 20 seconds.
                for (var waited = Stopwatch.StartNew(); AutoApplyPolicy.IsLoading(page.Snapshot) && waited.Elapsed < TimeSpan.FromSeconds(20);)
                {
                    await Task.Delay(500, token);
                    page = await ObserveApplicationAsync(tab, token);
                }
                CheckAutoPage(page, owner, token);
                if (AutoApplyPolicy.IsUnavailable(page.Snapshot))
                    throw new InvalidOperationException("The employer says this job is no longer available.");
                if (page.Snapshot["blocked"]?.ToString() is { Length: > 0 } blocked) throw new InvalidOperationException(blocked);
                var fields = await ScanAutoPageAsync(page, token);
                CheckAutoPage(page, owner, token);
                if (fields.Count == 0)
                    throw new InvalidOperationException("No supported application fields are visible. Open the application form, then retry from Review.");
                var response = await cloud.CallAsync("v1/application-plan",
                    new { jobId = job.Id, fields, requireFillColumn = true, captureAnswers = true }, cancellationToken: token);
                CheckAutoPage(page, owner, token);
                var plan = response["plan"]!.AsObject();
                ApplyAutomaticCheckboxes(plan);
                ApplyBatchAnswers(job, plan);
                await CheckHistoryCoverageAsync(plan, review, page, owner, token);
                var planned = plan["planned"]!.AsArray();
                // Only approved answers are filled; drafts and blank values wait for the person.
                var (approved, unapproved) = AutoApplyPolicy.MissingAnswers(planned, planned.Select(item => item?["id"]?.ToString() ?? ""));
                var result = await AutoAnswerQuestionsAsync(page, new JsonArray(planned
                    .Where(item => approved.Contains(item?["id"]?.ToString() ?? "")).Select(item => item!.DeepClone()).ToArray()), token, owner);
                var refused = (result["skipped"] as JsonArray ?? []).Select(id => id?.ToString() ?? "").ToHashSet();
                // The person is asked for the required answers the plan could not approve (fields
                // that need a Context answer, drafts and blanks), and to choose again where the page
                // refused a saved choice; each question once per run.
                var (_, drafts) = AutoApplyPolicy.MissingAnswers(planned, plan["manual"]!.AsArray().OfType<JsonObject>()
                    .Where(AutoApplyPolicy.NeedsSavedContextLookup).Select(field => field["id"]?.ToString() ?? "").Concat(unapproved));
                var questions = new List<AutoApplyQuestion>();
                foreach (var field in fields.OfType<JsonObject>())
                {
                    var id = field["id"]?.ToString() ?? "";
                    var row = new AnswerRow
                    {
                        Id = id, Label = field["label"]?.ToString() ?? "", Type = field["type"]?.ToString() ?? "text",
                        Options = AutoQuestionOptions(field), ReviewExistingAnswer = refused.Contains(id)
                    };
                    if (!(drafts.Contains(id) && field["required"]?.GetValue<bool>() == true || row.ReviewExistingAnswer && row.HasOptions) ||
                        !AutoApplyPolicy.Answerable(row.Label, row.Type)) continue;
                    var question = new AutoApplyQuestion { Key = QuestionKey(row, job.Id), Answer = row };
                    if (answeredQuestionKeys.Contains(question.Key)) continue;
                    // The website's own choices are read when the scan found none.
                    if (question.NeedsChoiceOptions) row.Options = await ReadActualChoiceOptionsAsync(page, id, owner, token);
                    question.Applications.Add(review);
                    questions.Add(question);
                }
                if (questions.Count == 0) break;
                // The plan's drafted values are offered by the window's draft button, marked as
                // drafts until the person edits them.
                Task<int> DraftAsync()
                {
                    var drafted = 0;
                    foreach (var question in questions.Where(item => item.CanDraft && string.IsNullOrWhiteSpace(item.Answer.Value)))
                    {
                        if (planned.FirstOrDefault(item => item?["id"]?.ToString() == question.Answer.Id)?["value"]?.ToString() is not { Length: > 0 } value) continue;
                        question.Answer.Value = value;
                        question.IsDraft = true;
                        drafted++;
                    }
                    return Task.FromResult(drafted);
                }
                review.Message = "Waiting for your answers…";
                RefreshReviews();
                var answered = await (AutoApplyQuestionsHandler ?? ((items, cancel) => Task.FromResult(new AutoApplyQuestionsWindow(items,
                    () => SaveReusableAnswersAsync([.. items], owner, cancel), DraftAsync, cancel) { Owner = this }.ShowDialog() == true)))(questions, token);
                CheckAutoApply(owner, token);
                // "Leave unfinished in Review" keeps the form as it is.
                if (!answered) break;
                // The answers reach the next plan through ApplyBatchAnswers.
                if (!popupAnswers.TryGetValue(job.Id, out var given)) popupAnswers[job.Id] = given = new(StringComparer.Ordinal);
                foreach (var question in questions)
                {
                    answeredQuestionKeys.Add(question.Key);
                    if (question.Accepted() is { } value) given[AutoApplyPolicy.Normalize(question.Answer.Label)] = value;
                }
            }
            // The filled form is observed again and judged by the program's rule for a page ready
            // to submit: a verified final step with nothing missing.
            tab = automationTab ?? throw new OperationCanceledException();
            page = await ObserveApplicationAsync(tab, token);
            CheckAutoPage(page, owner, token);
            review.Missing = (page.Snapshot["missing"] as JsonArray ?? []).Select(label => label?.ToString() ?? "").ToArray();
            try
            {
                AutoApplyPolicy.ParseAction("""{"kind":"done","review_status":"ready"}""", page.Snapshot);
                review.Ready = review.HistoryVerified;
                review.Message = review.Ready
                    ? "Ready for you to review and submit."
                    : "Check that the form lists your work history and education, then submit it yourself.";
            }
            catch (InvalidOperationException error)
            {
                review.Message = review.Missing.Length > 0
                    ? "Answer the remaining required fields: " + string.Join(", ", review.Missing) + "."
                    : error.Message;
            }
        }
        catch (OperationCanceledException)
        {
            review.Message = "Auto Apply stopped before this application was ready.";
            throw;
        }
        catch (Exception error)
        {
            review.Message = error.Message;
        }
        finally
        {
            // The review points at the tab and page it was left on, so Open can show them.
            if (automationTab is { } last)
            {
                review.TabId = last.Id;
                review.Url = last.View.Source?.AbsoluteUri ?? "";
            }
            automationTab = null;
            // A review marked applied meanwhile stays applied.
            if (review.State != "applied") review.State = review.Ready ? "ready" : "needs_attention";
            await RecordAutomationEventAsync(job, review, "stop", new { reason = AutoApplyPolicy.StopReason(review) }, CancellationToken.None);
            RefreshReviews();
        }
        return review.Ready;
    }
}
