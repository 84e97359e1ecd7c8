// Stand-in for the Sage Pastel Bridge service: start with `dotnet run --project stubs/SagePastelBridge -- --config <bridge-config.json>`.
SagePastelBridge.BridgeHost.Build(args).Run();
