using WeldaLio.Agent.Token;
using static WeldaLio.Agent.Tests.AgentEnv;

namespace WeldaLio.Agent.Tests;

/// <summary>Yerel köprü: PIN'i saklar, yerel sayfadan gelen PDF'i imzalar.</summary>
[Collection("agent")]
public class LocalSignServerTests(AgentEnv env) : IDisposable
{
    readonly HttpClient _local = new() { BaseAddress = new Uri("http://127.0.0.1:5383") };

    /// <summary>
    /// xUnit calls Dispose after each test, so a PIN stored by one test never carries into the
    /// next.
    /// </summary>
    public void Dispose() => PinStore.Set(null);

    [Fact]
    public async Task Local_pin_signs_local_pdfs_and_wins_over_the_servers_pin()
    {
        await using var agent = await env.StartAgent();
        var pin = await _local.PostAsync("/pin", new StringContent(Pin));
        // The bridge answers with a wildcard CORS origin.
        Assert.Equal("*", pin.Headers.GetValues("Access-Control-Allow-Origin").Single());
        var local = await _local.PostAsync("/sign?page=1&x=50&y=50&w=200&h=60", new ByteArrayContent(BlankPdf()));
        AssertValidSignature(await local.Content.ReadAsByteArrayAsync(), "ayşe yılmaz");
        // The hub request sends pin=000000, yet the signature must still be valid, so the stored
        // local PIN is what gets used.
        var hub = await env.Http.PostAsync($"/sign?tc={Tc}&page=1&x=50&y=50&w=200&h=60&pin=000000", new ByteArrayContent(BlankPdf()));
        AssertValidSignature(await hub.Content.ReadAsByteArrayAsync(), "ayşe yılmaz");
    }

    [Fact]
    public async Task Without_token_or_demo_mode_local_signing_answers_an_error()
    {
        await using var agent = await env.StartAgent();
        using var _ = NoToken();
        var res = await _local.PostAsync("/sign?page=1&x=50&y=50&w=200&h=60", new ByteArrayContent(BlankPdf()));
        Assert.False(res.IsSuccessStatusCode);
        Assert.Contains("Token takılı değil", await res.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_second_agent_on_the_same_port_runs_on_without_the_bridge()
    {
        await using var first = await env.StartAgent();
        await using var second = await env.StartAgent();
        // Starting a second agent on the same port must not throw, and the port still answers /pin
        // with 204.
        Assert.Equal(System.Net.HttpStatusCode.NoContent, (await _local.PostAsync("/pin", new StringContent(Pin))).StatusCode);
    }
}
