using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using WeldaLio.Agent.Services;
using WeldaLio.SigningHub;
using WeldaLio.Shared.DTOs;
using static WeldaLio.Agent.Tests.AgentEnv;

namespace WeldaLio.Agent.Tests;

/// <summary>Hub komutlarıyla başlayan işler: bağlanma, token durumu, imza, PIN testi, zincir, uzaktan imza.</summary>
[Collection("agent")]
public class HubJobTests(AgentEnv env)
{
    static string StatusFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".weldalio", "agent-status.json");

    [Fact]
    public async Task Agent_joins_its_certificates_tc_room_reports_holder_and_writes_status_file()
    {
        await using var agent = await env.StartAgent();
        Assert.Contains("ayşe yılmaz", await env.Get("/agents"));
        // This is polled because StartAgent only waits for the hub listing, not for the file.
        await Until(() => Task.FromResult(File.Exists(StatusFile) && File.ReadAllText(StatusFile).Contains(Tc)));
        // The check is an exact fragment, so key order and the lack of spaces matter.
        Assert.Contains("\"connected\":true,\"localPort\":5383", File.ReadAllText(StatusFile));
    }

    [Fact]
    public async Task Agent_reregisters_after_the_hub_comes_back()
    {
        // A separate hub on its own URL, so stopping it leaves the shared hub untouched.
        const string url = "http://127.0.0.1:5384";
        var hub = HubStandIn.Build(url);
        await hub.StartAsync();
        // waitTc is null because the fixture's wait would query the shared hub. It also means
        // disposing the agent skips the shared-hub wait; hub2, declared later, is disposed before
        // the agent.
        await using var agent = await env.StartAgent(null, ("Api:HubUrl", url + "/hubs/signing"));
        using var http = new HttpClient { BaseAddress = new Uri(url) };
        await Until(async () => (await http.GetStringAsync("/agents")).Contains(Tc));
        await hub.DisposeAsync();
        await using var hub2 = HubStandIn.Build(url);
        await hub2.StartAsync();
        // The same agent must reappear on the restarted hub within 60 s without being restarted.
        await Until(async () => (await http.GetStringAsync("/agents")).Contains(Tc), 60);
    }

    [Fact]
    public async Task Without_token_demo_mode_reports_the_demo_identity_and_signs_with_the_demo_certificate()
    {
        using var _ = NoToken();
        await using var agent = await env.StartAgent(DemoTc, ("Agent:DemoMode", "true"), ("Agent:DemoTc", DemoTc));
        Assert.Contains("Demo Kullanıcı", await env.Get("/agents"));
        var res = await env.Http.PostAsync($"/sign?tc={DemoTc}&page=1&x=50&y=50&w=200&h=60", new ByteArrayContent(BlankPdf()));
        AssertValidSignature(await res.Content.ReadAsByteArrayAsync(), "WeldaLio Demo Imza");
    }

    [Fact]
    public async Task Without_token_or_demo_mode_signing_answers_token_missing()
    {
        await using var agent = await env.StartAgent();
        // The token is removed only after StartAgent has seen the agent listed under Tc, so only
        // the sign call meets the missing token.
        using var _ = NoToken();
        var res = await env.Http.PostAsync($"/sign?tc={Tc}&page=1&x=50&y=50&w=200&h=60&pin={Pin}", new ByteArrayContent(BlankPdf()));
        Assert.False(res.IsSuccessStatusCode);
        Assert.Contains("Token takılı değil", await res.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SignPdf_round_trip_gives_a_valid_signature_with_the_box_text_and_the_chain()
    {
        await using var agent = await env.StartAgent();
        // Relative box: with the 792 × 612 page, x 0.5 × 792 = 396, w 0.3 × 792 ≈ 238, h 0.1 × 612
        // ≈ 62. 612 − 0.2 × 612 ≈ 490 from the top, which matches the pdftotext crop below.
        var res = await env.Http.PostAsync($"/sign?tc={Tc}&page=1&x=0.5&y=0.1&w=0.3&h=0.1&relative=true&pin={Pin}", new ByteArrayContent(BlankPdf()));
        var pdf = await res.Content.ReadAsByteArrayAsync();
        AssertValidSignature(pdf, "ayşe yılmaz");
        var text = Poppler("pdftotext", pdf, "-x", "396", "-y", "490", "-W", "238", "-H", "62");
        Assert.Contains("Dijital olarak imzalayan", text);
        Assert.Contains("Ayşe YILMAZ", text);
        // Latin-1 maps each byte to one char. The first /Contents hex string is decoded as CMS
        // data, and its certificates must include the test CA.
        var contents = Regex.Match(Encoding.Latin1.GetString(pdf), @"/Contents\s*<([0-9A-Fa-f]+)>").Groups[1].Value;
        var certs = new CmsSignedData(Convert.FromHexString(contents)).GetCertificates().EnumerateMatches(null).Select(c => c.SubjectDN.ToString());
        Assert.Contains(certs, s => s.Contains("CN=WeldaLio Test CA"));
    }

    [Fact]
    public async Task TestPin_tells_right_wrong_and_no_token()
    {
        await using var agent = await env.StartAgent();
        async Task<TestPinResult> Test(string pin) =>
            (await (await env.Http.PostAsync($"/testpin?tc={Tc}&pin={pin}", null)).Content.ReadFromJsonAsync<TestPinResult>())!;
        Assert.True((await Test(Pin)).Success);
        var wrong = await Test("000000");
        Assert.False(wrong.Success);
        Assert.StartsWith("PIN YANLIŞ.", wrong.Message);
        using var _ = NoToken();
        Assert.Contains("Token takılı değil", (await Test(Pin)).Message);
    }

    [Fact]
    public async Task Remote_signing_builds_a_valid_pdf_from_the_chain_and_hash_signatures()
    {
        await using var agent = await env.StartAgent();
        // ChainCns splits the response on quotes and keeps the text between "CN=" and the next
        // comma. The leaf comes first, then the CA.
        Assert.Equal(["ayşe yılmaz", "WeldaLio Test CA"], await ChainCns());
        var res = await env.Http.PostAsync($"/remote-sign?tc={Tc}&page=1&x=50&y=50&w=200&h=60&pin={Pin}", new ByteArrayContent(BlankPdf()));
        AssertValidSignature(await res.Content.ReadAsByteArrayAsync(), "ayşe yılmaz");

        async Task<string[]> ChainCns() => (await env.Get($"/chain?tc={Tc}")).Split('"').Where(s => s.Contains("CN=")).Select(s => s.Split("CN=")[1].Split(',')[0]).ToArray();
    }

    [Fact]
    public void Remote_hash_signature_verifies_with_the_leaf_certificate_and_needs_the_right_pin()
    {
        // Runs without an agent or hub, using the driver path the fixture's environment provides.
        var driver = Environment.GetEnvironmentVariable("OTO_PKCS11_DRIVER")!;
        var leaf = new X509CertificateParser().ReadCertificate(PdfSigningService.GetCertChainForRemote(driver).ChainDer[0]);
        byte[] message = "imzalanacak veri"u8.ToArray();
        var verifier = SignerUtilities.GetSigner("SHA256withRSA");
        verifier.Init(false, leaf.GetPublicKey());
        verifier.BlockUpdate(message);
        // A SHA256withRSA verify with the leaf key over the raw message, so the returned bytes
        // must be that signature of the message.
        Assert.True(verifier.VerifySignature(PdfSigningService.SignMessageForRemote(driver, Pin, message)));
        // Any exception type passes; only the failure on a wrong PIN is checked.
        Assert.ThrowsAny<Exception>(() => PdfSigningService.SignMessageForRemote(driver, "000000", message));
    }
}
