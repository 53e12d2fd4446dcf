/*
 * Drives the form-flow page scripts in headless Chromium through the shared fixture and checks the
 * JSON each one returns. Each test loads HTML into a fresh page and then calls the helpers below.
 * ObserveAsync and AttachAsync run a script once and parse its completion value. ScanAsync and
 * FillAsync go through RunPromiseAsync, which waits for the script's promise to settle and throws
 * if it rejects; before scanning, ScanAsync sets __evroviaAutomaticCheckboxes to false. A scan
 * must come before a fill, because fill answers name fields by the ids the scan assigned, and the
 * tests look those ids up by label. Several tests call a script twice on one page to show that its
 * result is stable, or that the second call sees what the first left behind.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PuppeteerSharp;

namespace Evrovia.Windows.Tests.PageScripts;

/// <summary>The form-flow scripts: automation-observe, automation-scan, automation-fill and attach-resume.</summary>
[Collection(nameof(Chromium))]
public class FormScriptTests(Chromium chromium)
{
    /// <summary>
    /// Holds one field of each kind the scan types: text, email, select, a radio group in a
    /// fieldset, checkbox, file, and a combobox whose listbox stays hidden until it is shown. The
    /// inline onclick copies a clicked option's text into the city input and hides the list again.
    /// The tests expect Full name, through its asterisk, and Email, through its required attribute,
    /// to be the required fields that are reported missing. They expect the heading before Company
    /// to be reported as its history section.
    /// </summary>
    const string Form = """
        <form>
          <label for=name>Full name *</label><input id=name>
          <label for=email>Email</label><input id=email type=email required>
          <label for=country>Country</label>
          <select id=country><option value="">Choose</option><option value=us>United States</option><option value=de>Germany</option></select>
          <fieldset><legend>Are you authorized to work?</legend>
            <label><input type=radio name=auth value=yes> Yes</label><label><input type=radio name=auth value=no> No</label></fieldset>
          <label><input type=checkbox id=terms> I agree to the terms</label>
          <label for=resume>Resume/CV</label><input type=file id=resume>
          <h3>Work Experience</h3><label for=company>Company</label><input id=company>
          <label for=city>City</label><input id=city role=combobox aria-controls=cities>
          <ul id=cities role=listbox hidden onclick="city.value=event.target.textContent; this.hidden=true">
            <li role=option>Berlin</li><li role=option>Paris</li></ul>
          <button type=submit>Submit application</button>
        </form>
        """;

    /// <summary>
    /// A minimal byte sequence with a PDF header and end marker. Document hashes and base64-encodes
    /// it, and the attach tests compare the attached file's size with its length.
    /// </summary>
    static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<<>>endobj\n%%EOF\n");

    /// <summary>
    /// Scripts run through ExecuteAsync return JSON text. A "null" or non-object completion makes
    /// the null-forgiving access or AsObject throw, which fails the test.
    /// </summary>
    static JsonObject Parse(string json) => JsonNode.Parse(json)!.AsObject();
    /// <summary>
    /// Runs automation-observe as a plain script, so it only works if its completion value is a
    /// synchronous object; a promise would not be awaited on this path.
    /// </summary>
    static async Task<JsonObject> ObserveAsync(IFrame frame) => Parse(await Chromium.ExecuteAsync(frame, Chromium.Script("automation-observe")));
    // As ScanAutoPageAsync wraps it.
    static async Task<JsonArray> ScanAsync(IFrame frame) =>
        (await Chromium.RunPromiseAsync(frame, "(() => { window.__evroviaAutomaticCheckboxes=false; return " + Chromium.Script("automation-scan") + "; })()")).AsArray();
    /// <summary>
    /// Puts the answers into the script's __ANSWERS__ placeholder as JSON and runs it with fill
    /// set, so the result is read from __evroviaFillResult and not from the scan's slot. The
    /// property names of an anonymous object become the JSON keys of each answer.
    /// </summary>
    static async Task<JsonObject> FillAsync(IFrame frame, object answers) =>
        (await Chromium.RunPromiseAsync(frame, Chromium.Script("automation-fill").Replace("__ANSWERS__", JsonSerializer.Serialize(answers)), fill: true)).AsObject();
    /// <summary>
    /// Puts the request object into __DOCUMENT__ and runs attach-resume synchronously. The tests
    /// pass one of three things: a full Document, an offerOnly request that lists upload fields, or
    /// a chosenId that names one of those listed fields.
    /// </summary>
    static async Task<JsonObject> AttachAsync(IFrame frame, object document) =>
        Parse(await Chromium.ExecuteAsync(frame, Chromium.Script("attach-resume").Replace("__DOCUMENT__", JsonSerializer.Serialize(document))));
    /// <summary>
    /// Builds the attach request. It holds the PDF bytes as base64 and their SHA-256 as upper-case
    /// hex, from Convert.ToHexString. previousResumes lists earlier file names, and the replacement
    /// test compares them with the file a page already shows.
    /// </summary>
    static object Document(string filename, params string[] previousResumes) => new
    {
        snapshot = "about:blank", filename, sha256 = Convert.ToHexString(SHA256.HashData(Pdf)), previousResumes, content = Convert.ToBase64String(Pdf),
    };
    /// <summary>
    /// Finds a scanned field's id by its exact label. Single throws when no field, or more than one
    /// field, has that label, so a change in the scan's labels fails the test at this point.
    /// </summary>
    static string Id(JsonArray fields, string label) => fields.Single(f => f!["label"]!.ToString() == label)!["id"]!.ToString();
    /// <summary>
    /// Turns a JSON array of strings into a C# array so xUnit can compare it. A missing property
    /// throws on the null-forgiving access.
    /// </summary>
    static string[] Strings(JsonNode? array) => array!.AsArray().Select(x => x!.ToString()).ToArray();

    [Fact]
    public async Task Observe_and_scan_report_the_form_with_stable_ids()
    {
        // Each test gets its own page from the shared browser, so script state left on window does
        // not carry over between tests.
        var page = await chromium.PageAsync(Form);
        var first = await ObserveAsync(page.MainFrame);
        // Eight fields: name, email, country, the radio pair counted once as a group, terms,
        // resume, company and city. The submit button and the listbox options are not counted.
        Assert.Equal(8, first["fieldCount"]!.GetValue<int>());
        Assert.True(first["hasForm"]!.GetValue<bool>());
        Assert.True(first["final"]!.GetValue<bool>());
        Assert.False(first["unlabeledRequired"]!.GetValue<bool>());
        // Blocked is an empty string, not null, when nothing stands in the way. Compare the
        // password form below, where it names a sign-in.
        Assert.Equal("", first["blocked"]!.ToString());
        // Both fields are empty, and the asterisk is dropped from the reported label.
        Assert.Equal(new[] { "Full name", "Email" }, Strings(first["missing"]));
        // Of the observed controls, the submit button is the one marked final.
        Assert.True(first["controls"]!.AsArray().Single(c => c!["label"]!.ToString() == "Submit application")!["final"]!.GetValue<bool>());
        // Two observations of an unchanged page give identical controls JSON, so control order and
        // ids do not drift between runs.
        Assert.Equal(first["controls"]!.ToJsonString(), (await ObserveAsync(page.MainFrame))["controls"]!.ToJsonString());

        var fields = await ScanAsync(page.MainFrame);
        // Eight distinct ids for eight fields: no two scanned fields share an id.
        Assert.Equal(8, fields.Select(f => f!["id"]!.ToString()).Distinct().Count());
        // ToDictionary throws on a repeated key, so this line also checks that every label is
        // unique.
        var byLabel = fields.ToDictionary(f => f!["label"]!.ToString(), f => f!.AsObject());
        Assert.True(byLabel["Full name"]["required"]!.GetValue<bool>());
        Assert.Equal("email", byLabel["Email"]["type"]!.ToString());
        // The Choose option, whose value is empty, is left out of the options.
        Assert.Equal("""[{"label":"United States","value":"us"},{"label":"Germany","value":"de"}]""", byLabel["Country"]["options"]!.ToJsonString());
        Assert.Equal("radio-group", byLabel["Are you authorized to work?"]["type"]!.ToString());
        Assert.Equal("""[{"label":"Yes","value":"yes"},{"label":"No","value":"no"}]""", byLabel["Are you authorized to work?"]["options"]!.ToJsonString());
        Assert.Equal("checkbox", byLabel["I agree to the terms"]["type"]!.ToString());
        Assert.Equal("file", byLabel["Resume/CV"]["type"]!.ToString());
        Assert.Equal("combobox", byLabel["City"]["type"]!.ToString());
        // A field after the Work Experience heading records that heading. A field before it has no
        // historySection property at all, so the index gives null.
        Assert.Equal("Work Experience", byLabel["Company"]["historySection"]!.ToString());
        Assert.Null(byLabel["Full name"]["historySection"]);
        // Every radio of the group carries the group's id, and a second scan keeps the ids.
        Assert.Equal(2, await page.EvaluateExpressionAsync<int>($"document.querySelectorAll('[data-evrovia-field=\"{Id(fields, "Are you authorized to work?")}\"]').length"));
        Assert.Equal(fields.ToJsonString(), (await ScanAsync(page.MainFrame)).ToJsonString());
        // The observed controls now name the scanned field they are.
        Assert.Contains((await ObserveAsync(page.MainFrame))["controls"]!.AsArray(), c => c!["field_id"]?.ToString() == Id(fields, "Company"));

        // A list button reads by its text; a custom control still showing its placeholder is unanswered.
        var custom = await chromium.PageAsync("""
            <label id=hear>How Did You Hear About Us? *</label><button type=button aria-haspopup=listbox aria-labelledby=hear>LinkedIn</button>
            <label id=pay>Pay frequency</label><div role=combobox aria-required=true aria-labelledby=pay>Select One</div>
            """);
        // Both custom controls are marked required, the first by its asterisk and the second by
        // aria-required, so only the answering separates them in the missing list.
        Assert.Equal(new[] { "Pay frequency" }, Strings((await ObserveAsync(custom.MainFrame))["missing"]));
    }

    [Fact]
    public async Task A_form_in_a_frame_is_found_there()
    {
        // The form exists only inside a srcdoc iframe.
        var page = await chromium.PageAsync("""<h1>Careers</h1><iframe srcdoc="<form><label for=p>Phone</label><input id=p type=tel></form>"></iframe>""");
        // The scripts look only at the frame they run in, so the main frame reports no fields.
        Assert.Equal(0, (await ObserveAsync(page.MainFrame))["fieldCount"]!.GetValue<int>());
        // Puppeteer's Frames includes the main frame, so the filter leaves exactly the one child
        // frame.
        var frame = page.Frames.Single(f => f != page.MainFrame);
        var observed = await ObserveAsync(frame);
        Assert.Equal(1, observed["fieldCount"]!.GetValue<int>());
        // The frame reports its own srcdoc address and not the address of the parent page.
        Assert.StartsWith("about:srcdoc", observed["url"]!.ToString());
        var fields = await ScanAsync(frame);
        Assert.Equal("Phone", Assert.Single(fields)!["label"]!.ToString());
        // The answer uses an id from this frame's own scan. The ids and the result slot live on
        // that frame's window.
        var result = await FillAsync(frame, new[] { new { id = fields[0]!["id"]!.ToString(), value = "555 0100", type = "tel" } });
        Assert.Equal(1, result["filled"]!.GetValue<int>());
        Assert.Equal("555 0100", await frame.EvaluateExpressionAsync<string>("document.getElementById('p').value"));
    }

    [Fact]
    public async Task Empty_and_unlabeled_forms_give_what_the_app_checks()
    {
        // A closed-posting page with no inputs. Each script returns an empty result shape here
        // rather than throwing.
        var closed = await chromium.PageAsync("<p>This job is no longer available.</p>");
        var observed = await ObserveAsync(closed.MainFrame);
        Assert.Equal(0, observed["fieldCount"]!.GetValue<int>());
        Assert.False(observed["hasForm"]!.GetValue<bool>());
        // The observation carries the page's visible text as well as its counts.
        Assert.Contains("no longer available", observed["text"]!.ToString());
        // Even a page with no form gets a non-empty observation id.
        Assert.False(string.IsNullOrEmpty(observed["id"]?.ToString()));
        Assert.Empty(await ScanAsync(closed.MainFrame));
        // The exact JSON pins the empty fill result, including the order of its properties.
        Assert.Equal("""{"filled":0,"skipped":[],"nativeChoices":[]}""", (await FillAsync(closed.MainFrame, Array.Empty<object>())).ToJsonString());
        Assert.False((await AttachAsync(closed.MainFrame, Document("cv.pdf")))["attached"]!.GetValue<bool>());
        // offerOnly asks only for the list of upload candidates, and with no file input that list
        // is empty.
        Assert.Empty((await AttachAsync(closed.MainFrame, new { snapshot = "about:blank", offerOnly = true }))["fields"]!.AsArray());

        // A required input with no label, next to a password input.
        var unlabeled = await chromium.PageAsync("<form><input required><input type=password></form>");
        observed = await ObserveAsync(unlabeled.MainFrame);
        Assert.True(observed["unlabeledRequired"]!.GetValue<bool>());
        Assert.Contains("Sign in", observed["blocked"]!.ToString());
        // The scan gives no fields for unlabeled inputs, even though observe flags the required
        // one.
        Assert.Empty(await ScanAsync(unlabeled.MainFrame));
    }

    [Fact]
    public async Task Fill_sets_the_answers_and_lists_what_it_skipped()
    {
        var page = await chromium.PageAsync(Form);
        var fields = await ScanAsync(page.MainFrame);
        var city = Id(fields, "City");
        // The answers mix fields that can be filled with four the test expects to be skipped: an
        // empty value, a file input, an id no scan produced, and a combobox whose list is still
        // hidden.
        var result = await FillAsync(page.MainFrame, new object[]
        {
            new { id = Id(fields, "Full name"), value = "Ada Lovelace", type = "text", options = Array.Empty<object>() },
            new { id = Id(fields, "Country"), value = "de", type = "select", options = new[] { new { label = "Germany", value = "de" } } },
            new { id = Id(fields, "Are you authorized to work?"), value = "No", type = "radio-group", options = Array.Empty<object>() },
            new { id = Id(fields, "I agree to the terms"), value = "Yes", type = "checkbox", options = Array.Empty<object>() },
            new { id = Id(fields, "Email"), value = "", type = "email", options = Array.Empty<object>() },
            new { id = Id(fields, "Resume/CV"), value = "cv.pdf", type = "file", options = Array.Empty<object>() },
            new { id = "field-999", value = "x", type = "text", options = Array.Empty<object>() },
            new { id = city, value = "Paris", type = "combobox", options = Array.Empty<object>() },
        });
        // Four fields are filled: name, country, the radio group and the checkbox.
        Assert.Equal(4, result["filled"]!.GetValue<int>());
        // The skipped ids come back in the same order as the answers.
        Assert.Equal(new[] { Id(fields, "Email"), Id(fields, "Resume/CV"), "field-999", city }, Strings(result["skipped"]));
        // Of the skipped fields, only the hidden-list combobox also appears in nativeChoices.
        Assert.Equal(city, Assert.Single(result["nativeChoices"]!.AsArray())!["id"]!.ToString());
        // The radio answer "No" matched the option labelled No and checked the radio whose value
        // is no. The checkbox answer "Yes" checked the box.
        Assert.Equal("Ada Lovelace|de|no|true", await page.EvaluateExpressionAsync<string>(
            "[document.getElementById('name').value, country.value, document.querySelector('[name=auth]:checked').value, terms.checked].join('|')"));

        // Once the app has opened the list, filling that answer again picks the option.
        await page.EvaluateExpressionAsync("cities.hidden = false");
        // This answer has no options property, so the combobox fill works without one.
        result = await FillAsync(page.MainFrame, new[] { new { id = city, value = "Paris", type = "combobox" } });
        Assert.Equal(1, result["filled"]!.GetValue<int>());
        Assert.Equal("Paris", await page.EvaluateExpressionAsync<string>("city.value"));

        // A list button confirms the chosen option by its text when the option keeps no aria-selected.
        var custom = await chromium.PageAsync("""
            <label id=hear>How Did You Hear About Us?</label><button type=button id=source aria-haspopup=listbox aria-labelledby=hear aria-controls=sources>Select…</button>
            <ul id=sources role=listbox onclick="source.textContent=event.target.textContent"><li role=option>Referral</li><li role=option>LinkedIn</li></ul>
            """);
        // The button that opens the list is the page's only scanned field.
        var hear = Assert.Single(await ScanAsync(custom.MainFrame))!["id"]!.ToString();
        // The option's onclick rewrites only the button's text, and filled is still 1.
        Assert.Equal(1, (await FillAsync(custom.MainFrame, new[] { new { id = hear, value = "LinkedIn", type = "combobox" } }))["filled"]!.GetValue<int>());
    }

    [Fact]
    public async Task A_fill_stops_once_a_newer_run_takes_over()
    {
        // Picking the option starts a newer run while this one waits for the list to settle.
        var page = await chromium.PageAsync("""
            <label for=city>City</label><input id=city role=combobox aria-controls=list>
            <ul id=list role=listbox><li role=option onclick="window.__evroviaScanRun='newer'">Paris</li></ul>
            <label for=name>Name</label><input id=name>
            """);
        var fields = await ScanAsync(page.MainFrame);
        // Clicking Paris sets __evroviaScanRun to a value other than the one RunPromiseAsync wrote
        // for this run. The fill then rejects, and RunPromiseAsync rethrows the rejection text as
        // InvalidOperationException.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => FillAsync(page.MainFrame, new[]
        {
            new { id = Id(fields, "City"), value = "Paris" },
            new { id = Id(fields, "Name"), value = "Ada" },
        }));
        // The rejection message names the newer run.
        Assert.Contains("newer", error.Message);
        // Name comes after City in the answers and stays empty, so the fill stopped before it
        // reached Name.
        Assert.Equal("", await page.EvaluateExpressionAsync<string>("document.getElementById('name').value"));
    }

    [Fact]
    public async Task Attach_resume_attaches_to_the_resume_field_once()
    {
        // Two file inputs. Only the one labelled Resume/CV should get the file, and its onchange
        // counts change events in window.changes.
        var page = await chromium.PageAsync("""
            <label for=letter>Cover letter</label><input type=file id=letter>
            <label for=cv>Resume/CV</label><input type=file id=cv onchange="window.changes=(window.changes||0)+1">
            """);
        Assert.True((await AttachAsync(page.MainFrame, Document("Ada Resume.pdf")))["attached"]!.GetValue<bool>());
        // A second attach with the same document still reports attached.
        Assert.True((await AttachAsync(page.MainFrame, Document("Ada Resume.pdf")))["attached"]!.GetValue<bool>());
        // The file carries the document's name, the PDF's byte length and the application/pdf
        // type. The cover-letter input stays empty, and changes of 1 shows that the second call
        // did not set the file again.
        Assert.Equal($"Ada Resume.pdf|{Pdf.Length}|application/pdf|0|1", await page.EvaluateExpressionAsync<string>(
            "[cv.files[0].name, cv.files[0].size, cv.files[0].type, letter.files.length, window.changes].join('|')"));
    }

    [Fact]
    public async Task Attach_resume_offers_candidates_when_no_field_says_resume()
    {
        // Neither label mentions a résumé.
        var page = await chromium.PageAsync("""
            <label for=a>Attachment 1</label><input type=file id=a><label for=b>Attachment 2</label><input type=file id=b>
            """);
        var result = await AttachAsync(page.MainFrame, Document("cv.pdf"));
        Assert.False(result["attached"]!.GetValue<bool>());
        // With no résumé field, the result is not attached and has no reason, unlike the pending
        // states in the next test.
        Assert.Null(result["reason"]);
        var fields = (await AttachAsync(page.MainFrame, new { snapshot = "about:blank", offerOnly = true }))["fields"]!.AsArray();
        Assert.Equal(new[] { "Attachment 1", "Attachment 2" }, fields.Select(f => f!["label"]!.ToString()));
        // Each candidate id is upload- followed by 1 to 80 letters, digits or hyphens.
        Assert.All(fields, f => Assert.Matches("^upload-[A-Za-z0-9-]{1,80}$", f!["id"]!.ToString()));
        // This request names one listed id and its label, and carries no sha256 or
        // previousResumes.
        var chosen = new { snapshot = "about:blank", filename = "cv.pdf", content = Convert.ToBase64String(Pdf), chosenId = fields[1]!["id"]!.ToString(), label = "Attachment 2" };
        Assert.True((await AttachAsync(page.MainFrame, chosen))["attached"]!.GetValue<bool>());
        // Only the chosen second input receives the file.
        Assert.Equal("0|cv.pdf", await page.EvaluateExpressionAsync<string>("a.files.length + '|' + b.files[0].name"));
    }

    [Fact]
    public async Task Attach_resume_reports_existing_and_pending_uploads()
    {
        // An upload field that already shows a file name, with a Remove button that deletes the
        // shown name.
        const string existing = """
            <div><label for=cv>Resume</label><input type=file id=cv>
              <span id=old>old_cv.pdf <button type=button onclick="old.remove()">Remove</button></span></div>
            """;
        var page = await chromium.PageAsync(existing);
        // No earlier names are given, so the shown file is reported for review and no file is set.
        Assert.Equal("existing_resume_needs_review", (await AttachAsync(page.MainFrame, Document("new.pdf")))["reason"]!.ToString());
        Assert.Equal(0, await page.EvaluateExpressionAsync<int>("cv.files.length"));

        // An earlier résumé of the user's is removed first, then replaced.
        Assert.Equal("replacement_pending", (await AttachAsync(page.MainFrame, Document("new.pdf", "OLD_CV.pdf")))["reason"]!.ToString());
        // OLD_CV.pdf differs from the shown old_cv.pdf only in case, yet it turns the review
        // result into replacement_pending. The repeat call then attaches.
        Assert.True((await AttachAsync(page.MainFrame, Document("new.pdf", "OLD_CV.pdf")))["attached"]!.GetValue<bool>());

        // A page that takes the file and shows its name later is waited for, not uploaded to twice.
        page = await chromium.PageAsync("""
            <div><label for=cv>Resume</label><input type=file id=cv><span id=shown></span></div>
            <script>cv.onchange = () => { window.changes = (window.changes || 0) + 1; const name = cv.files[0].name; cv.value = ''; setTimeout(() => shown.textContent = name, 100); };</script>
            """);
        // The page clears the input on change and shows the name only after a timeout, so right
        // after the file is set nothing on the page confirms it.
        Assert.Equal("upload_acknowledgement_pending", (await AttachAsync(page.MainFrame, Document("new.pdf")))["reason"]!.ToString());
        // A second call inside that timeout reports the same pending state, and the changes count
        // at the end shows it did not set the file again.
        Assert.Equal("upload_acknowledgement_pending", (await AttachAsync(page.MainFrame, Document("new.pdf")))["reason"]!.ToString());
        // Waits longer than the page's 100 ms timeout, so the name is shown by the next call.
        await Task.Delay(300);
        Assert.True((await AttachAsync(page.MainFrame, Document("new.pdf")))["attached"]!.GetValue<bool>());
        // One change event across three attach calls: the file was set only once.
        Assert.Equal(1, await page.EvaluateExpressionAsync<int>("window.changes"));
    }
}
