using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;

namespace Prilarex.Tests;

/// <summary>The Prilarex Cloud stand-in (stubs/cloud), run as its own process on 127.0.0.1 with a free
/// port for the tests of the classes that use it, and stopped after the last of them. The program
/// reaches it as <c>http://localhost:port</c>, the address the pair screen accepts, through
/// PRILAREX_CLOUD_URL: one value for the whole test process, so the classes that run side by side
/// share one stand-in, and none is left reading the address of one already stopped.</summary>
public sealed class CloudStub : IAsyncLifetime
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static Process? _process;
    private static string _url = "";
    private static int _users;

    public string Url => _url;

    public async Task InitializeAsync()
    {
        await Gate.WaitAsync();
        try
        {
            if (_users++ == 0) await StartAsync();
        }
        catch
        {
            _users--;
            throw;
        }
        finally { Gate.Release(); }
    }

    private static async Task StartAsync()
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
        _url = $"http://localhost:{port}";
        Environment.SetEnvironmentVariable("PRILAREX_CLOUD_URL", _url);
        // It serves Melrotro's WhatsApp calls too.
        Environment.SetEnvironmentVariable("MELROTRO_API", _url);

        using var http = new HttpClient();
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
        {
            try { if ((await http.GetAsync(_url + "/healthz")).IsSuccessStatusCode) return; }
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

    /// <summary>The owner's phone sends the message of a wa.me link the stand-in made (its admin call);
    /// the link's text ends in its six-digit code.</summary>
    public async Task WhatsAppSentAsync(string link)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(Url + "/admin/whatsapp-sent", new { code = link[^6..] })).EnsureSuccessStatusCode();
    }

    public async Task DisposeAsync()
    {
        await Gate.WaitAsync();
        try
        {
            if (--_users > 0) return;
            _process?.Kill(entireProcessTree: true);
            _process?.Dispose();
            _process = null;
        }
        finally { Gate.Release(); }
    }
}
