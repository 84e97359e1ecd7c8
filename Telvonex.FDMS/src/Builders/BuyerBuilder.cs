using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Contracts.Models.Dtos;

namespace Telvonex.FDMS.Builders;

/// <summary>
/// Builder that produces a ZIMRA buyer for a receipt.
/// </summary>
internal sealed class BuyerBuilder : IBuyerBuilder
{
    private string _name = string.Empty;
    private string _tin = string.Empty;
    private string? _vatNumber;
    private AddressBuilder? _addressBuilder;
    private ContactsBuilder? _contactsBuilder;

    // Buyer TIN is 10 characters, VAT number 9 characters. Lengths are enforced in Build().
    private const int ZimraBuyerTinLength = 10;
    private const int ZimraBuyerVatLength = 9;

    /// <inheritdoc />
    public IBuyerBuilder WithName(string name)
    {
        _name = name;
        return this;
    }

    /// <inheritdoc />
    public IBuyerBuilder WithTin(string tin)
    {
        _tin = tin;
        return this;
    }

    /// <inheritdoc />
    public IBuyerBuilder WithVatNumber(string vatNumber)
    {
        _vatNumber = vatNumber;
        return this;
    }

    /// <inheritdoc />
    public IBuyerBuilder WithAddress(Action<IAddressBuilder> configure)
    {
        _addressBuilder = new AddressBuilder();
        // Each call starts a new address builder, so a second WithAddress call discards the first
        // address entirely.
        configure(_addressBuilder);
        return this;
    }

    /// <inheritdoc />
    public IBuyerBuilder WithContacts(Action<IContactsBuilder> configure)
    {
        // Each call starts a new contacts builder, replacing any earlier contacts.
        _contactsBuilder = new ContactsBuilder();
        configure(_contactsBuilder);
        return this;
    }

    /// <summary>
    /// Produces the buyer block, or <c>null</c> when no name and no TIN were supplied
    /// (a cash sale). Throws when only one of the pair is supplied, and when the TIN or
    /// a non-empty VAT number is the wrong length.
    /// </summary>
    internal Buyer? Build()
    {
        var hasName = !string.IsNullOrWhiteSpace(_name);
        var hasTin = !string.IsNullOrWhiteSpace(_tin);

        // Whitespace-only counts as missing, so a name of "  " with a valid TIN is rejected as a
        // TIN without a name.
        if (hasName != hasTin)
        {
            throw new InvalidOperationException(hasName
                ? $"Buyer '{_name}' has no TIN. ZIMRA requires both the buyer name and TIN together, or neither — omit the buyer entirely to issue this as a cash sale."
                : $"Buyer TIN '{_tin}' has no registered name. ZIMRA requires both the buyer name and TIN together, or neither — omit the buyer entirely to issue this as a cash sale.");
        }

        if (!hasName && !hasTin)
        {
            return null;
        }

        // A blank VAT number is treated as absent and skips the length check instead of failing
        // it.
        var vatNumber = string.IsNullOrWhiteSpace(_vatNumber) ? null : _vatNumber.Trim();

        // Length is checked after trimming, so " 1234567890 " passes and is stored trimmed; the
        // name, by contrast, is stored untrimmed.
        if (_tin.Trim().Length != ZimraBuyerTinLength)
        {
            throw new InvalidOperationException(
                $"Buyer TIN '{_tin}' is {_tin.Trim().Length} characters; ZIMRA requires exactly {ZimraBuyerTinLength}. " +
                "A receipt carrying a malformed TIN is stored and marked invalid, which blocks the fiscal day from closing.");
        }

        if (vatNumber is not null && vatNumber.Length != ZimraBuyerVatLength)
        {
            throw new InvalidOperationException(
                $"Buyer VAT number '{vatNumber}' is {vatNumber.Length} characters; ZIMRA requires " +
                $"exactly {ZimraBuyerVatLength}. Omit it entirely when the buyer has none.");
        }

        return new Buyer
        {
            BuyerRegisterName = _name,
            BuyerTIN = _tin.Trim(),
            VatNumber = vatNumber,
            BuyerAddress = _addressBuilder?.Build(),
            BuyerContacts = _contactsBuilder?.Build()
        };
    }
}
