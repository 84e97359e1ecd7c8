/*
 * Postal address DTO whose province, city, street and house number must all be set in the object
 * initializer when it is created.
 */
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Dtos
{
    public record Address
    {
        [JsonPropertyName("province")]
        public required string Province { get; set; }

        [JsonPropertyName("city")]
        public required string City { get; set; }

        [JsonPropertyName("street")]
        public required string Street { get; set; }

        [JsonPropertyName("houseNo")]
        public required string HouseNo { get; set; }

        /// <summary>
        /// Left out of the written JSON when null, rather than written as null.
        /// </summary>
        [JsonPropertyName("district")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? District { get; set; }
    }
}
