/*
 * Holds one payment, a money type and an amount, serialized to JSON as moneyTypeCode and
 * paymentAmount, with a copy constructor for cloning.
 */
using Telvonex.FDMS.Contracts.Models.Enums;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Dtos;

/// <summary>
/// Payment record.
/// </summary>
public record Payment
{
    public Payment()
    {
    }

    /// <summary>
    /// Marks the copy constructor as setting both required members, so copies built through it need
    /// no object initializer.
    /// </summary>
    [SetsRequiredMembers]
    protected Payment(Payment original)
    {
        MoneyTypeCode = original.MoneyTypeCode;
        PaymentAmount = original.PaymentAmount;
    }

    [JsonPropertyName("moneyTypeCode")]
    public required MoneyType MoneyTypeCode { get; set; }

    [JsonPropertyName("paymentAmount")]
    public required decimal PaymentAmount { get; set; }
}
