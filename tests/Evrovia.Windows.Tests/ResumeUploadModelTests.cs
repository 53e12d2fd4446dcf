/*
 * These tests run ResumeUploadModel.ChooseAsync against an HttpListener on a free loopback port.
 * The constructor points CLM_URL and CLM_ENCODER_URL at it and sends the HttpClient through
 * ToListener; Dispose clears both variables. The listener answers /health and /tokenize as a
 * healthy runtime and records every path. For /v1/systemone it stores the offered choices and
 * replies through the replaceable Answer delegate. The tests cover which upload fields are offered
 * and when the model is never asked. They also cover the 0.75 acceptance share, the probability
 * checks reported by LastResponseWasValid, and that only plain-http loopback addresses are used.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Evrovia.Windows.Tests;

/// <summary>
/// ResumeUploadModel's rules against a model served by a listener on a loopback port inside the
/// test. Every request goes to that listener whatever address the model code chose, so a request
/// the rules should have stopped is seen, and answered.
/// </summary>
public sealed class ResumeUploadModelTests : IDisposable
{
    /// <summary>
    /// Starts listening as soon as it is built, so the URL is live before the environment variables
    /// name it.
    /// </summary>
    readonly LoopbackModel model = new();
    readonly HttpClient transport;

    public ResumeUploadModelTests()
    {
        // ToListener rewrites every request onto model.Url, so an address picked by the code under
        // test still reaches this listener.
        transport = new HttpClient(new ToListener(model.Url));
        // Environment variables are process-wide, so each test instance sets them here and Dispose
        // removes them.
        Environment.SetEnvironmentVariable("CLM_URL", model.Url);
        Environment.SetEnvironmentVariable("CLM_ENCODER_URL", model.Url);
        // The default answer picks upload-1 at 0.8, which meets the 0.75 share.
        model.Answer = Picks("upload-1", 0.8);
    }

    public void Dispose()
    {
        // Setting a variable to null deletes it, so no later test inherits this listener's
        // address.
        Environment.SetEnvironmentVariable("CLM_URL", null);
        Environment.SetEnvironmentVariable("CLM_ENCODER_URL", null);
        transport.Dispose();
        model.Dispose();
    }

    /// <summary>
    /// Each "id|label" string is split at its first '|' only, so a label may itself contain '|'.
    /// </summary>
    static JsonArray Fields(params string[] idAndLabel) =>
        new(idAndLabel.Select(pair => pair.Split('|', 2)).Select(pair => (JsonNode)new JsonObject { ["id"] = pair[0], ["label"] = pair[1] }).ToArray());

    static readonly JsonArray TwoUploads = Fields("upload-1|Resume/CV", "upload-2|Other documents");

    /// <summary>The model picks <paramref name="choice"/> at <paramref name="share"/> and gives the
    /// rest to one other choice, the smallest lead a valid answer can have.</summary>
    static Func<JsonObject, JsonNode> Picks(string choice, double share) => choices =>
    {
        // The rest goes to the first other key in the order the choices were posted.
        var rest = choices.Select(pair => pair.Key).First(key => key != choice);
        // Example: with upload-1, upload-2 and unsupported offered, Picks("upload-1", 0.8) answers
        // 0.8, 0.2 and 0.
        return Reply(choice, choices.ToDictionary(pair => pair.Key, pair => pair.Key == choice ? share : pair.Key == rest ? 1 - share : 0));
    };

    static JsonNode Reply(string choice, Dictionary<string, double> probabilities) => new JsonObject
    {
        ["answers"] = new JsonObject
        {
            ["resume_upload"] = new JsonObject
            {
                ["choice"] = choice,
                ["probabilities"] = new JsonObject(probabilities.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value))),
            },
        },
    };

    [Fact]
    public async Task Only_valid_upload_candidates_are_offered_and_unsupported_is_always_added()
    {
        // Of these thirteen fields, the expected choices below keep only upload-1 and upload-11.
        // They drop the other document kinds, the auto-fill control, the blank label, and the ids
        // upload_9 and file-12.
        var fields = Fields("upload-1|Resume/CV", "upload-1|Résumé (PDF)", "upload-2|Cover letter", "upload-3|Profile photo",
            "upload-4|Passport scan", "upload-5|Transcript", "upload-6|Certificates", "upload-7|Portfolio", "upload-8|Auto-fill from résumé",
            "upload_9|Resume", "upload-10|   ", "upload-11|" + new string('x', 1500), "file-12|CV");
        Assert.Equal("upload-1", await ResumeUploadModel.ChooseAsync(fields, transport));
        // A repeated id keeps its last label, and labels are cut to 1,200 characters.
        Assert.Equal(new Dictionary<string, string>
        {
            ["upload-1"] = "Résumé (PDF)",
            ["upload-11"] = new string('x', 1200),
            ["unsupported"] = "No unique résumé upload is established.",
        }, model.Choices!.ToDictionary(pair => pair.Key, pair => pair.Value!.ToString()));
        // One call probes /health and /tokenize before asking for the choice, in that order.
        Assert.Equal(["/health", "/tokenize", "/v1/systemone"], model.Paths);
    }

    [Fact]
    public async Task No_candidate_or_more_than_sixteen_is_declined_without_asking_the_model()
    {
        Assert.Null(await ResumeUploadModel.ChooseAsync(null, transport));
        Assert.Null(await ResumeUploadModel.ChooseAsync([], transport));
        // None of these three fields qualifies: a cover letter, an id with a space, and a blank
        // label.
        Assert.Null(await ResumeUploadModel.ChooseAsync(Fields("upload-1|Cover letter", "bad id|Resume", "upload-2| "), transport));
        Assert.Null(await ResumeUploadModel.ChooseAsync(Fields(Enumerable.Range(1, 17).Select(n => $"upload-{n}|Resume {n}").ToArray()), transport));
        // No request reached the listener, not even /health, for any of the four declined calls.
        Assert.Empty(model.Paths);
        // Sixteen candidates is still within the limit and goes to the model.
        Assert.Equal("upload-1", await ResumeUploadModel.ChooseAsync(Fields(Enumerable.Range(1, 16).Select(n => $"upload-{n}|Resume {n}").ToArray()), transport));
    }

    /// <summary>
    /// 0.75 exactly is accepted and 0.7499 is not; a confident "unsupported" is a valid answer that
    /// still yields null.
    /// </summary>
    [Theory]
    [InlineData("upload-1", 0.75, "upload-1")]
    [InlineData("upload-1", 0.8, "upload-1")]
    [InlineData("upload-2", 0.9, "upload-2")]
    [InlineData("upload-1", 0.7499, null)]
    [InlineData("upload-1", 0.7, null)]
    [InlineData("unsupported", 0.95, null)]
    public async Task A_valid_answer_is_used_only_at_three_quarters_or_more(string choice, double share, string? expected)
    {
        // Probabilities sum to one, so a share of 0.75 leads the rest by at least 0.5; the 0.15 lead
        // is always met once the share is.
        model.Answer = Picks(choice, share);
        Assert.Equal(expected, await ResumeUploadModel.ChooseAsync(TwoUploads, transport));
        // The answer passes validation in every case, so each null comes from the threshold or the
        // unsupported choice.
        Assert.True(ResumeUploadModel.LastResponseWasValid);
    }

    /// <summary>
    /// Sums of 1.05 and 0.95 fail while 1.0005 and 0.9995 pass. A missing or extra key fails, as do
    /// values outside 0–1 even when they sum to one, and a choice that is not among the offered
    /// ids.
    /// </summary>
    [Theory]
    [InlineData("upload-1", "upload-1=0.8;upload-2=0.15;unsupported=0.1", false)]
    [InlineData("upload-1", "upload-1=0.8;upload-2=0.1;unsupported=0.05", false)]
    [InlineData("upload-1", "upload-1=0.8;upload-2=0.1;unsupported=0.1005", true)]
    [InlineData("upload-1", "upload-1=0.8;upload-2=0.1;unsupported=0.0995", true)]
    [InlineData("upload-1", "upload-1=0.85;upload-2=0.15", false)]
    [InlineData("upload-1", "upload-1=0.8;upload-2=0.1;unsupported=0.1;upload-9=0", false)]
    [InlineData("upload-1", "upload-1=1.2;upload-2=-0.2;unsupported=0", false)]
    [InlineData("upload-9", "upload-1=0.8;upload-2=0.1;unsupported=0.1", false)]
    public async Task Probabilities_must_cover_exactly_the_choices_and_sum_to_one(string choice, string probabilities, bool valid)
    {
        // Parsing with the invariant culture reads "0.8" the same under any system locale.
        model.Answer = _ => Reply(choice, probabilities.Split(';').Select(pair => pair.Split('='))
            .ToDictionary(pair => pair[0], pair => double.Parse(pair[1], System.Globalization.CultureInfo.InvariantCulture)));
        // Every valid case puts upload-1 at 0.8 with no other value above 0.15, so a valid answer
        // is always accepted here.
        Assert.Equal(valid ? "upload-1" : null, await ResumeUploadModel.ChooseAsync(TwoUploads, transport));
        Assert.Equal(valid, ResumeUploadModel.LastResponseWasValid);
    }

    /// <summary>
    /// The cases are a remote host, https on localhost, and an address carrying user info; each
    /// must be refused before any request is sent.
    /// </summary>
    [Theory]
    [InlineData("CLM_URL", "http://model.example:8700")]
    [InlineData("CLM_ENCODER_URL", "http://encoder.example:8090")]
    [InlineData("CLM_URL", "https://localhost:8700")]
    [InlineData("CLM_URL", "http://user@localhost:8700")]
    public async Task The_model_is_reached_only_over_plain_http_on_loopback(string variable, string address)
    {
        // The first call proves the setup reaches the model; clearing Paths isolates what happens
        // after the override.
        Assert.Equal("upload-1", await ResumeUploadModel.ChooseAsync(TwoUploads, transport));
        model.Paths.Clear();
        // Only one variable is overridden, and the other still names the listener.
        Environment.SetEnvironmentVariable(variable, address);
        Assert.Null(await ResumeUploadModel.ChooseAsync(TwoUploads, transport));
        Assert.Empty(model.Paths);
    }

    /// <summary>Sends every request to the listener, keeping its path.</summary>
    sealed class ToListener(string url) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Keeps the path and query and replaces the scheme, host and port with the listener's.
            request.RequestUri = new Uri(new Uri(url), request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// /health and /tokenize answer as a healthy runtime; /v1/systemone records the choices it is
    /// offered and answers with <see cref="Answer"/>.
    /// </summary>
    sealed class LoopbackModel : IDisposable
    {
        readonly HttpListener listener = new();
        internal string Url { get; }
        internal List<string> Paths { get; } = [];
        /// <summary>
        /// Holds the choices from the latest /v1/systemone request, or null before one arrives.
        /// </summary>
        internal JsonObject? Choices { get; private set; }
        internal Func<JsonObject, JsonNode> Answer { get; set; } = _ => new JsonObject();

        internal LoopbackModel()
        {
            // Port 0 has the system pick a free loopback port, which the listener then takes.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // After Stop frees the probed port, the HttpListener registers the same port through
            // its prefix.
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // The serve loop runs in the background until Dispose closes the listener.
            _ = ServeAsync();
        }

        async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }
                var path = context.Request.Url!.AbsolutePath;
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // The path is recorded before replying, so the caller sees it once its request
                // completes.
                Paths.Add(path);
                var reply = path switch
                {
                    "/health" => new JsonObject { ["status"] = "ok" },
                    "/tokenize" => new JsonObject { ["tokens"] = new JsonArray(1, 2, 3) },
                    _ => Answer(Choices = JsonNode.Parse(body)!["clm_runs"]!["resume_upload"]!["choices"]!.DeepClone().AsObject()),
                };
                var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                // Closing the response sends it and releases the connection for the next request.
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing stops the listener, so ServeAsync's pending wait throws and the loop returns.
        /// </summary>
        public void Dispose() => listener.Close();
    }
}
