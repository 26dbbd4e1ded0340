using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;

namespace Prilarex.Tests;

/// <summary>The Prilarex Cloud stand-in (stubs/cloud), run as its own process on 127.0.0.1 with a free
/// port for the tests of one class, and stopped after them. The program reaches it as
/// <c>http://localhost:port</c>, the address the pair screen accepts, through PRILAREX_CLOUD_URL.</summary>
public sealed class CloudStub : IAsyncLifetime
{
    private Process? _process;

    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // The test project builds the stand-in (a ProjectReference that references no assembly) and names its dll.
        var dll = typeof(CloudStub).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "CloudStub").Value!;
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var start = new ProcessStartInfo("dotnet", [Path.GetFullPath(dll), "--urls", $"http://127.0.0.1:{port}"])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Url = $"http://localhost:{port}";
        Environment.SetEnvironmentVariable("PRILAREX_CLOUD_URL", Url);

        using var http = new HttpClient();
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
        {
            try { if ((await http.GetAsync(Url + "/healthz")).IsSuccessStatusCode) return; }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !_process.HasExited) { }
        }
    }

    /// <summary>A pairing code, as Melrotro support makes one (the stand-in's admin call).</summary>
    public async Task<string> PairCodeAsync()
    {
        using var http = new HttpClient();
        var made = await http.PostAsJsonAsync(Url + "/admin/pair-codes", new { });
        return (await made.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<Made>())!.Code;
    }

    private sealed record Made(string Code);

    public Task DisposeAsync()
    {
        _process?.Kill(entireProcessTree: true);
        _process?.Dispose();
        return Task.CompletedTask;
    }
}
