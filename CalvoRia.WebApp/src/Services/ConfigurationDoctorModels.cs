using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.WebApp.Services;

public enum ReadinessState { Ready, NeedsAttention, Blocked }

public enum FeatureFlagState { Enabled, Disabled, Staged }

/// <summary>What the configuration doctor found in the effective settings.</summary>
public sealed record ConfigurationDoctorReport
{
    public ReadinessState ReadinessState { get; init; }
    public IReadOnlyList<DoctorAction> Actions { get; init; } = [];
    public IReadOnlyList<ConfigurationDoctorIssue> Issues { get; init; } = [];
    public IReadOnlyList<PendingRestartSummary> PendingRestarts { get; init; } = [];
    public IReadOnlyList<UnknownConfigurationKey> UnknownKeys { get; init; } = [];
    public IReadOnlyList<FeatureFlagSummary> FeatureFlags { get; init; } = [];
    public IReadOnlyList<OverrideSource> OverrideSources { get; init; } = [];
    public IReadOnlyList<ConfigurationSettingEvaluation> EvaluatedSettings { get; init; } = [];
    public int UnhealthyDependencyCount { get; init; }
    public int DegradedDependencyCount { get; init; }
    /// <summary>
    /// Only issues whose severity is exactly "critical" are counted as missing required values.
    /// </summary>
    public int MissingRequiredCount => Issues.Count(i => i.Severity == "critical");
    public int PendingRestartCount => PendingRestarts.Count;
    public int UnknownKeyCount => UnknownKeys.Count;
}

public sealed record DoctorAction(string Title, string Description, string Href, string Icon, string Severity);

/// <summary>Severity "critical" blocks its integration; "warning" does not.</summary>
public sealed record ConfigurationDoctorIssue(string Severity, string Key, string Title, string Description, string? Category, string Href);

public sealed record PendingRestartSummary(string Key, string Description, string? RestartReason, string? Category, DateTimeOffset ChangedAt, string? ChangedBy);

public sealed record UnknownConfigurationKey(string Key, string? Value)
{
    /// <summary>
    /// A null value is shown as an empty string.
    /// </summary>
    public string DisplayValue => Value ?? "";
}

public sealed record FeatureFlagSummary(string Key, string Name, string Description, FeatureFlagState State, int ControlledSettingCount);

/// <summary>A configuration layer, lowest Order first (later layers win).</summary>
public sealed record OverrideSource(int Order, string Name, string Scope, string Notes, bool RequiresRestart);

/// <summary>How one defined setting stands: its effective value, where it came from, and what is wrong with it.</summary>
public sealed record ConfigurationSettingEvaluation(
    string Key,
    string? EffectiveValue,
    bool IsMissingRequired,
    bool PendingRestart,
    string? Problem);

/// <summary>A defined setting with its effective value, as the settings tables show it.</summary>
public sealed record ConfigurationSettingViewModel
{
    public required string Key { get; init; }
    public string DisplayName { get; init; } = "";
    public string Description { get; init; } = "";
    public string? Value { get; init; }
    public string? DefaultValue { get; init; }
    public string? Category { get; init; }
    public string? Subcategory { get; init; }
    public int DisplayOrder { get; init; }
    public ConfigurationDataType DataType { get; init; }
    public string? AllowedValues { get; init; }
    public bool IsSecret { get; init; }
    public bool IsRequired { get; init; }
    public bool RequiresRestart { get; init; }
    public string? RestartReason { get; init; }
    /// <summary>
    /// A null or empty value counts as not configured, even when a default exists.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(Value);
}

public interface IConfigurationManagementService
{
    Task<List<ConfigurationSettingViewModel>> GetSettingsByCategoryAsync(string category, CancellationToken cancellationToken = default);

    Task<(bool Success, string? ErrorMessage)> SaveSettingAsync(string key, string value, CancellationToken cancellationToken = default);
}

/// <summary>A connection test's outcome.</summary>
public sealed record TestResult(bool Success, string Message, string? Details, TimeSpan Duration, bool Degraded);

public interface IConnectionTestService
{
    Task<TestResult> TestErpAsync(string provider, string url, bool bypassSslValidation, CancellationToken cancellationToken = default);

    Task<TestResult> TestFdmsAsync(string apiUrl, int deviceId, string deviceModelName, string deviceModelVersion,
        System.Security.Cryptography.X509Certificates.X509Certificate2? certificate, CancellationToken cancellationToken = default);
}
