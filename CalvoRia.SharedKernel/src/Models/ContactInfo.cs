/*
 * Holds four optional, init-only contact channels, each of which may stay null.
 */
namespace CalvoRia.SharedKernel.Models;

public record ContactInfo
{
    public string? Phone { get; init; }

    public string? Mobile { get; init; }

    public string? Email { get; init; }

    public string? Fax { get; init; }
}
