using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Telvonex.FDMS.Contracts.Data.Entities
{
    /// <summary>
    /// One of the device's committed fiscal taxes, cached from ZIMRA's
    /// configuration.
    ///
    /// Several taxes may share a name at different rates, so the
    /// <c>(TaxName, TaxPercent)</c> pair identifies a row by value —
    /// <c>TaxId</c> is the identifier when a product carries it.
    /// </summary>
    public class ApplicableTax
    {
        /// <summary>
        /// Surrogate key only; one device can have several rows sharing a TaxName at different
        /// percents.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Foreign key to DeviceState.DeviceId, which is that entity's primary key.
        /// </summary>
        public int DeviceId { get; set; }

        [Required]
        [MaxLength(100)]
        public string TaxName { get; set; } = string.Empty;

        /// <summary>
        /// Tax rate percent; <c>null</c> when ZIMRA gives no rate.
        /// </summary>
        public decimal? TaxPercent { get; set; }

        /// <summary>Date from which the tax is in effect.</summary>
        public DateTime ValidFrom { get; set; }

        /// <summary>Date this tax stops being valid; <c>null</c> = currently valid.</summary>
        public DateTime? ValidTo { get; set; }

        /// <summary>Timestamp of the cache write.</summary>
        public DateTime CachedAt { get; set; }

        /// <summary>
        /// ZIMRA taxID of this tax.
        /// </summary>
        public int TaxId { get; set; }

        /// <summary>
        /// POS-layer tax code, distinct from <see cref="TaxName"/>.
        /// </summary>
        public string? PosTaxCode { get; set; }

        /// <summary>
        /// Initialised with null! so the non-nullable property compiles; it is null until EF Core
        /// loads or sets the navigation.
        /// </summary>
        public DeviceState Device { get; set; } = null!;
    }
}
