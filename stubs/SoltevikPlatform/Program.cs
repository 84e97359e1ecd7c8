// Stand-in for the Soltevik platform REST API (outside server): start with
//   dotnet run --project stubs/SoltevikPlatform -- --urls http://127.0.0.1:5290
// Routes match CalvoRia.Modules.Payments's SoltevikServiceAdapter; data lives in memory (Platform.cs). Payments, reversals and settlements
// come in through /admin/* (what a payer, a bank or an operator would do on the real platform).
SoltevikPlatform.SoltevikPlatformServer.Build(args).Run();
