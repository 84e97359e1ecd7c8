/*
 * Checks that the resolved IErpService passes three currency-related calls through to whichever
 * keyed provider is active. A recording DispatchProxy is registered under the "Sage" key, and that
 * key is also made the active provider. The proxy logs each method name together with any "ZWG"
 * argument, then answers with an already-completed task.
 */
using System.Reflection;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrofen.Tests;

/// <summary>The ERP integration adapter hands the currency members to the active provider instead of its own defaults.</summary>
public sealed class AdapterForwardingTests(DalrofenFixture fixture) : IClassFixture<DalrofenFixture>
{
    [Fact]
    public async Task Currency_overloads_and_currency_list_reach_the_active_provider()
    {
        var provider = DispatchProxy.Create<IErpService, RecordingProvider>();
        // The extra callback runs after module registration and registers the proxy under the same
        // key that configuration marks as active.
        using var sp = fixture.CreateServices("Sage", s => s.AddKeyedScoped("Sage", (_, _) => provider));
        var erp = sp.CreateScope().ServiceProvider.GetRequiredService<IErpService>();

        await erp.GenerateStatementAsync("1002", 2026, 3, "ZWG");
        await erp.GetLatestBillingPeriodAsync("ZWG");
        await erp.GetStatementCurrenciesAsync();

        Assert.Equal(["GenerateStatementAsync ZWG", "GetLatestBillingPeriodAsync ZWG", "GetStatementCurrenciesAsync "],
            ((RecordingProvider)provider).Calls);
    }

    /// <summary>
    /// A DispatchProxy that keeps every call in order and returns default results, so the test sees
    /// only what the adapter forwards.
    /// </summary>
    public class RecordingProvider : DispatchProxy
    {
        public List<string> Calls { get; } = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Only arguments equal to "ZWG" are kept, so the parameterless call is logged as
            // "GetStatementCurrenciesAsync " with a trailing space.
            Calls.Add($"{method!.Name} {string.Join(",", args!.OfType<string>().Where(a => a == "ZWG"))}");
            // Takes the T of Task<T>; every method called in this test returns a generic task.
            var result = method.ReturnType.GetGenericArguments()[0];
            // Builds Task.FromResult<T> by reflection, passing default(T) for value types and null
            // otherwise.
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
        }
    }
}
