/*
 * Wires the Payslips module into dependency injection: a SQLite database context, a data
 * protector, the ERP payslip service chosen by configuration, the generation, distribution and
 * retention handlers, PDF and email services, and the job registrar with its schedule definitions.
 * When no ERP provider is configured or none can be resolved, a private null service answers every
 * call with a NotConfigured failure.
 */
using CalvoRia.Modules.Payslips.Application;
using CalvoRia.Modules.Payslips.Features.Payslips;
using CalvoRia.Modules.Payslips.Infrastructure;
using CalvoRia.Modules.Payslips.Services;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Contracts.Scheduling;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuestPDF.Infrastructure;

namespace CalvoRia.Modules.Payslips;

internal sealed class PayslipsServiceRegistrar : IModuleServiceRegistrar
{
    public int Priority => 50;

    public IServiceCollection RegisterServices(IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // QuestPDF requires a license type before it renders, so it is set here at registration.
        QuestPDF.Settings.License = LicenseType.Community;

        var dataDir = configuration.ResolveDataDirectory();
        // The module's own connection string wins, and the shared DefaultConnection is used only
        // when it is absent.
        var connectionString = configuration.GetConnectionString("PayslipsConnection")
            ?? configuration.GetConnectionString("DefaultConnection");
        connectionString = connectionString.NormalizeSqliteConnectionString(dataDir, "payslips.db");

        // Singleton — safe to resolve from the Hangfire root container as well as scopes.
        services.AddSingleton<IPayslipDataProtector, DpapiPayslipDataProtector>();

        services.AddDbContext<PayslipsDbContext>(options =>
        {
            options.UseSqlite(connectionString);
            // EF Core raises this warning when the model differs from the latest migration, and
            // ignoring it keeps that difference from stopping migration.
            options.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        // The interface resolves to the same scoped context instance, so both names share one unit
        // of work per scope.
        services.AddScoped<IPayslipDbContext>(sp => sp.GetRequiredService<PayslipsDbContext>());

        // The provider name is captured once here, so the factory below keeps this value even if
        // configuration changes later.
        var activeProvider = configuration["ErpSettings:ActiveProvider"];
        services.AddScoped<IPayslipService>(sp =>
        {
            if (string.IsNullOrWhiteSpace(activeProvider))
                return new NullPayslipService();
            try
            {
                // GetRequiredKeyedService throws InvalidOperationException when nothing is
                // registered under the key, so an ActiveProvider naming an absent plugin falls
                // back to the null service.
                return sp.GetRequiredKeyedService<IPayslipService>(activeProvider);
            }
            catch (InvalidOperationException)
            {
                return new NullPayslipService();
            }
        });

        services.AddScoped<PayslipGenerationHandler>();
        services.AddScoped<PayslipDistributionHandler>();

        // Registered scoped like the other payslip services.
        services.AddScoped<IPayslipDataStorage, SqlitePayslipDataStorage>();
        services.AddScoped<PayslipDataRetentionHandler>();

        // The retention cutoff is evaluated against an injectable clock rather
        // than DateTime.UtcNow, so the purge can be exercised deterministically.
        services.AddSingleton(TimeProvider.System);

        services.AddScoped<IPdfGenerator, PdfGenerator>();

        // Email is served by a placeholder implementation until the module can
        // resolve each sender's transport from the account store.
        services.AddScoped<IEmailService, UnavailableEmailService>();

        // Each definition is added as its own ScheduledJobDefinition singleton, so all three can
        // be resolved together as an enumerable.
        services.AddScoped<IRecurringJobRegistrar, PayslipsJobRegistrar>();
        foreach (var scheduled in PayslipsScheduledJobs.All)
            services.AddSingleton(scheduled);

        return services;
    }

    /// <summary>
    /// Both methods return the same Payslip.NotConfigured error, so callers get an ordinary ErrorOr
    /// failure.
    /// </summary>
    private sealed class NullPayslipService : IPayslipService
    {
        public Task<ErrorOr<List<string>>> GetEmployeeListAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<ErrorOr<List<string>>>(
                Error.Failure("Payslip.NotConfigured", "No ERP provider is configured. Set ErpSettings:ActiveProvider to use a payslip provider."));

        public Task<ErrorOr<PayslipResultDto>> GetPayslipAsync(string employeeNumber, int periodYear, int periodMonth, CancellationToken cancellationToken = default) =>
            Task.FromResult<ErrorOr<PayslipResultDto>>(
                Error.Failure("Payslip.NotConfigured", "No ERP provider is configured. Set ErpSettings:ActiveProvider to use a payslip provider."));
    }
}
