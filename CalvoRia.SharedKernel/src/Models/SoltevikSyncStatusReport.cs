/*
 * Holds a status snapshot reported by one running instance. It covers host, version and build
 * details, update state, workload counts, memory use and a list of named components, each with its
 * own status. Both are mutable classes, so a report can be filled in step by step.
 */
namespace CalvoRia.SharedKernel.Models
{
    public sealed class SoltevikSyncStatusReport
    {
        /// <summary>
        /// The null! only silences the nullable warning; InstanceId stays null until assigned.
        /// </summary>
        public string InstanceId { get; set; } = null!;
        public string MachineName { get; set; } = string.Empty;
        public DateTimeOffset ReportedAt { get; set; }
        public DateTimeOffset? StartedAt { get; set; }
        public string? Version { get; set; }
        public string? AppVersion { get; set; }
        public string? BuildSha { get; set; }
        public string? Channel { get; set; }
        public string? Machine { get; set; }
        public string? OperatingSystem { get; set; }
        public DateTimeOffset? StartupTime { get; set; }
        public string? ActiveErpProvider { get; set; }
        public string? UpdateAvailability { get; set; }
        public string? UpdateStatus { get; set; }
        public DateTimeOffset? LastUpdateAttemptAt { get; set; }
        public string? LastUpdateFailure { get; set; }
        /// <summary>
        /// OverallStatus starts as Healthy, as does each component's Status, so a report reads
        /// healthy unless code sets another value.
        /// </summary>
        public string OverallStatus { get; set; } = "Healthy";
        public int ActiveJobCount { get; set; }
        public int WorkerCount { get; set; }
        public int MemoryUsageMB { get; set; }
        public bool IsProcessing { get; set; }
        /// <summary>
        /// Both lists start empty, so items can be added without a null check unless a list is
        /// replaced with null.
        /// </summary>
        public List<SoltevikSyncComponent> Components { get; set; } = new();
        public List<string> SupportedCapabilities { get; set; } = new();
    }

    public sealed class SoltevikSyncComponent
    {
        public string Name { get; set; } = string.Empty;
        public string Status { get; set; } = "Healthy";
        public string? Description { get; set; }
    }
}
