/*
 * Tests the transactional outbox with a file-backed SQLite context. Publish only stages an event.
 * SaveChanges writes it as an OutboxMessage, and the save interceptor enqueues ProcessOutboxJob
 * through IBackgroundJobClient, which RecordingJobClient captures here instead of Hangfire. The
 * tests then run the job themselves. The job reads pending messages, resolves each type through
 * the registry, dispatches it to the handler and marks it processed, or closes it with an error
 * when the type is unknown. Several runs side by side must still deliver each message once.
 */
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Events;
using CalvoRia.SharedKernel.Infrastructure;
using Hangfire;
using Hangfire.Common;
using Hangfire.States;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SharedKernel.Tests;

public class OutboxTests
{
    [Fact]
    public async Task Published_event_is_stored_with_the_save_then_dispatched_and_marked_processed()
    {
        await using var connection = await OpenDatabaseAsync();
        var jobs = new RecordingJobClient();
        var received = new List<PaymentFiscalizedEvent>();
        await using var sp = BuildServices(connection, jobs, received);

        var workflowId = Guid.NewGuid();
        await using (var scope = sp.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ProbeDbContext>();
            await db.Database.EnsureCreatedAsync();
            scope.ServiceProvider.GetRequiredService<IEventPublisher<ProbeDbContext>>()
                .Publish(new PaymentFiscalizedEvent(workflowId, "https://fdms.example/qr", "VC-1"));
            // Before the save the outbox table is empty, so publishing alone writes nothing.
            Assert.Empty(await db.OutboxMessages.AsNoTracking().ToListAsync());
            await db.SaveChangesAsync();
        }

        // The save interceptor enqueued the outbox job; run what it enqueued.
        var job = Assert.Single(jobs.Created);
        Assert.Equal(typeof(ProcessOutboxJob<ProbeDbContext>), job.Type);
        await using (var scope = sp.CreateAsyncScope())
        {
            // Calls the recorded job's method by reflection on an instance resolved from a new
            // scope, passing the CancellationToken as the single argument, then awaits the
            // returned Task.
            await (Task)job.Method.Invoke(scope.ServiceProvider.GetRequiredService(job.Type), [CancellationToken.None])!;
        }

        var evt = Assert.Single(received);
        Assert.Equal(new PaymentFiscalizedEvent(workflowId, "https://fdms.example/qr", "VC-1"), evt);
        await using (var scope = sp.CreateAsyncScope())
        {
            var message = await scope.ServiceProvider.GetRequiredService<ProbeDbContext>().OutboxMessages.SingleAsync();
            Assert.True(message.IsProcessed);
            Assert.Null(message.Error);
            // The stored Type is longer than the full name, as in the "Gone.Event, Gone" form
            // below, so only its start is checked.
            Assert.StartsWith(typeof(PaymentFiscalizedEvent).FullName!, message.Type);
        }
    }

    [Fact]
    public async Task Message_of_an_unknown_event_type_is_closed_with_an_error()
    {
        await using var connection = await OpenDatabaseAsync();
        await using var sp = BuildServices(connection, new RecordingJobClient(), []);
        await using var scope = sp.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ProbeDbContext>();
        await db.Database.EnsureCreatedAsync();
        // The type named here cannot be resolved. The job still closes the message as processed,
        // with an error naming the type, rather than leaving it pending.
        db.OutboxMessages.Add(new OutboxMessage { Type = "Gone.Event, Gone", Content = "{}", OccurredOnUtc = DateTimeOffset.UtcNow });
        db.SaveChanges();

        await scope.ServiceProvider.GetRequiredService<ProcessOutboxJob<ProbeDbContext>>().ExecuteAsync(CancellationToken.None);

        var message = await db.OutboxMessages.AsNoTracking().SingleAsync();
        Assert.True(message.IsProcessed);
        Assert.Contains("Gone.Event", message.Error);
    }

    [Fact]
    public async Task Concurrent_runs_of_the_outbox_job_dispatch_each_pending_message_once()
    {
        await using var connection = await OpenDatabaseAsync();
        var received = new List<PaymentFiscalizedEvent>();
        await using var sp = BuildServices(connection, new RecordingJobClient(), received);
        await using (var scope = sp.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ProbeDbContext>();
            await db.Database.EnsureCreatedAsync();
            for (var i = 0; i < 3; i++)
                scope.ServiceProvider.GetRequiredService<IEventPublisher<ProbeDbContext>>()
                    .Publish(new PaymentFiscalizedEvent(Guid.NewGuid(), "https://fdms.example/qr", $"VC-{i}"));
            await db.SaveChangesAsync();
        }

        // As Hangfire's workers run the jobs enqueued after several saves: side by side, each from its own scope.
        await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Run(async () =>
        {
            await using var scope = sp.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<ProcessOutboxJob<ProbeDbContext>>().ExecuteAsync(CancellationToken.None);
        })));

        // Sorted because the concurrent runs can deliver the events in any order.
        Assert.Equal(["VC-0", "VC-1", "VC-2"], received.Select(e => e.VerificationCode).Order());
    }

    /// <summary>A database file each context opens its own connection to, as the modules' contexts do.</summary>
    private static async Task<SqliteConnection> OpenDatabaseAsync()
    {
        var connection = new SqliteConnection($"Data Source={Path.Combine(Directory.CreateTempSubdirectory("outbox-").FullName, "outbox.db")}");
        await connection.OpenAsync();
        return connection;
    }

    private static ServiceProvider BuildServices(SqliteConnection connection, RecordingJobClient jobs, List<PaymentFiscalizedEvent> received)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddSingleton<IBackgroundJobClient>(jobs);
        // One interceptor instance is attached to every context's options, so each SaveChanges
        // passes through it.
        services.AddSingleton<OutboxTriggerInterceptor<ProbeDbContext>>();
        services.AddDbContext<ProbeDbContext>((sp, o) => o.UseSqlite(connection.ConnectionString)
            .AddInterceptors(sp.GetRequiredService<OutboxTriggerInterceptor<ProbeDbContext>>()));
        services.AddScoped<IEventPublisher<ProbeDbContext>, OutboxEventPublisher<ProbeDbContext>>();
        services.AddSingleton<IIntegrationEventTypeRegistry, IntegrationEventTypeRegistry>();
        services.AddScoped<EventDispatcher>();
        services.AddScoped<ProcessOutboxHandler>();
        services.AddScoped<ProcessOutboxJob<ProbeDbContext>>();
        services.AddSingleton<IIntegrationEventHandler<PaymentFiscalizedEvent>>(new RecordingHandler(received));
        return services.BuildServiceProvider();
    }

    public sealed class ProbeDbContext(DbContextOptions<ProbeDbContext> options) : DbContext(options)
    {
        public DbSet<OutboxMessage> OutboxMessages => Set<OutboxMessage>();
    }

    private sealed class RecordingHandler(List<PaymentFiscalizedEvent> received) : IIntegrationEventHandler<PaymentFiscalizedEvent>
    {
        public Task HandleAsync(PaymentFiscalizedEvent @event, CancellationToken cancellationToken = default)
        {
            // The lock is needed because concurrent job runs call this handler in parallel and
            // List is not thread-safe.
            lock (received) received.Add(@event);
            return Task.Delay(50, cancellationToken); // a handler's own calls take a while
        }
    }

    private sealed class RecordingJobClient : IBackgroundJobClient
    {
        public List<Job> Created { get; } = [];

        public string Create(Job job, IState state)
        {
            Created.Add(job);
            // The running count serves as the job id. ChangeState is never exercised and returns
            // false.
            return Created.Count.ToString();
        }

        public bool ChangeState(string jobId, IState state, string expectedState) => false;
    }
}
