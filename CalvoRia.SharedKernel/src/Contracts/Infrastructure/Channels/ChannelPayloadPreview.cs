namespace CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;

/// <summary>
/// Headline-fields summary plus the full flattened JSON of the channel DTO,
/// as a single record so callers can switch between views without a second
/// query round-trip.
/// </summary>
public record ChannelPayloadPreview(
    Dictionary<string, string> Summary,
    string RawJson);
