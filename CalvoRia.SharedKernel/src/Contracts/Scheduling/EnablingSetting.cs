namespace CalvoRia.SharedKernel.Contracts.Scheduling;

// One enabling flag a `ScheduledJobDefinition` depends on, with the value it takes
// when nothing has been configured.
public sealed record EnablingSetting(string Key, bool Default);
