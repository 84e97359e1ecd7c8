// Stand-in for the ZIMRA FDMS fiscal gateway: start with
//   dotnet run --project stubs/FdmsGateway -- --urls http://127.0.0.1:5280
FdmsGateway.GatewayApp.Build(args).Run();
