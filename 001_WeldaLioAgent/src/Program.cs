using WeldaLio.Agent.Services;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddSingleton<PdfSigningService>();
builder.Services.AddSingleton<DemoSigningService>();
builder.Services.AddSingleton<CertificateGeneratorService>();
builder.Services.AddSingleton<BatchSigningService>();
builder.Services.AddSingleton<PinTestService>();
builder.Services.AddSingleton<LocalSignServer>();

using var host = builder.Build();
await host.StartAsync();
await using var agent = ActivatorUtilities.CreateInstance<AgentHubService>(host.Services);
await agent.StartAsync(host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
await host.WaitForShutdownAsync();
