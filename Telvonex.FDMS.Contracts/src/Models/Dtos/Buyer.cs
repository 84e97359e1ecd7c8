/*
 * Buyer identity and optional contact details under fixed JSON names; a null trade name, VAT
 * number, contacts or address is left out of the serialized output.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Dtos;

public record Buyer
{
    /// <summary>
    /// As required members, the register name and TIN must be set in every object initializer.
    /// </summary>
    [JsonPropertyName("buyerRegisterName")]
    public required string BuyerRegisterName { get; set; }

    [JsonPropertyName("buyerTIN")]
    public required string BuyerTIN { get; set; }

    [JsonPropertyName("buyerTradeName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BuyerTradeName { get; set; }

    [JsonPropertyName("vatNumber")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VatNumber { get; set; }

    [JsonPropertyName("buyerContacts")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Contacts? BuyerContacts { get; set; }

    [JsonPropertyName("buyerAddress")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Address? BuyerAddress { get; set; }
}
