/*
 * Chainable setters for a contact's phone number and email.
 */
namespace Telvonex.FDMS.Contracts.Builders
{
    public interface IContactsBuilder
    {
        IContactsBuilder WithPhone(string phone);
        IContactsBuilder WithEmail(string email);
    }
}
