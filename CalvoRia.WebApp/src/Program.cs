using Serilog;

namespace CalvoRia.WebApp;

public static class Program
{
    public static async Task Main(string[] args)
    {
        try
        {
            await SyncWebApp.Build(args).RunAsync();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "CalvoRia Web App terminated unexpectedly");
        }
        finally
        {
            await Log.CloseAndFlushAsync();
        }
    }
}
