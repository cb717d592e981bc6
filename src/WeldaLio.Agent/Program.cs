/*
 * Builds a host with the agent's singleton services and starts it. It then creates the hub agent
 * from that container and starts it with the ApplicationStopping token, so the agent stops when
 * host shutdown begins. Finally it waits until shutdown completes.
 */
using WeldaLio.Agent.Services;

// The content root is the executable's folder, so appsettings files load from there whatever the
// working directory is.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddAgentServices();

using var host = builder.Build();
await host.StartAsync();
await using var agent = ActivatorUtilities.CreateInstance<AgentHubService>(host.Services);
await agent.StartAsync(host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
await host.WaitForShutdownAsync();

/// <summary>Ajanın servis kayıtları; testler ajanı da bu kayıtlarla kurar.</summary>
public static class AgentServices
{
    public static IServiceCollection AddAgentServices(this IServiceCollection services) => services
        .AddSingleton<PdfSigningService>().AddSingleton<DemoSigningService>().AddSingleton<CertificateGeneratorService>()
        .AddSingleton<BatchSigningService>().AddSingleton<PinTestService>().AddSingleton<LocalSignServer>();
}
