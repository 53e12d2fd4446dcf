/*
 * Runs a local model service: a bundled Python runtime starts supervisor.py with two loopback
 * ports, and EnsureReadyAsync polls the API's /health endpoint until it answers. A semaphore
 * serializes start-up, so concurrent callers share one supervisor process. EncoderUrl and ModelUrl
 * are rewritten before each launch, so read them after a true result.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;

namespace Evrovia.Windows;

static class LocalModelRuntime
{
    private static readonly SemaphoreSlim Gate = new(1);
    private static Process? supervisor;
    internal static string EncoderUrl { get; private set; } = "http://127.0.0.1:8090";
    internal static string ModelUrl { get; private set; } = "http://127.0.0.1:8700";

    /// <summary>
    /// Port 0 makes the OS choose a port. The listener is stopped at once, so the port is only
    /// likely to still be free when the child binds it.
    /// </summary>
    private static int FreeLoopbackPort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    internal static async Task<bool> EnsureReadyAsync()
    {
        // When CLM_URL is set, nothing is started and the URLs keep their current values.
        if (Environment.GetEnvironmentVariable("CLM_URL") is not null) return true;
        var root = Path.Combine(AppContext.BaseDirectory, "CLMRuntime");
        if (!File.Exists(Path.Combine(root, "python", "python.exe"))) return false;
        await Gate.WaitAsync();
        try
        {
            // This is true when no supervisor exists or it has exited. A running supervisor is
            // reused and only polled.
            if (supervisor?.HasExited != false)
            {
                supervisor?.Dispose();
                var encoderPort = FreeLoopbackPort();
                var apiPort = FreeLoopbackPort();
                for (; apiPort == encoderPort; apiPort = FreeLoopbackPort()) { }
                EncoderUrl = $"http://127.0.0.1:{encoderPort}";
                ModelUrl = $"http://127.0.0.1:{apiPort}";
                var start = new ProcessStartInfo(Path.Combine(root, "python", "python.exe")) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root };
                foreach (var argument in new[] { Path.Combine(root, "supervisor.py"), "--parent", Environment.ProcessId.ToString(), "--encoder-port", encoderPort.ToString(), "--api-port", apiPort.ToString() }) start.ArgumentList.Add(argument);
                supervisor = Process.Start(start);
            }
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(2) };
            var deadline = DateTime.UtcNow.AddSeconds(240);
            // Each request times out after 2 s and polls repeat every 250 ms, for up to 240 s,
            // stopping early if the supervisor exits.
            while (supervisor is { HasExited: false } && DateTime.UtcNow < deadline)
            {
                try
                {
                    using var response = await http.GetAsync($"{ModelUrl}/health");
                    if (response.IsSuccessStatusCode) return true;
                }
                catch (HttpRequestException) { }
                catch (TaskCanceledException) { }
                await Task.Delay(250);
            }
            Stop();
            return false;
        }
        catch (Exception problem) when (problem is not OutOfMemoryException)
        {
            Stop();
            return false;
        }
        finally { Gate.Release(); }
    }

    internal static void Stop()
    {
        // The process can exit between the check and Kill, so those exceptions are ignored.
        try { if (supervisor is { HasExited: false }) supervisor.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
