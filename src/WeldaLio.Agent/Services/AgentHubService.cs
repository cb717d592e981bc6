/*
 * Runs the signing agent's side of a SignalR hub connection. StartAsync registers handlers for
 * commands the server invokes: single PDF signing, PIN test, certificate chain, remote hash
 * signing, and batch start and control. It then connects and starts a loop that every five seconds
 * scans for a token, caches its identity, joins the TC room and reports status. The loop also
 * writes a local JSON status file. RunBatchAsync and the ControlBatch handler share state through
 * _batchControls, and all hub calls go through _connection, which exists only after StartAsync.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using WeldaLio.Agent.Token;
using WeldaLio.Shared.DTOs;
using System.Collections.Concurrent;

namespace WeldaLio.Agent.Services;

public class AgentHubService(
    IConfiguration config,
    PdfSigningService signingService,
    DemoSigningService demoSigner,
    BatchSigningService batchService,
    PinTestService pinTester,
    LocalSignServer localServer,
    ILogger<AgentHubService> logger) : IAsyncDisposable
{
    /// <summary>
    /// Stays null until StartAsync builds it, and RunBatchAsync checks it before every hub call.
    /// </summary>
    private HubConnection? _connection;
    // Poll döngüsünde token'ı her seferinde P/Invoke ile okumamak için:
    // yalnız token değişince kimlik bilgilerini takılı token'dan yeniden okur,
    // sonucu cache'ler.
    private string? _lastTokenLabel;
    /// <summary>
    /// Holds the certificate read for _lastTokenLabel, and is cleared together with it when no
    /// token is found.
    /// </summary>
    private CertInfo? _lastCert;
    /// <summary>
    /// The TC last sent with RegisterAgent. It is not cleared when the token is removed, so the
    /// loop keeps reporting status after removal.
    /// </summary>
    private string? _registeredTc;
    /// <summary>
    /// Keyed by batch job id; an entry exists only while its RunBatchAsync is inside its try block,
    /// and a repeated id overwrites the earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, BatchControl> _batchControls = new();

    /// <summary>
    /// Its flags are written by the ControlBatch handler and read by the batch loop on another
    /// thread, hence volatile.
    /// </summary>
    private sealed class BatchControl
    {
        public volatile bool Paused;
        public volatile bool Cancelled;
    }

    /// <summary>
    /// Reads configuration on each access; only the string "true" in any letter case enables demo,
    /// so "1" or "yes" do not.
    /// </summary>
    private bool DemoAllowed =>
        string.Equals(config["Agent:DemoMode"], "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Toplu imza isyligini arka planda isler; ilerlemeyi hub'a bildirir.</summary>
    private async Task RunBatchAsync(BatchProcessCommand command, string? pin, CancellationToken ct)
    {
        logger.LogInformation("Toplu işlem başladı: {BatchId}, {Count} kişi", command.BatchJobId, command.Rows.Count);
        var tokens = TokenScanner.Scan();
        // Demo mode applies only when no token is present, so a plugged token always takes
        // precedence over the demo setting.
        bool demoMode = tokens.Count == 0 && DemoAllowed;
        if (tokens.Count == 0 && !demoMode)
        {
            logger.LogWarning("Token takılı değil — toplu imza reddedildi.");
            // With no token and no demo, every row is reported as failed: 10 rows give total 10,
            // done 0, failed 10.
            if (_connection is not null)
                await _connection.InvokeAsync("BatchCompleted",
                    new BatchJobSummary(command.BatchJobId, command.Rows.Count, 0, command.Rows.Count, true), ct);
            return;
        }
        // Only the first scanned token is used; demo mode passes an empty driver path.
        string driver = demoMode ? "" : tokens[0].DriverPath;
        if (demoMode) logger.LogWarning("DEMO imza modu (token yok, Agent:DemoMode=true).");

        Directory.CreateDirectory(command.OutputDir);
        var control = new BatchControl();
        _batchControls[command.BatchJobId] = control;
        int done = 0, failed = 0;
        try
        {
            foreach (var person in command.Rows)
            {
                // A paused batch checks every 300 ms, and the check ends as soon as cancel is set
                // because cancel also clears Paused.
                while (control.Paused && !control.Cancelled)
                    await Task.Delay(300, ct);
                if (control.Cancelled)
                {
                    logger.LogInformation("Toplu işlem iptal edildi: {BatchId}", command.BatchJobId);
                    break;
                }

                // The PIN is read per row, so a PIN held by PinStore overrides the PIN sent with
                // the command.
                var r = await batchService.ProcessRowAsync(
                    person, command.BatchJobId,
                    command.SignPageNumber, command.SignX, command.SignY,
                    command.SignWidth, command.SignHeight,
                    command.OutputDir, PinStore.Get() ?? pin, driver, demoMode,
                    command.EgitimMerkezi,
                    appearance: command.Appearance);

                if (r.Progress.Success) done++; else failed++;

                if (_connection is not null)
                {
                    // Result files are uploaded before the row's progress, so the server has the
                    // files when it sees BatchRowDone.
                    if (r.CertBytes is not null)
                        await _connection.InvokeAsync("StoreBatchFile",
                            new BatchFile(command.UserId, command.BatchJobId, r.CertName, r.CertBytes), ct);
                    if (r.CardBytes is not null)
                        await _connection.InvokeAsync("StoreBatchFile",
                            new BatchFile(command.UserId, command.BatchJobId, r.CardName, r.CardBytes), ct);
                    await _connection.InvokeAsync("BatchRowDone", r.Progress, ct);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation of ct inside Task.Delay, stops the remaining
            // rows; the summary below is still built from the counts so far.
            logger.LogError(ex, "Toplu işlem hatası: {BatchId}", command.BatchJobId);
        }
        finally
        {
            // Removed in finally so that later ControlBatch calls for this id find nothing and are
            // ignored.
            _batchControls.TryRemove(command.BatchJobId, out _);
        }

        // Total stays Rows.Count, so rows skipped by cancel or error are neither done nor failed:
        // cancelling 10 rows after 4, with 3 successes, gives 10, 3, 1.
        var summary = new BatchJobSummary(command.BatchJobId, command.Rows.Count, done, failed, true);
        if (_connection is not null)
            await _connection.InvokeAsync("BatchCompleted", summary, ct);
        logger.LogInformation("Toplu işlem tamamlandı: {BatchId}", command.BatchJobId);
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // Precedence is the OTO_HUB_URL environment variable, then Api:HubUrl, then the localhost
        // default.
        string hubUrl = Environment.GetEnvironmentVariable("OTO_HUB_URL")
                        ?? config["Api:HubUrl"]
                        ?? "http://localhost:5282/hubs/signing";
        _connection = new HubConnectionBuilder()
            .WithUrl(hubUrl + "?clientType=agent")
            .WithAutomaticReconnect()
            .Build();

        _connection.Reconnected += _ =>
        {
            // Yeniden bağlanınca grup üyeliği kaybolabilir; poll döngüsü
            // odaya yeniden katılsın diye üyelik cache'ini sıfırla.
            _registeredTc = null;
            return Task.CompletedTask;
        };

        // The result goes back through a separate SigningCompleted call, not as the invocation's
        // return value.
        _connection.On<SignPdfCommand, string>("SignPdf", async (command, pin) =>
        {
            logger.LogInformation("İmzalama görevi alındı: {JobId} | Relative={Rel} X={X} Y={Y} W={W} H={H} Page={P}",
                command.JobId, command.Relative, command.X, command.Y, command.Width, command.Height, command.PageNumber);
            var tokens = TokenScanner.Scan();
            SignPdfResult result;
            if (tokens.Count > 0)
            {
                // Takılı GERÇEK token VARSA — demo bayrağı ne olursa olsun gerçek imzala.
                result = await signingService.SignAsync(command, PinStore.Get() ?? pin, tokens[0].DriverPath);
            }
            else if (DemoAllowed)
            {
                result = await demoSigner.SignAsync(command);
            }
            else
            {
                result = new SignPdfResult(command.JobId, false, null, "Token takılı değil. Lütfen e-imza token'ınızı takın.");
            }
            await _connection.InvokeAsync("SigningCompleted", result, ct);
        });

        // Unlike SignPdf, the PIN result is returned directly to the hub as the invocation result.
        _connection.On<TestPinCommand, TestPinResult>("TestPin", command =>
        {
            logger.LogInformation("PIN testi istendi.");
            var tokens = TokenScanner.Scan();
            if (tokens.Count == 0)
                return Task.FromResult(new TestPinResult(false, "Token takılı değil — PIN test edilemiyor.", false));
            return Task.FromResult(pinTester.Test(PinStore.Get() ?? command.Pin, tokens[0].DriverPath));
        });

        // Mevcut sertifika zincirini PIN gerektirmeden okur.
        _connection.On<string, RemoteCertResult>("GetSignerCertChain", _ =>
        {
            // Throwing here fails the server's invocation instead of returning a chain.
            var tokens = TokenScanner.Scan();
            if (tokens.Count == 0)
                throw new InvalidOperationException("Token takılı değil.");
            // Task.Run moves the token read off the hub callback.
            return Task.Run(() => PdfSigningService.GetCertChainForRemote(tokens[0].DriverPath));
        });

        _connection.On<RemoteSignCommand, byte[]>("SignRemoteHash", cmd =>
        {
            var tokens = TokenScanner.Scan();
            if (tokens.Count == 0)
                throw new InvalidOperationException("Token takılı değil.");
            return Task.Run(() => PdfSigningService.SignMessageForRemote(
                tokens[0].DriverPath, PinStore.Get() ?? cmd.Pin, cmd.Message));
        });

        // Toplu imza — isi arka planda calistir; ilerlemeyi ProcessBatch degil
        // ayri BatchRowDone cagrilariyla sunucuya bildir.
        _connection.On<BatchProcessCommand, string, string>("ProcessBatch", (command, pin) =>
        {
            // Fire-and-forget, so the hub gets "queued" at once; errors are logged inside
            // RunBatchAsync, and StartAsync's token bounds the batch.
            _ = Task.Run(() => RunBatchAsync(command, pin, ct));
            return Task.FromResult("queued");
        });

        _connection.On<BatchControlCommand>("ControlBatch", cmd =>
        {
            // Unknown batch ids are ignored; an unknown action changes nothing but is still
            // logged.
            if (_batchControls.TryGetValue(cmd.BatchJobId, out var c))
            {
                switch (cmd.Action)
                {
                    case "pause":  c.Paused = true; break;
                    case "resume": c.Paused = false; break;
                    // Clearing Paused lets a paused batch leave its wait loop and see Cancelled.
                    case "cancel": c.Cancelled = true; c.Paused = false; break;
                }
                logger.LogInformation("Toplu işlem kontrol: {Action} → {BatchId}", cmd.Action, cmd.BatchJobId);
            }
            return Task.CompletedTask;
        });

        _connection.Reconnecting += ex =>
        {
            logger.LogWarning("Sunucuya yeniden bağlanılıyor: {Msg}", ex?.Message);
            return Task.CompletedTask;
        };

        // A second Reconnected subscriber; both run on reconnect, and this one only logs.
        _connection.Reconnected += _ =>
        {
            logger.LogInformation("Sunucuya yeniden bağlanıldı.");
            return Task.CompletedTask;
        };

        // All handlers are registered before connecting, so no early invocation arrives without a
        // handler.
        await _connection.StartAsync(ct);
        logger.LogInformation("Ajan sunucuya bağlandı.");

        // Yerel sayfalarla iletişim için localhost köprüsü.
        if (localServer.TryStart())
            localServer.Listen(ct);

        // Token durumunu periyodik olarak raporla; TC biliniyorsa "tc" odasına katıl.
        _ = Task.Run(async () =>
        {
            // The loop ends when ct is cancelled, either at this check or through Task.Delay
            // throwing.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var tokens = TokenScanner.Scan();
                    string? tc;
                    TokenStatusInfo info;

                    if (tokens.Count > 0)
                    {
                        var tok = tokens[0];
                        // Kimlik bilgileri (TC, isim, geçerlilik) yalnız token DEĞİŞİNCE okunur.
                        if (tok.Label != _lastTokenLabel)
                        {
                            // The certificate is re-read only on a label change, so a different
                            // token with the same label keeps the cached identity.
                            _lastCert = CertReader.Read(tok.DriverPath);
                            _lastTokenLabel = tok.Label;
                        }
                        // Yields null when the certificate has no TC number or it does not
                        // normalize to 11 digits.
                        tc = NormalizeTc(_lastCert?.TcNo);
                        info = new TokenStatusInfo(true, tok.Label, _lastCert?.HolderName, _lastCert?.TcNo, _lastCert?.ValidFrom, _lastCert?.ValidTo, _lastCert?.Issuer, _lastCert?.CertSerial);
                    }
                    else
                    {
                        _lastTokenLabel = null;
                        _lastCert = null;
                        // Token yok — DEMO imza modundaysa (Agent:DemoTc) sunucuya DEMO kimliğiyle bağlan.
                        string? demoTc = DemoAllowed ? NormalizeTc(config["Agent:DemoTc"]) : null;
                        if (demoTc != null)
                        {
                            tc = demoTc;
                            info = new TokenStatusInfo(true, "DEMO Token", "Demo Kullanıcı", demoTc,
                                DateTime.UtcNow, DateTime.UtcNow.AddYears(1),
                                "WeldaLio DEMO", "DEMO");
                        }
                        else
                        {
                            tc = null;
                            info = new TokenStatusInfo(false, "", null, null, null, null, null, null);
                        }
                    }

                    // Odaya katılım YALNIZ geçerli TC bilinenler için.
                    if (tc != null && tc != _registeredTc)
                    {
                        await _connection.InvokeAsync("RegisterAgent", tc, ct);
                        _registeredTc = tc;
                        logger.LogInformation("TC odasına katıldı: {Tc}", tc);
                    }
                    // After a registration, a removed token is still reported, as not present.
                    if (tc != null || _registeredTc != null)
                    {
                        await _connection.InvokeAsync("ReportTokenStatus", info, ct);
                    }
                    // The local file shows connected only when a TC is known and the hub
                    // connection is up.
                    WriteLocalStatus(info, tc != null && _connection?.State == HubConnectionState.Connected);
                }
                catch { /* bağlantı koparsa sonraki döngü tekrar dener */ }

                // Sits outside the try so that cancellation ends the loop instead of being
                // swallowed.
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
        }, ct);
    }

    /// <summary>
    /// Keeps only digits and requires exactly eleven, so "123 456 789 01" becomes "12345678901",
    /// while 10 or 12 digits give null.
    /// </summary>
    private static string? NormalizeTc(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        return digits.Length == 11 ? digits : null; // T.C. no 11 haneli
    }

    // Yerel tarama sonucunu ve bağlantı durumunu dosyaya yazar.
    private void WriteLocalStatus(TokenStatusInfo info, bool connected)
    {
        try
        {
            // Writes to .weldalio/agent-status.json under the user profile, overwriting it on each
            // loop pass.
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".weldalio");
            System.IO.Directory.CreateDirectory(dir);
            // The token label and certificate serial are not written, but the local server port
            // is.
            var payload = new
            {
                present = info.Present,
                holderName = info.HolderName,
                tcNo = info.TcNo,
                validFrom = info.ValidFrom,
                validTo = info.ValidTo,
                issuer = info.Issuer,
                connected,
                localPort = localServer.Port,
                updatedAt = DateTime.UtcNow,
            };
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(dir, "agent-status.json"),
                System.Text.Json.JsonSerializer.Serialize(payload));
        }
        catch { /* sessiz */ }
    }

    /// <summary>
    /// Only the connection is disposed; the background loop and the batches stop through the
    /// cancellation token passed to StartAsync.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_connection is not null)
            await _connection.DisposeAsync();
    }
}
