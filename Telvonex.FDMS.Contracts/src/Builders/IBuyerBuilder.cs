/*
 * Fluent setters for a buyer's name, TIN and VAT number; address and contacts are filled through
 * nested builders handed to configure actions.
 */
using System;

namespace Telvonex.FDMS.Contracts.Builders
{
    public interface IBuyerBuilder
    {
        IBuyerBuilder WithName(string name);
        IBuyerBuilder WithTin(string tin);
        IBuyerBuilder WithVatNumber(string vatNumber);
        IBuyerBuilder WithAddress(Action<IAddressBuilder> configure);
        IBuyerBuilder WithContacts(Action<IContactsBuilder> configure);
    }
}
