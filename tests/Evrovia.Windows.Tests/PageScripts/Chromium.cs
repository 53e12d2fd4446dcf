using System.Text.Json;
using System.Text.Json.Nodes;
using PuppeteerSharp;

namespace Evrovia.Windows.Tests.PageScripts;

/// <summary>
/// Runs the program's page scripts (src/Scripts/*.js) in Debian's Chromium the way WebView2 runs
/// them: ExecuteAsync as ExecuteScriptAsync does, RunPromiseAsync as the app's promise runner does.
/// </summary>
public sealed class Chromium : IAsyncLifetime
{
    IBrowser? browser;

    public async Task InitializeAsync() => browser = await Puppeteer.LaunchAsync(new LaunchOptions
    {
        ExecutablePath = Environment.GetEnvironmentVariable("CHROMIUM_PATH") ?? "/usr/bin/chromium",
        Headless = true,
        Args = ["--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync"],
    });

    public async Task DisposeAsync() { if (browser is not null) await browser.CloseAsync(); }

    /// <summary>A new page showing the given HTML (frames may use srcdoc).</summary>
    public async Task<IPage> PageAsync(string html)
    {
        var page = await browser!.NewPageAsync();
        await page.SetContentAsync(html);
        return page;
    }

    public static string Script(string name)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "Evrovia.sln"))) dir = dir.Parent;
        return File.ReadAllText(Path.Combine(dir.FullName, "src", "Scripts", name + ".js"));
    }

    /// <summary>
    /// As CoreWebView2.ExecuteScriptAsync: the script's completion value, JSON-encoded; undefined,
    /// an unencodable value or a thrown error give "null", and a promise is not awaited.
    /// </summary>
    public static Task<string> ExecuteAsync(IFrame frame, string script) =>
        frame.EvaluateExpressionAsync<string>(
            "(()=>{try{const v=(0,eval)(" + JsonSerializer.Serialize(script) + ");return v===undefined?'null':(JSON.stringify(v)??'null');}catch(e){return 'null';}})()");

    /// <summary>
    /// As the app's promise runner: the expression runs inside Promise.resolve(...) with
    /// __RUN_KEY__ replaced, and the result or error is read back from the page's slot.
    /// </summary>
    public static async Task<JsonNode> RunPromiseAsync(IFrame frame, string expression, bool fill = false, int seconds = 20)
    {
        var quoted = JsonSerializer.Serialize(Guid.NewGuid().ToString("N"));
        var name = fill ? "__evroviaFillResult" : "__evroviaAutoResult";
        expression = expression.Replace("__RUN_KEY__", quoted, StringComparison.Ordinal);
        await ExecuteAsync(frame, $"window.{name}={{key:{quoted}}}; window.__evroviaScanRun={quoted}; Promise.resolve({expression}).then(result=>{{if(window.{name}?.key==={quoted}) window.{name}.result=result;}},error=>{{if(window.{name}?.key==={quoted}) window.{name}.error=String(error);}});");
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            var envelope = JsonNode.Parse(await ExecuteAsync(frame, $"window.{name}?.key==={quoted} ? window.{name} : null"));
            if (envelope?["error"] is { } error) throw new InvalidOperationException(error.ToString());
            if (envelope?["result"] is { } value) return value;
            await Task.Delay(60);
        }
        throw new TimeoutException("The page script did not settle.");
    }
}

[CollectionDefinition(nameof(Chromium))]
public sealed class ChromiumCollection : ICollectionFixture<Chromium>;
