using System.Globalization;
using System.Net;
using System.Text;
using WeldaLio.Agent.Token;
using WeldaLio.Shared.DTOs;

namespace WeldaLio.Agent.Services;

/// <summary>
/// Yerel sayfalarla iletişim için localhost köprüsü (yalnız 127.0.0.1:Agent:LocalPort).
/// POST /pin: PIN'i bu süreç için saklar. POST /sign?page=&amp;x=&amp;y=&amp;w=&amp;h=&amp;relative=: gövdedeki PDF'i imzalar.
/// </summary>
public class LocalSignServer(
    IConfiguration config,
    PdfSigningService signingService,
    DemoSigningService demoSigner,
    ILogger<LocalSignServer> logger)
{
    private readonly HttpListener _listener = new();

    /// <summary>
    /// The port is read from configuration on every access and is 0 when the key is missing.
    /// </summary>
    public int Port => config.GetValue<int>("Agent:LocalPort");

    public bool TryStart()
    {
        try
        {
            // Any failure, such as the port already being in use, is caught, logged and reported
            // as false.
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            logger.LogInformation("Yerel köprü dinliyor: 127.0.0.1:{Port}", Port);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning("Yerel köprü başlatılamadı (port {Port}): {Msg}", Port, ex.Message);
            return false;
        }
    }

    public void Listen(CancellationToken ct)
    {
        // Stopping the listener on cancellation makes the pending GetContextAsync throw, which
        // ends the accept loop.
        ct.Register(_listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                // Any error while accepting ends the loop for good; the listener is not restarted
                // here.
                try { ctx = await _listener.GetContextAsync(); }
                catch { break; }
                // Each request is handled fire-and-forget, so a slow signing never blocks the next
                // accept. HandleAsync catches its own errors.
                _ = Task.Run(() => HandleAsync(ctx));
            }
        });
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        // The header is set before routing, so every reply, including 404 and 500, allows any
        // origin.
        res.AddHeader("Access-Control-Allow-Origin", "*");
        try
        {
            using var body = new MemoryStream();
            // The whole body is buffered before the route is chosen.
            await ctx.Request.InputStream.CopyToAsync(body);
            var q = ctx.Request.QueryString;
            string route = ctx.Request.HttpMethod + " " + ctx.Request.Url!.AbsolutePath;
            if (route == "POST /pin")
            {
                // The body is trimmed first. An empty body clears the stored PIN, because PinStore
                // keeps null for empty input.
                PinStore.Set(Encoding.UTF8.GetString(body.ToArray()).Trim());
                res.StatusCode = 204;
            }
            else if (route == "POST /sign")
            {
                // A missing x, y, w or h becomes 0 and a missing page becomes 1. The invariant
                // culture parses "12.5" the same way on every locale. A non-numeric value throws
                // and ends in a 500 reply.
                float F(string k) => float.Parse(q[k] ?? "0", CultureInfo.InvariantCulture);
                var command = new SignPdfCommand(Guid.NewGuid(), Guid.Empty, "", int.Parse(q["page"] ?? "1"),
                    F("x"), F("y"), F("w"), F("h"), q["relative"] == "true", body.ToArray());
                // Every sign request rescans the drivers, waiting on the PKCS#11 gate.
                var tokens = TokenScanner.Scan();
                var result = tokens.Count > 0 ? await signingService.SignAsync(command, PinStore.Get() ?? "", tokens[0].DriverPath)
                    : config.GetValue<bool>("Agent:DemoMode") ? await demoSigner.SignAsync(command)
                    : new SignPdfResult(command.JobId, false, null, "Token takılı değil. Lütfen e-imza token'ınızı takın.");
                // A success returns the signed PDF with status 200. A failure returns the error
                // text with status 400.
                await Reply(res, result.Success ? 200 : 400, result.Success ? "application/pdf" : "text/plain; charset=utf-8",
                    result.SignedBytes ?? Encoding.UTF8.GetBytes(result.ErrorMessage ?? ""));
            }
            else res.StatusCode = 404;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Yerel köprü hatası");
            await Reply(res, 500, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(ex.Message));
        }
        finally { res.Close(); }
    }

    private static async Task Reply(HttpListenerResponse res, int status, string type, byte[] body)
    {
        // Status and content type are set before the body because writing the body sends the
        // headers.
        res.StatusCode = status;
        res.ContentType = type;
        await res.OutputStream.WriteAsync(body);
    }
}
