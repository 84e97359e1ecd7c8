/*
 * Immutable value bundling an integration, its status and the IsRunningErp flag.
 */
using CalvoRia.WebApp.Services.Integrations;

namespace CalvoRia.WebApp.Services.Features;

public sealed record IntegrationSupply(IntegrationDescriptor Integration, IntegrationStatus Status, bool IsRunningErp);
