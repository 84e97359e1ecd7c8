/*
 * Collects buyer address parts through chained setters that each overwrite a field and return the
 * same instance. Build then copies them into a new Address, and BuyerBuilder calls it when
 * building the buyer.
 */
using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Contracts.Models.Dtos;

namespace Telvonex.FDMS.Builders;

/// <summary>
/// Builder for Address
/// </summary>
internal sealed class AddressBuilder : IAddressBuilder
{
    private string _street = string.Empty;
    private string _city = string.Empty;
    private string _province = string.Empty;
    private string _houseNo = string.Empty;
    /// <summary>
    /// Stays null unless WithDistrict is called, while the other parts default to empty strings.
    /// </summary>
    private string? _district;

    public IAddressBuilder WithStreet(string street)
    {
        _street = street;
        return this;
    }

    public IAddressBuilder WithCity(string city)
    {
        _city = city;
        return this;
    }

    public IAddressBuilder WithProvince(string province)
    {
        _province = province;
        return this;
    }

    public IAddressBuilder WithCountry(string country)
    {
        // Country is not part of the FDMS buyer address schema; accepted and ignored.
        return this;
    }

    public IAddressBuilder WithBuilding(string building)
    {
        // The building value becomes the house number, and a later call replaces an earlier one.
        _houseNo = building;
        return this;
    }

    public IAddressBuilder WithDistrict(string district)
    {
        _district = district;
        return this;
    }

    internal Address Build()
    {
        return new Address
        {
            Street = _street,
            City = _city,
            Province = _province,
            HouseNo = _houseNo,
            District = _district
        };
    }
}
