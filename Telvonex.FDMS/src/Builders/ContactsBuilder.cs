/*
 * Holds an optional phone and email set by chained calls; Build returns null when both are null or
 * empty, so the buyer carries no contacts block.
 */
using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Contracts.Models.Dtos;

namespace Telvonex.FDMS.Builders;

/// <summary>
/// Builder for Contacts
/// </summary>
internal sealed class ContactsBuilder : IContactsBuilder
{
    private string? _phone;
    private string? _email;

    public IContactsBuilder WithPhone(string phone)
    {
        _phone = phone;
        return this;
    }

    public IContactsBuilder WithEmail(string email)
    {
        _email = email;
        return this;
    }

    internal Contacts? Build()
    {
        // Whitespace-only values count as present here, unlike the buyer name and TIN checks.
        if (string.IsNullOrEmpty(_phone) && string.IsNullOrEmpty(_email))
        {
            return null;
        }

        return new Contacts
        {
            PhoneNo = _phone,
            Email = _email
        };
    }
}
