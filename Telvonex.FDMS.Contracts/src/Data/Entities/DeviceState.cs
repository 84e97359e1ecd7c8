using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Telvonex.FDMS.Contracts.Data.Entities
{
    // ── DeviceState ───────────────────────────────────────────────────────────
    //
    // Row tracking the fiscal chain head per device.

    public class DeviceState
    {
        /// <summary>
        /// One row per device, keyed by the device ID itself, not by a generated key.
        /// </summary>
        [Key]
        public int DeviceId { get; set; }

        // Cache of the taxpayer company name from ZIMRA's configuration.
        public string? TaxpayerName { get; set; }

        // Cache of the taxpayer TIN.
        public string? TaxpayerTin { get; set; }

        // Cache of the device serial number.
        public string? DeviceSerialNo { get; set; }

        // Cache of the branch name.
        public string? BranchName { get; set; }

        /// <summary>
        /// Physical address of the branch where the fiscal device is located.
        /// </summary>
        public string? BranchAddress { get; set; }

        /// <summary>
        /// Contact phone for the branch location.
        /// </summary>
        public string? BranchPhone { get; set; }

        /// <summary>
        /// Contact email for the branch location.
        /// </summary>
        public string? BranchEmail { get; set; }

        /// <summary>
        /// Hours before forced day-end at which ZIMRA sends a notification.
        /// </summary>
        public int? DayEndNotificationHrs { get; set; }

        // Timestamp of the last configuration refresh.
        public DateTime? ConfigRefreshedAt { get; set; }

        /// <summary>
        /// ZIMRA's committed tax config — every tax this device is registered
        /// to use.
        /// </summary>
        public ICollection<ApplicableTax> ApplicableTaxes { get; set; } = new List<ApplicableTax>();

        /// <summary>
        /// These chain-head fields move together. A new receipt's counter, global number and
        /// previous hash are read from here.
        /// </summary>
        public string? LastReceiptHash { get; set; }
        public string? FiscalDayStatus { get; set; }
        public int CurrentFiscalDayNo { get; set; }
        /// <summary>
        /// Lifetime global number per device; unlike LastReceiptCounter it is not tied to
        /// CurrentFiscalDayNo.
        /// </summary>
        public int LastReceiptGlobalNo { get; set; }
        public int LastReceiptCounter { get; set; }
        public DateTime? FiscalDayOpenedAt { get; set; }

        /// <summary>
        /// Maximum hours after fiscal day opens before ZIMRA forces day-end.
        /// </summary>
        public int? TaxpayerDayMaxHrs { get; set; }

        /// <summary>
        /// ZIMRA's QR-code base URL, cached so the printer module doesn't need
        /// a live round-trip per receipt.
        /// </summary>
        public string? QrCodeBaseUrl { get; set; }

        /// <summary>Timestamp of the last <see cref="QrCodeBaseUrl"/> write.</summary>
        public DateTime? QrCodeBaseUrlUpdatedAt { get; set; }

        /// <summary>
        /// Operating mode of the device.
        /// </summary>
        public int? OperatingMode { get; set; }

        /// <summary>
        /// Certificate validity end-date.
        /// </summary>
        public DateTime? CertificateValidTill { get; set; }

        /// <summary>
        /// The globalNo of the receipt currently in-flight, if any.
        /// </summary>
        public int? LastInFlightGlobalNo { get; set; }

        /// <summary>VAT registration number of the taxpayer.</summary>
        public string? VatNumber { get; set; }

        /// <summary>Date of the last receipt submitted to ZIMRA.</summary>
        public DateTime? LastSubmittedReceiptDate { get; set; }
    }
}
