// Stand-in for the RingCentral platform: starts the platform's web app (see Platform.cs).
await RingCentralServer.Platform.Build(args).RunAsync();
