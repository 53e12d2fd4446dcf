/*
 * Exercises CloudClient against a real HttpListener on a free loopback port, with each test
 * storing its files in its own temporary directory. Each call to Reply queues one background task
 * that serves exactly one request, records its path and body, and answers with a canned status and
 * body. A test therefore calls Reply before the client call it answers. The tests cover error
 * translation into ApiException, a sign-up reply that stores nothing, and refusal of calls made
 * without a session.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Evrovia.Windows.Tests;

/// <summary>
/// CloudClient against an HTTP listener on this machine's loopback address, on the paths that
/// store no session (DPAPI, which stores one, only runs on Windows).
/// </summary>
public sealed class CloudClientTests : IDisposable
{
    readonly HttpListener listener = new();
    readonly string storage = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Holds "path body" for each request served; it is locked because Reply writes it from a
    /// thread-pool task.
    /// </summary>
    readonly List<string> requests = [];
    readonly CloudClient cloud;

    public CloudClientTests()
    {
        // Binding port 0 lets the OS pick a free port, and stopping the probe frees it for the
        // HttpListener to claim.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        cloud = new CloudClient(new Uri($"http://127.0.0.1:{port}/"), storage);
    }

    /// <summary>
    /// Serves only the next request, so a second client call needs a second Reply; the body is read
    /// to its end before replying so it can be recorded.
    /// </summary>
    void Reply(int status, string body) => _ = Task.Run(async () =>
    {
        var context = await listener.GetContextAsync();
        lock (requests) requests.Add(context.Request.Url!.AbsolutePath + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
        context.Response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    });

    [Fact]
    public async Task ErrorRepliesReachApiExceptionWithTheServersDetail()
    {
        Reply(409, """{"detail":"This email already has an account."}""");
        // The mixed-case email with a trailing space checks normalisation: the recorded body shows
        // it lower-cased and trimmed.
        var error = await Assert.ThrowsAsync<ApiException>(() => cloud.AuthenticateAsync("sign-up", "A@Example.com ", "secret"));
        Assert.Equal(("This email already has an account.", HttpStatusCode.Conflict), (error.Message, error.Status));
        Assert.Equal("""/v1/auth/sign-up {"email":"a@example.com","password":"secret"}""", requests.Single());
        // A non-JSON error body has no detail to show, so the message falls back to a generic text
        // carrying the status code.
        Reply(502, "<html>Bad gateway</html>");
        error = await Assert.ThrowsAsync<ApiException>(() => cloud.AuthenticateAsync("sign-in", "a@example.com", "secret"));
        Assert.Equal("The service could not complete this request (502).", error.Message);
    }

    [Fact]
    public async Task SignUpThatNeedsVerificationStoresNoSession()
    {
        Reply(200, """{"verification_required":true,"destination":"a•••@example.com"}""");
        var reply = await cloud.AuthenticateAsync("sign-up", "a@example.com", "secret");
        Assert.True(reply["verification_required"]!.GetValue<bool>());
        Assert.False(cloud.SignedIn);
        // A reply that asks for verification must leave the storage directory empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(storage));
    }

    [Fact]
    public async Task CallsWithoutASessionAreRefusedBeforeAnyRequest()
    {
        // No Reply is queued here, so the empty requests list shows that the client refused
        // locally with Unauthorized.
        var error = await Assert.ThrowsAsync<ApiException>(() => cloud.CallAsync("v1/bootstrap/jobs"));
        Assert.Equal(HttpStatusCode.Unauthorized, error.Status);
        Assert.Empty(requests);
    }

    /// <summary>
    /// Disposes the client before closing the listener, then deletes the temporary storage
    /// recursively.
    /// </summary>
    public void Dispose()
    {
        cloud.Dispose();
        listener.Close();
        Directory.Delete(storage, true);
    }
}
