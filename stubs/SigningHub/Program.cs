// İmza sunucusunun (SignalR hub) stand-in'i: giriş noktası; yalnız 127.0.0.1:5282'de dinler.
await WeldaLio.SigningHub.HubStandIn.Build("http://127.0.0.1:5282", args).RunAsync();
