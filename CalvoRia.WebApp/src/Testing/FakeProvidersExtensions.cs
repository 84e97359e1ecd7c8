using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace CalvoRia.WebApp.Testing
{
    public static class FakeProvidersExtensions
    {
        public const string EnabledKey = "Testing:FakeProviders";

        public static IServiceCollection AddFakeProvidersIfConfigured(
            this IServiceCollection services, IConfiguration configuration)
        {
            // A missing key reads as false, which leaves the service collection untouched.
            if (!configuration.GetValue<bool>(EnabledKey))
                return services;

            // Keyed by Fake -- and nothing else, which is what makes this safe. The other
            // providers keep their own registrations, so selecting any of them still resolves
            // the genuine service. Only the configured active provider can resolve THIS one.
            services.AddKeyedScoped<IErpService, FakeErpService>(ActiveErpProvider.Fake.ToString());

            // The fake Soltevik stands where the real one was. If the real one were left
            // registered against ISoltevikService, every chain would resolve to whichever
            // registration happened to win.
            services.RemoveAll<ISoltevikService>();
            // Added after RemoveAll, so this is the only ISoltevikService registration, whatever was
            // registered before this call.
            services.AddScoped<ISoltevikService, FakeSoltevikService>();

            return services;
        }
    }
}
