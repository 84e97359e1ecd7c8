/*
 * Optional phone and email for a buyer, serialized as phoneNo and email; either key is left out of
 * the JSON when its value is null.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Dtos;

public record Contacts
{
    [JsonPropertyName("phoneNo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhoneNo { get; set; }

    [JsonPropertyName("email")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Email { get; set; }
}
