// İmza sunucusunun (SignalR hub) stand-in'i: /hubs/signing hub'ı ve Ajan'a komut gönderen düz HTTP uçları.
// Ajan'ı (WeldaLio.Agent) "?clientType=agent" ile bağlanan bir istemci olarak karşılar; TC'ye göre seçer.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging.Abstractions;
using WeldaLio.Agent.Services;
using WeldaLio.Shared.DTOs;

namespace WeldaLio.SigningHub;

/// <summary>Hub'ın bellekteki durumu: TC → bağlantı, bekleyen imza işleri, toplu işler.</summary>
public sealed class HubState
{
    public sealed record Agent(string ConnectionId, TokenStatusInfo? Status);
    public sealed class Batch
    {
        public ConcurrentQueue<BatchRowProgress> Rows { get; } = new();
        public ConcurrentQueue<string> Files { get; } = new();
        public BatchJobSummary? Summary { get; set; }
    }
    public ConcurrentDictionary<string, Agent> Agents { get; } = new();
    public ConcurrentDictionary<Guid, TaskCompletionSource<SignPdfResult>> Jobs { get; } = new();
    public ConcurrentDictionary<Guid, Batch> Batches { get; } = new();
    public required string DataDir { get; init; }
    public string? TcOf(string connectionId) => Agents.FirstOrDefault(a => a.Value.ConnectionId == connectionId).Key;
}

/// <summary>Ajan'ın çağırdığı hub metotları.</summary>
public sealed class SigningHub(HubState state, ILogger<SigningHub> logger) : Hub
{
    public async Task RegisterAgent(string tc)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, tc);
        state.Agents.AddOrUpdate(tc, _ => new(Context.ConnectionId, null), (_, a) => a with { ConnectionId = Context.ConnectionId });
        logger.LogInformation("Ajan kaydoldu: TC {Tc} → {Conn}", tc, Context.ConnectionId);
    }

    public void ReportTokenStatus(TokenStatusInfo info)
    {
        if (state.TcOf(Context.ConnectionId) is { } tc)
            state.Agents[tc] = new(Context.ConnectionId, info with { UpdatedAt = DateTime.UtcNow });
    }

    public void SigningCompleted(SignPdfResult result)
    {
        logger.LogInformation("İmza sonucu: {JobId} başarılı={Ok} {Err}", result.JobId, result.Success, result.ErrorMessage);
        if (state.Jobs.TryRemove(result.JobId, out var tcs)) tcs.TrySetResult(result);
    }

    public async Task StoreBatchFile(BatchFile file)
    {
        var dir = Path.Combine(state.DataDir, "batches", file.BatchJobId.ToString());
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, Path.GetFileName(file.FileName)); // dizin gezinmesine karşı yalnız ad
        await File.WriteAllBytesAsync(path, file.Content);
        state.Batches.GetOrAdd(file.BatchJobId, _ => new()).Files.Enqueue(path);
    }

    public void BatchRowDone(BatchRowProgress p) => state.Batches.GetOrAdd(p.BatchJobId, _ => new()).Rows.Enqueue(p);

    public void BatchCompleted(BatchJobSummary s) => state.Batches.GetOrAdd(s.BatchJobId, _ => new()).Summary = s;

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var (tc, a) in state.Agents)
            if (a.ConnectionId == Context.ConnectionId) state.Agents.TryRemove(tc, out _);
        return base.OnDisconnectedAsync(exception);
    }
}

public static class HubStandIn
{
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    public static WebApplication Build(string url, string[]? args = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            { Args = args ?? [], ApplicationName = typeof(HubStandIn).Assembly.GetName().Name });
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton(new HubState
            { DataDir = builder.Configuration["Hub:DataDir"] ?? Path.Combine(Path.GetTempPath(), "weldalio-hub") });
        builder.Services.AddSignalR(o =>
        {
            o.MaximumReceiveMessageSize = 64 * 1024 * 1024; // imzalı PDF'ler tek mesajda gelir
            o.MaximumParallelInvocationsPerClient = 4;
            o.EnableDetailedErrors = true;
        });
        var app = builder.Build();
        app.MapHub<SigningHub>("/hubs/signing");

        app.MapGet("/agents", (HubState s) => s.Agents.Select(a => new { tc = a.Key, status = a.Value.Status }));

        app.MapPost("/sign", (HttpContext ctx, HubState s, IHubContext<SigningHub> hub) => WithAgent(ctx, s, async conn =>
        {
            var cmd = Command(ctx.Request.Query, await ReadBody(ctx));
            var tcs = new TaskCompletionSource<SignPdfResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            s.Jobs[cmd.JobId] = tcs;
            try
            {
                await hub.Clients.Client(conn).SendAsync("SignPdf", cmd, Q(ctx, "pin"), ctx.RequestAborted);
                var r = await tcs.Task.WaitAsync(Timeout, ctx.RequestAborted);
                return r.Success && r.SignedBytes is { } b ? Results.File(b, "application/pdf", "signed.pdf")
                    : Err(r.ErrorMessage ?? "İmza başarısız.", 400);
            }
            catch (TimeoutException) { return Err("Ajan 60 sn içinde yanıt vermedi.", 504); }
            finally { s.Jobs.TryRemove(cmd.JobId, out _); }
        }));

        app.MapPost("/testpin", (HttpContext ctx, HubState s, IHubContext<SigningHub> hub) => WithAgent(ctx, s, async conn =>
            Results.Json(await hub.Clients.Client(conn).InvokeAsync<TestPinResult>(
                "TestPin", new TestPinCommand(Q(ctx, "pin") ?? ""), Ct(ctx)))));

        app.MapGet("/chain", (HttpContext ctx, HubState s, IHubContext<SigningHub> hub) => WithAgent(ctx, s, async conn =>
        {
            var chain = await hub.Clients.Client(conn).InvokeAsync<RemoteCertResult>("GetSignerCertChain", Q(ctx, "tc")!, Ct(ctx));
            return Results.Json(chain.ChainDer.Select(d => X509CertificateLoader.LoadCertificate(d).Subject));
        }));

        // Token'sız sunucu tarafı imza: PDF burada hazırlanır, yalnız imza değeri Ajan'daki token'da hesaplanır.
        app.MapPost("/remote-sign", (HttpContext ctx, HubState s, IHubContext<SigningHub> hub) => WithAgent(ctx, s, async conn =>
        {
            var cmd = Command(ctx.Request.Query, await ReadBody(ctx));
            var ct = Ct(ctx);
            var client = hub.Clients.Client(conn);
            var der = (await client.InvokeAsync<RemoteCertResult>("GetSignerCertChain", Q(ctx, "tc")!, ct)).ChainDer;
            var chain = PdfSigningService.ChainFromDer(der);
            var pin = Q(ctx, "pin") ?? "";
            var sig = new RemoteExternalSignature(message =>
                client.InvokeAsync<byte[]>("SignRemoteHash", new RemoteSignCommand(message, pin), ct).GetAwaiter().GetResult());
            // SignPdfRemote eşzamanlı ve içinde bloklayan istemci-sonucu çağrısı var: thread-pool'da çalıştır.
            var signed = await Task.Run(() => new PdfSigningService(NullLogger<PdfSigningService>.Instance)
                .SignPdfRemote(cmd.FileBytes!, chain, sig, cmd, PdfSigningService.LeafCn(der) ?? "İmza Sahibi"), ct);
            return Results.File(signed, "application/pdf", "signed.pdf");
        }));

        app.MapPost("/batch", (HttpContext ctx, HubState s, IHubContext<SigningHub> hub) => WithAgent(ctx, s, async conn =>
        {
            var cmd = await ctx.Request.ReadFromJsonAsync<BatchProcessCommand>(ctx.RequestAborted);
            if (cmd is null) return Err("Gövde bir BatchProcessCommand olmalı.", 400);
            s.Batches.GetOrAdd(cmd.BatchJobId, _ => new());
            return Results.Text(await hub.Clients.Client(conn).InvokeAsync<string>("ProcessBatch", cmd, Q(ctx, "pin"), Ct(ctx)));
        }));

        app.MapPost("/batch/{id:guid}/{action}", (Guid id, string action, HttpContext ctx, HubState s, IHubContext<SigningHub> hub) =>
            WithAgent(ctx, s, async conn =>
            {
                await hub.Clients.Client(conn).SendAsync("ControlBatch", new BatchControlCommand(id, action), ctx.RequestAborted);
                return Results.Text($"{action} gönderildi");
            }));

        app.MapGet("/batch/{id:guid}", (Guid id, HubState s) =>
        {
            var b = s.Batches.TryGetValue(id, out var x) ? x : new HubState.Batch();
            return Results.Json(new { rows = b.Rows.ToArray(), files = b.Files.ToArray(), summary = b.Summary });
        });
        return app;
    }

    // Sorgudaki tc'ye kayıtlı Ajan'ın bağlantısını bulur; yoksa 404. Ajan'dan gelen hata 400 olur.
    static async Task<IResult> WithAgent(HttpContext ctx, HubState s, Func<string, Task<IResult>> run)
    {
        var tc = Q(ctx, "tc");
        if (string.IsNullOrEmpty(tc)) return Err("tc sorgu parametresi gerekli.", 404);
        if (!s.Agents.TryGetValue(tc, out var agent)) return Err($"TC {tc} ile kayıtlı Ajan yok.", 404);
        try { return await run(agent.ConnectionId); }
        catch (OperationCanceledException) when (!ctx.RequestAborted.IsCancellationRequested)
        { return Err("Ajan 60 sn içinde yanıt vermedi.", 504); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return Err(ex.Message, 400); }
    }

    static IResult Err(string message, int status) => Results.Text(message + "\n", statusCode: status);

    static string? Q(HttpContext ctx, string key) => ctx.Request.Query.TryGetValue(key, out var v) ? v.ToString() : null;

    static CancellationToken Ct(HttpContext ctx)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
        cts.CancelAfter(Timeout);
        ctx.Response.RegisterForDispose(cts);
        return cts.Token;
    }

    static async Task<byte[]> ReadBody(HttpContext ctx)
    {
        using var ms = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(ms, ctx.RequestAborted);
        return ms.ToArray();
    }

    // Sorgudan SignPdfCommand: page/x/y/w/h/relative + SigningJobRequest'in görünüm alanları.
    static SignPdfCommand Command(IQueryCollection q, byte[] pdf)
    {
        string? S(string k) => q.TryGetValue(k, out var v) && !string.IsNullOrEmpty(v) ? v.ToString() : null;
        float F(string k, float d) => S(k) is { } v ? float.Parse(v, CultureInfo.InvariantCulture) : d;
        bool B(string k, bool d) => S(k) is { } v ? bool.Parse(v) : d;
        var appearance = B("hasAppearance", false)
            ? new SignatureAppearance(S("topText"), F("fontSizePt", 0f), B("showFrame", false), B("bold", true), B("formatName", true))
            : null;
        return new SignPdfCommand(Guid.NewGuid(), Guid.NewGuid(), "", (int)F("page", 1), F("x", 50), F("y", 50),
            F("w", 200), F("h", 60), B("relative", false), pdf, appearance);
    }
}
