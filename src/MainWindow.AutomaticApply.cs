using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace Evrovia.Windows;

public partial class MainWindow
{
    private async Task ScanFormAsync()
    {
        // Pending answer edits are flushed before the plan is reset, so edits in progress are
        // handled before their rows are cleared.
        await FlushAnswerEditsAsync();
        await EnsureBrowserAsync();
        ShowBrowser();
        ResetPlan();
        if(browserLoading)throw new InvalidOperationException("Wait for the application page to finish loading, then scan again.");
        string? page=browser.Source?.AbsoluteUri;
        if(page is null)throw new InvalidOperationException("Open an application form first.");
        long revision=navigationRevision;
        if(ManualOnly(WebUri(page)))throw new InvalidOperationException("This site requires you to complete the application manually.");
        string scanId=JsonSerializer.Serialize(Guid.NewGuid().ToString("N"));
        // Each scan gets a fresh id, serialized as a quoted JS string. A result from an earlier
        // scan that resolves late fails the id check and is never stored.
        await browser.ExecuteScriptAsync($"window.__evroviaScanRun={scanId}; window.__evroviaScanResult=null; Promise.resolve({Script("scan")}).then(fields => {{if(window.__evroviaScanRun==={scanId}) window.__evroviaScanResult={{fields,unlabeledRequired:window.__evroviaUnlabeledRequired}};}}, error => {{if(window.__evroviaScanRun==={scanId}) window.__evroviaScanResult={{error:String(error)}};}});");
        JsonArray? fields=null;
        bool hasUnlabeledRequired=false;
        // Polls every 50 ms for up to 45 seconds.
        for(DateTime deadline=DateTime.UtcNow.AddSeconds(45);DateTime.UtcNow<=deadline;await Task.Delay(50)){
            // Abandon the scan if the page navigated or its URL changed, because field ids would
            // no longer match the page.
            if(revision!=navigationRevision||browser.Source?.AbsoluteUri!=page)throw new InvalidOperationException("The page changed. Scan the new form again.");
            JsonNode? message=JsonNode.Parse(await browser.ExecuteScriptAsync($"window.__evroviaScanRun==={scanId} ? window.__evroviaScanResult : null"));
            if(message?["error"]!=null)throw new InvalidOperationException("Could not read this form. Open the application and scan again.");
            fields=message?["fields"]?.AsArray();
            if(fields!=null){hasUnlabeledRequired=message?["unlabeledRequired"]?.GetValue<bool>()==true;break;}
        }
        // Clearing the run id stops a scan that finishes after the timeout from storing a result.
        if(fields==null){await browser.ExecuteScriptAsync($"if(window.__evroviaScanRun==={scanId}) window.__evroviaScanRun=null;");throw new InvalidOperationException("Scanning timed out. Open the form and try again.");}
        if(fields.Count==0)throw new InvalidOperationException(hasUnlabeledRequired?"Complete the unlabeled required field directly on the employer’s form.":"No supported application fields are visible. Open the application form and try again.");
        JsonNode result=await cloud.CallAsync("v1/application-plan",new{job_id=(JobsGrid.SelectedItem as JobRow)?.Id,fields});
        // The cloud call awaits, so the page may have changed meanwhile. Check again before
        // building rows for it.
        if(revision!=navigationRevision||browser.Source?.AbsoluteUri!=page)throw new InvalidOperationException("The page changed. Scan the new form again.");
        // Fields without an id are skipped. A duplicate id makes ToDictionary throw.
        var fieldsById=fields.Where(field=>field?["id"]!=null).ToDictionary(field=>field!["id"]!.ToString(),FieldOptions,StringComparer.Ordinal);
        foreach(JsonNode? answer in result["plan"]?["planned"]?.AsArray()??[])if(answer!=null){
            string id=answer["id"]!.ToString();
            AnswerOption[] options=fieldsById.GetValueOrDefault(id)??[];
            Plan.Add(new AnswerRow{Id=id,Label=answer["label"]!.ToString(),Value=ChoiceValue(answer["value"]?.ToString()??"",options),Type=answer["type"]?.ToString()??"text",Options=options});
        }
        JsonArray manual=result["plan"]?["manual"]?.AsArray()??[];
        // Password, file and hidden fields are never listed. Other manual fields are added
        // unticked.
        foreach(JsonNode? manualField in manual.Where(x=>x!=null&&x["type"]?.ToString()is not("password"or"file"or"hidden"))){
            string id=manualField!["id"]!.ToString();
            AnswerOption[] options=fieldsById.GetValueOrDefault(id)??[];
            Plan.Add(new AnswerRow{Id=id,Label=manualField["label"]!.ToString(),Type=manualField["type"]?.ToString()??"text",Options=options,Include=false});
        }
        scannedUrl=page;PlanPanel.Visibility=Visibility.Visible;InspectorTabs.SelectedIndex=0;
        if(localWorkspace.AutoAcceptCheckboxes)foreach(AnswerRow row in Plan.Where(ApplicationCheckboxPolicy.Eligible)){
            JsonNode? source=fields.FirstOrDefault(field=>field?["id"]?.ToString()==row.Id);
            JsonNode? issue=manual.FirstOrDefault(field=>field?["id"]?.ToString()==row.Id);
            // Auto-accept only when the field is outside a history section and the manual reason
            // does not mention verification, captcha or a security challenge.
            if(source?["history_section"]==null&&!System.Text.RegularExpressions.Regex.IsMatch(issue?["reason"]?.ToString()??"","verification|captcha|security challenge",System.Text.RegularExpressions.RegexOptions.IgnoreCase)){row.Value="Yes";row.Include=true;}
        }
        // Handlers are attached after auto-accept, so setting "Yes" above does not raise
        // PlanAnswerChanged.
        foreach(AnswerRow row in Plan)row.PropertyChanged+=PlanAnswerChanged;
        ScanButtonLabel.Text="Scan again";FormStatus.Text="Review the answers below, then fill approved fields.";ApplicationScroll.ScrollToTop();UpdateFormActions();
        // The manual count also includes the password, file and hidden fields that were left out
        // of the list.
        PlanInfo.Text=$"{Plan.Count} questions to review. {manual.Count} fields need your attention. Uncheck any answer you do not want to fill.";
        if(hasUnlabeledRequired)FormStatus.Text+=" Complete the unlabeled required field directly on the employer’s form.";
        StatusText.Text=hasUnlabeledRequired?"Complete the unlabeled required field directly on the employer’s form.":"Review the answers, then choose Fill approved fields.";
        RecordTourEvent("scanned",(JobsGrid.SelectedItem as JobRow)?.Id);
    }
}
