/*
 * Fluent setters for the parts of an address; each returns the builder so calls can chain inside a
 * configure action.
 */
namespace Telvonex.FDMS.Contracts.Builders
{
    public interface IAddressBuilder
    {
        IAddressBuilder WithStreet(string street);
        IAddressBuilder WithCity(string city);
        IAddressBuilder WithProvince(string province);
        IAddressBuilder WithCountry(string country);
        IAddressBuilder WithBuilding(string building);
        IAddressBuilder WithDistrict(string district);
    }

}
