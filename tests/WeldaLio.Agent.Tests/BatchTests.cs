using System.Net.Http.Json;
using System.Text.Json.Nodes;
using SkiaSharp;
using WeldaLio.Shared.DTOs;
using static WeldaLio.Agent.Tests.AgentEnv;

namespace WeldaLio.Agent.Tests;

/// <summary>Toplu sertifika: satır başına sertifika + kimlik kartı, özet, duraklat/sürdür/iptal.</summary>
[Collection("agent")]
public class BatchTests(AgentEnv env)
{
    /// <summary>
    /// Row i gets TC 10000000000 + i (row 3 → "10000000003"), which later finds its files. Row 2
    /// has an empty training centre, and only row 1 carries the photo. Each command writes to its
    /// own new temp folder.
    /// </summary>
    static BatchProcessCommand Command(int rows, string? photo = null) => new(Guid.NewGuid(), Guid.NewGuid(),
        Enumerable.Range(1, rows).Select(i => new BatchPersonRow(i, $"F{i}", $"{10000000000 + i}", $"kişi {i} öztürk", $"BLG-{i}",
            new DateTime(2026, 3, i), new DateTime(2029, 3, i), $"https://dogrula.example/{i}", i == 2 ? "" : $"Merkez {i}",
            i == 1 ? photo : null)).ToList(),
        1, 500, 40, 220, 60, Path.Combine(Path.GetTempPath(), "weldalio-batch-" + Guid.NewGuid()), "Toplu Merkez");

    async Task<JsonNode> Run(BatchProcessCommand cmd, string tc = Tc, string pin = Pin, Func<Task>? during = null)
    {
        // The endpoint must answer with exactly "queued" before polling begins.
        var queued = await env.Http.PostAsJsonAsync($"/batch?tc={tc}&pin={pin}", cmd);
        Assert.Equal("queued", await queued.Content.ReadAsStringAsync());
        if (during != null) await during();
        JsonNode? state = null;
        // state is assigned inside the lambda, so the last fetched state, the one holding the
        // summary, is returned. Jobs get up to 120 s.
        await Until(async () => (state = JsonNode.Parse(await env.Get($"/batch/{cmd.BatchJobId}")))?["summary"] is JsonObject, 120);
        return state!;
    }

    static (int Total, int Done, int Failed) Summary(JsonNode s) =>
        ((int)s["summary"]!["total"]!, (int)s["summary"]!["done"]!, (int)s["summary"]!["failed"]!);

    [Fact]
    public async Task Batch_stores_signed_certificates_and_id_cards_for_every_row()
    {
        await using var agent = await env.StartAgent();
        // A solid red 60 × 80 image is sent as base64 PNG for row 1 only.
        using var photo = new SKBitmap(60, 80);
        photo.Erase(SKColors.Red);
        var cmd = Command(3, Convert.ToBase64String(SKImage.FromBitmap(photo).Encode(SKEncodedImageFormat.Png, 100).ToArray()));
        var state = await Run(cmd);
        Assert.Equal((3, 3, 0), Summary(state));
        Assert.Equal(3, state["rows"]!.AsArray().Count);
        var files = state["files"]!.AsArray().Select(f => (string)f!).ToList();
        // Three rows, each with one PDF and one PNG, give six files.
        Assert.Equal(6, files.Count);
        foreach (var row in cmd.Rows)
        {
            var pdf = File.ReadAllBytes(files.Single(f => f.Contains(row.TcNo) && f.EndsWith(".pdf")));
            AssertValidSignature(pdf, "ayşe yılmaz");
            var text = Poppler("pdftotext", pdf);
            foreach (var field in new[] { row.BelgeNo, row.FullName, $"{row.GecerlilikDate:dd.MM.yyyy}", $"{row.BelgeDate:dd.MM.yyyy} tarihinde",
                         row.EgitimMerkezi == "" ? "Toplu Merkez" : row.EgitimMerkezi, "Dr. Mehmet Kaya", row.QrUrl })
                Assert.Contains(field, text);
            using var card = SKBitmap.Decode(files.Single(f => f.Contains(row.TcNo) && f.EndsWith(".png")));
            // That pixel must be strongly red exactly when the row had a photo: true for row 1,
            // false for rows 2 and 3.
            Assert.Equal(row.PhotoBase64 != null, card.GetPixel(160, 250).Red > 200 && card.GetPixel(160, 250).Green < 60);
        }
    }

    [Fact]
    public async Task Demo_batch_signs_with_the_demo_certificate()
    {
        // The token is removed before the agent starts, so the demo certificate must be used for
        // the whole job.
        using var _ = NoToken();
        await using var agent = await env.StartAgent(DemoTc, ("Agent:DemoMode", "true"), ("Agent:DemoTc", DemoTc));
        var state = await Run(Command(1), DemoTc);
        Assert.Equal((1, 1, 0), Summary(state));
        AssertValidSignature(File.ReadAllBytes(state["files"]!.AsArray().Select(f => (string)f!).Single(f => f.EndsWith(".pdf"))), "WeldaLio Demo Imza");
    }

    [Fact]
    public async Task Wrong_pin_or_missing_token_fails_every_row()
    {
        await using var agent = await env.StartAgent();
        var wrong = await Run(Command(2), pin: "000000");
        Assert.Equal((2, 0, 2), Summary(wrong));
        // With a wrong PIN both rows fail, and each row's error carries the PKCS#11 code
        // CKR_PIN_INCORRECT.
        Assert.All(wrong["rows"]!.AsArray(), r => Assert.Contains("CKR_PIN_INCORRECT", (string)r!["error"]!));
        // The same agent is reused. With the token gone, both rows fail again; the error text is
        // not checked.
        using var _ = NoToken();
        Assert.Equal((2, 0, 2), Summary(await Run(Command(2))));
    }

    [Fact]
    public async Task Pause_holds_rows_resume_goes_on_and_cancel_stops_early()
    {
        await using var agent = await env.StartAgent();
        // Waits for the first row, pauses, then samples the row count twice 1.5 s apart. Both
        // samples must be equal and below the total before the given actions are posted.
        async Task<JsonNode> Control(BatchProcessCommand cmd, params string[] actions) => await Run(cmd, during: async () =>
        {
            await Until(async () => JsonNode.Parse(await env.Get($"/batch/{cmd.BatchJobId}"))!["rows"]!.AsArray().Count > 0);
            await env.Http.PostAsync($"/batch/{cmd.BatchJobId}/pause?tc={Tc}", null);
            await Task.Delay(1500);
            var held = JsonNode.Parse(await env.Get($"/batch/{cmd.BatchJobId}"))!["rows"]!.AsArray().Count;
            await Task.Delay(1500);
            Assert.Equal(held, JsonNode.Parse(await env.Get($"/batch/{cmd.BatchJobId}"))!["rows"]!.AsArray().Count);
            Assert.True(held < cmd.Rows.Count);
            foreach (var action in actions) await env.Http.PostAsync($"/batch/{cmd.BatchJobId}/{action}?tc={Tc}", null);
        });
        // After resume, all 12 rows finish and none fail.
        Assert.Equal((12, 12, 0), Summary(await Control(Command(12), "resume")));
        var cancelled = Summary(await Control(Command(12), "cancel"));
        // After cancel, fewer than 12 rows are done. The tuple is printed if this fails.
        Assert.True(cancelled.Done < 12, cancelled.ToString());
    }
}
