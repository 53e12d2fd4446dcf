/*
 * Runs the page scripts that drive auto-apply inside a shared headless Chromium fixture, against
 * small static pages. The helpers build each script's input the same way the app does: Act clicks
 * a control by its data-evrovia-control id, Options drives automation-options, and Choice drives
 * automation-choice. The option and choice tests depend on call order: inspect-options focuses the
 * field, a real key press then opens or moves it, read or select follows, and end-options restores
 * focus and state. The last test feeds a work and education history to the coverage script and
 * checks how many entries each page shows.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PuppeteerSharp;

namespace Evrovia.Windows.Tests.PageScripts;

/// <summary>
/// The collection shares one Chromium instance across these tests; each test opens a fresh page.
/// </summary>
[Collection(nameof(Chromium))]
public class AutoApplyScriptTests(Chromium chromium)
{
    /// <summary>
    /// The Apply button carries control id c1, and clicking it unhides the form; the assertions
    /// read that hidden flag to tell whether a click happened.
    /// </summary>
    const string JobPage = """
        <h1>Engineer</h1>
        <button data-evrovia-control="c1" onclick="document.getElementById('form').hidden=false">Apply</button>
        <form id="form" hidden><input name="first"></form>
        """;

    // A custom drop-down that opens on ArrowDown, closes on Escape and takes a clicked option;
    // a native select; and a text field.
    const string ChoicePage = """
        <div role="combobox" tabindex="0" aria-controls="list" data-evrovia-field="country">Select…</div>
        <ul role="listbox" id="list" hidden><li role="option">Canada</li><li role="option">France</li></ul>
        <select data-evrovia-field="size"><option value="">Choose</option><option value="s">Small</option><option value="l">Large</option></select>
        <input data-evrovia-field="name">
        <script>
          const box = document.querySelector('[role=combobox]'), list = document.getElementById('list');
          box.addEventListener('keydown', e => { if (e.key === 'ArrowDown') list.hidden = false; if (e.key === 'Escape') list.hidden = true; });
          list.addEventListener('click', e => { box.textContent = e.target.textContent; list.hidden = true; });
        </script>
        """;

    /// <summary>
    /// The result is typed as string, so the expressions passed in wrap values with String(...).
    /// </summary>
    static Task<string> Eval(IPage page, string expression) => page.EvaluateExpressionAsync<string>(expression);

    // As ReachWorkdayApplicationAsync (MainWindow.cs) builds the payload.
    static string Act(string? target) => Chromium.Script("automation-act").Replace("__PAYLOAD__", JsonSerializer.Serialize(new
    {
        action = new JsonObject { ["kind"] = "click", ["target"] = target },
        pageReference = "page-1", visited = new JsonArray(), includeTop = false
    }));

    // As ReadActualChoiceOptionsAsync (MainWindow.PageScripts.cs) calls the script.
    static Task<JsonNode> Options(IPage page, string action, string id) => Chromium.RunPromiseAsync(page.MainFrame,
        $"({Chromium.Script("automation-options")})({JsonSerializer.Serialize(action)}, {JsonSerializer.Serialize(id)})");

    // As DispatchStepAsync (MainWindow.AnswerDispatch.cs) builds the payload.
    static async Task<JsonNode> Choice(IPage page, string operation, string id, string? value = null) =>
        JsonNode.Parse(await Chromium.ExecuteAsync(page.MainFrame, Chromium.Script("automation-choice").Replace("__PAYLOAD__",
            JsonSerializer.Serialize(new { operation, answer = new JsonObject { ["id"] = id, ["value"] = value } }))))!;

    [Fact]
    public async Task Act_ClicksTheGivenControl_AndRefusesAMissingOne()
    {
        var page = await chromium.PageAsync(JobPage);
        // An unknown id and a null target both report acted false, and the form stays hidden.
        Assert.False(JsonNode.Parse(await Chromium.ExecuteAsync(page.MainFrame, Act("c9")))!["acted"]!.GetValue<bool>());
        Assert.False(JsonNode.Parse(await Chromium.ExecuteAsync(page.MainFrame, Act(null)))!["acted"]!.GetValue<bool>());
        Assert.Equal("true", await Eval(page, "String(document.getElementById('form').hidden)"));

        Assert.True(JsonNode.Parse(await Chromium.ExecuteAsync(page.MainFrame, Act("c1")))!["acted"]!.GetValue<bool>());
        Assert.Equal("false", await Eval(page, "String(document.getElementById('form').hidden)"));
    }

    [Fact]
    public async Task Options_ReadACustomDropDown_AfterArrowDown_AndCloseIt()
    {
        var page = await chromium.PageAsync(ChoicePage);
        // inspect-options must also focus the field, so the later key press goes to the drop-down.
        Assert.Equal("native-ready", (await Options(page, "inspect-options", "country"))["state"]!.ToString());
        Assert.Equal("country", await Eval(page, "document.activeElement.dataset.evroviaField"));
        // While the list is hidden, reading returns no options.
        Assert.Empty((await Options(page, "read-options", "country")).AsArray());

        await page.Keyboard.PressAsync("ArrowDown");
        var options = (await Options(page, "read-options", "country")).AsArray();
        Assert.Equal(["Canada", "France"], options.Select(o => o!["label"]!.ToString()));
        // Custom options have no value of their own, so the value is the label text.
        Assert.Equal("France", options[1]!["value"]!.ToString());

        await page.Keyboard.PressAsync("Escape");
        // end-options moves focus off the field, leaving it on the body.
        Assert.NotNull(await Options(page, "end-options", "country"));
        Assert.Equal("BODY", await Eval(page, "document.activeElement.tagName"));
    }

    [Fact]
    public async Task Options_ReadANativeSelect_AndPutBackItsChoice()
    {
        var page = await chromium.PageAsync(ChoicePage);
        Assert.Equal("native-ready", (await Options(page, "inspect-options", "size"))["state"]!.ToString());
        await page.Keyboard.PressAsync("ArrowDown");
        // This also shows inspect-options focused the select.
        Assert.Equal("s", await Eval(page, "document.querySelector('select').value")); // the key moved the choice
        var options = (await Options(page, "read-options", "size")).AsArray();
        // The empty placeholder option is listed as well.
        Assert.Equal(["", "s", "l"], options.Select(o => o!["value"]!.ToString()));
        Assert.Equal("Small", options[1]!["label"]!.ToString());

        await page.Keyboard.PressAsync("Escape");
        await Options(page, "end-options", "size");
        // end-options restores the value the select had before inspection, undoing the key press.
        Assert.Equal("", await Eval(page, "document.querySelector('select').value"));
    }

    [Fact]
    public async Task Options_AnswerTheErrorPaths()
    {
        var page = await chromium.PageAsync(ChoicePage);
        // An unknown field id reports "missing", and a plain text input is not treated as a
        // choice.
        Assert.Equal("missing", (await Options(page, "inspect-options", "nowhere"))["state"]!.ToString());
        Assert.NotEqual("native-ready", (await Options(page, "inspect-options", "name"))["state"]!.ToString());
        // Reading or ending an unknown field still answers with an empty array or a node rather
        // than failing.
        Assert.Empty((await Options(page, "read-options", "nowhere")).AsArray());
        Assert.NotNull(await Options(page, "end-options", "nowhere"));
        // An unknown action makes the script reject, which surfaces as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Options(page, "other", "country"));
    }

    [Fact]
    public async Task Choice_OpensSelectsAndVerifiesACustomDropDown()
    {
        var page = await chromium.PageAsync(ChoicePage);
        // select before the list is open reports "closed".
        Assert.Equal("closed", (await Choice(page, "select", "country", "France"))["state"]!.ToString());
        Assert.Equal("native-ready", (await Choice(page, "inspect-options", "country"))["state"]!.ToString());
        await page.Keyboard.PressAsync("ArrowDown");

        // After ArrowDown, select finds the option with "france" despite the lower-case spelling.
        // It returns native-ready with the option's x and y, and the test performs a real mouse
        // click there.
        var ready = await Choice(page, "select", "country", "france");
        Assert.Equal("native-ready", ready["state"]!.ToString());
        // verify stays pending until the click lands.
        Assert.Equal("pending", (await Choice(page, "verify", "country", "France"))["state"]!.ToString());
        await page.Mouse.ClickAsync(ready["x"]!.GetValue<decimal>(), ready["y"]!.GetValue<decimal>());
        await Choice(page, "blur", "country");
        // After the click and blur, the box text matches, so verify reports committed.
        Assert.Equal("committed", (await Choice(page, "verify", "country", "France"))["state"]!.ToString());
        Assert.Equal("closed", (await Choice(page, "end-options", "country"))["state"]!.ToString());
    }

    [Fact]
    public async Task Choice_VerifiesANativeSelect_AndAnswersTheErrorPaths()
    {
        var page = await chromium.PageAsync(ChoicePage);
        Assert.Equal("native-ready", (await Choice(page, "inspect-options", "size"))["state"]!.ToString());
        // On a native select, select does not report native-ready and leaves the value unchanged,
        // so verify is still pending.
        Assert.NotEqual("native-ready", (await Choice(page, "select", "size", "Large"))["state"]!.ToString());
        Assert.Equal("pending", (await Choice(page, "verify", "size", "Large"))["state"]!.ToString());
        // The trailing ", ''" makes the expression return a string for Eval.
        await Eval(page, "document.querySelector('select').value = 'l', ''");
        // verify compares by label, so value 'l' satisfies "Large".
        Assert.Equal("committed", (await Choice(page, "verify", "size", "Large"))["state"]!.ToString());

        Assert.Equal("missing", (await Choice(page, "inspect-options", "nowhere"))["state"]!.ToString());
        Assert.NotEqual("native-ready", (await Choice(page, "inspect-options", "name"))["state"]!.ToString());
    }

    [Fact]
    public async Task HistoryCoverage_CountsTheListedEntries()
    {
        // As CheckHistoryCoverageAsync (MainWindow.HistoryCoverage.cs) builds the payload.
        var payload = JsonSerializer.Serialize(new
        {
            history = new JsonObject
            {
                ["work"] = new JsonArray(new JsonObject { ["title"] = "Engineer", ["company"] = "Acme" },
                    new JsonObject { ["title"] = "Analyst", ["company"] = null }),
                ["education"] = new JsonArray(new JsonObject { ["school"] = "State University", ["degree"] = "BSc" })
            },
            expected = new JsonObject { ["work"] = 2, ["education"] = 1 }
        });
        // Each call loads a fresh page and runs the coverage script with the same payload.
        async Task<JsonNode> Coverage(string html) => JsonNode.Parse(await Chromium.ExecuteAsync(
            (await chromium.PageAsync(html)).MainFrame, Chromium.Script("automation-history-coverage").Replace("__PAYLOAD__", payload)))!;

        var listed = await Coverage("""
            <section><h2>Work Experience</h2><ul>
              <li>Engineer, Acme <ul><li>Built things</li></ul></li><li>Analyst at Globex</li></ul></section>
            <section><h2>Education</h2><fieldset><input value="State University"><input value="BSc"></fieldset></section>
            """);
        Assert.True(listed["required"]!.GetValue<bool>());
        Assert.True(listed["workObserved"]!.GetValue<bool>());
        // The nested "Built things" item is not counted, so two work entries are seen.
        Assert.Equal(2, listed["work"]!["saved"]!.GetValue<int>());
        Assert.True(listed["work"]!["verified"]!.GetValue<bool>());
        // Education is read from input values inside the fieldset.
        Assert.Equal(1, listed["education"]!["saved"]!.GetValue<int>());
        Assert.True(listed["education"]!["verified"]!.GetValue<bool>());

        // A "Work history" heading is also recognised; two entries are counted, but "Chef, Bistro"
        // does not match the history, so verified is false.
        var wrong = await Coverage("<section><h2>Work history</h2><ul><li>Engineer, Acme</li><li>Chef, Bistro</li></ul></section>");
        Assert.Equal(2, wrong["work"]!["saved"]!.GetValue<int>());
        Assert.False(wrong["work"]!["verified"]!.GetValue<bool>());
        // This page has no education section, so educationObserved is false.
        Assert.False(wrong["educationObserved"]!.GetValue<bool>());

        // A page with no history section does not require coverage.
        Assert.False((await Coverage("<form><input name=email></form>"))["required"]!.GetValue<bool>());
    }
}
