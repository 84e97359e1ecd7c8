// Stand-in for the Dalrofen ERP gRPC server (outside server). Plain-text HTTP/2 on the given --urls; the ledger is
// seeded from the "Ledger" configuration section (appsettings.json) or by the caller.
using DalrofenErp;
using Microsoft.AspNetCore.Server.Kestrel.Core;

DalrofenErpServer.Build(args).Run();

namespace DalrofenErp
{
    public static class DalrofenErpServer
    {
        public static WebApplication Build(string[] args, LedgerSeed? seed = null)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.ConfigureKestrel(k => k.ConfigureEndpointDefaults(l => l.Protocols = HttpProtocols.Http2));
            builder.Services.AddGrpc(o => o.Interceptors.Add<GateInterceptor>());
            var ledger = new Ledger();
            ledger.Seed(seed ?? builder.Configuration.GetSection("Ledger").Get<LedgerSeed>() ?? new LedgerSeed());
            builder.Services.AddSingleton(ledger);

            var app = builder.Build();
            app.MapGrpcService<ReceiptingStandIn>();
            app.MapGrpcService<DebtorsStandIn>();
            app.MapGrpcService<HumanResourcesStandIn>();
            return app;
        }
    }
}
