using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using WeldaLio.Agent.Services;
using WeldaLio.SigningHub;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldaLio.Agent.Tests;

/// <summary>
/// Every class marked [Collection("agent")] receives this same AgentEnv instance, and it is
/// initialized once for all of them.
/// </summary>
[CollectionDefinition("agent")]
public class AgentCollection : ICollectionFixture<AgentEnv>;

/// <summary>Testlerin ortak ortamı: süreç içinde hub stand-in'i ve SoftHSM token'ı (OTO_PKCS11_DRIVER).</summary>
public sealed class AgentEnv : IAsyncLifetime
{
    public const string Tc = "12345678901", DemoTc = "11111111111", Pin = "123456";
    public const string HubUrl = "http://127.0.0.1:5382";
    public readonly HttpClient Http = new() { BaseAddress = new Uri(HubUrl), Timeout = TimeSpan.FromSeconds(100) };
    WebApplication? _hub;

    public Task InitializeAsync()
    {
        // Overwrites Assets/u2netp.onnx in the test output folder with
        // SigningRuleTests.IdentityModel() before any agent is started.
        File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "u2netp.onnx"), SigningRuleTests.IdentityModel());
        return (_hub = HubStandIn.Build(HubUrl)).StartAsync();
    }
    public async Task DisposeAsync() => await _hub!.DisposeAsync();

    /// <summary>Program'daki kayıtlarla bir ajan başlatır ve hub'da odasına katılmasını bekler.</summary>
    public async Task<RunningAgent> StartAgent(string? waitTc = Tc, params (string Key, string Value)[] settings)
    {
        // These are the defaults. Entries in settings replace them by key; for example,
        // ("Api:HubUrl", other) points the agent at another hub.
        var values = new Dictionary<string, string?> { ["Api:HubUrl"] = HubUrl + "/hubs/signing", ["Agent:LocalPort"] = "5383", ["Agent:MesulMudur"] = "Dr. Mehmet Kaya" };
        foreach (var (key, value) in settings) values[key] = value;
        var config = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        var sp = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(config).AddAgentServices().BuildServiceProvider();
        // ActivatorUtilities takes the service's dependencies from sp. The token source is kept so
        // that RunningAgent.DisposeAsync can cancel it.
        var agent = new RunningAgent(ActivatorUtilities.CreateInstance<AgentHubService>(sp), new CancellationTokenSource(), this, waitTc);
        await agent.Hub.StartAsync(agent.Stop.Token);
        // A null waitTc skips this wait. That is needed when the agent joins a hub other than the
        // shared one, which Get queries.
        if (waitTc != null) await Until(async () => (await Get("/agents")).Contains(waitTc));
        return agent;
    }

    public async Task<string> Get(string path) => Regex.Unescape(await Http.GetStringAsync(path));

    public static async Task Until(Func<Task<bool>> ok, int seconds = 30)
    {
        // The deadline is checked only after a failed poll, every 100 ms. With the default 30 s
        // this gives about 300 tries before the assert fails.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !await ok(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, "zaman aşımı");
    }

    /// <summary>Testin süresince token'ı "çıkarır": tarayıcı sürücüyü bulamaz.</summary>
    public static IDisposable NoToken()
    {
        var driver = Environment.GetEnvironmentVariable("OTO_PKCS11_DRIVER");
        Environment.SetEnvironmentVariable("OTO_PKCS11_DRIVER", null);
        // Keeps the previous value, null included, and writes it back on Dispose.
        return new Restore(() => Environment.SetEnvironmentVariable("OTO_PKCS11_DRIVER", driver));
    }

    sealed class Restore(Action undo) : IDisposable { public void Dispose() => undo(); }

    /// <summary>Boş, tek sayfalık bir PDF (792 × 612 pt; ajanın sertifika şablonu).</summary>
    public static byte[] BlankPdf() => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "sertifika-sablon.pdf"));

    /// <summary>poppler aracını PDF üzerinde çalıştırıp çıktısını döner (pdfsig, pdftotext).</summary>
    public static string Poppler(string tool, byte[] pdf, params string[] args)
    {
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, pdf);
        var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args.Append(file).Concat(tool == "pdftotext" ? ["-"] : [])) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // stdout and stderr are joined, so asserts see pdfsig's report and any error text in one
        // string.
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    public static void AssertValidSignature(byte[] pdf, string signer)
    {
        var report = Poppler("pdfsig", pdf);
        Assert.Contains("Signature is Valid", report);
        Assert.Contains(signer, report);
    }
}

/// <summary>Çalışan ajan; kapanınca hub'ın onu listeden düşürmesi beklenir ki sonraki test eski bağlantıya gitmesin.</summary>
public sealed record RunningAgent(AgentHubService Hub, CancellationTokenSource Stop, AgentEnv Env, string? Tc) : IAsyncDisposable
{
    public async ValueTask DisposeAsync()
    {
        // Cancels the token first, then disposes the service, and only then waits until the hub
        // stops listing Tc. A null Tc skips that wait.
        Stop.Cancel();
        await Hub.DisposeAsync();
        if (Tc != null) await AgentEnv.Until(async () => !(await Env.Get("/agents")).Contains(Tc));
    }
}
