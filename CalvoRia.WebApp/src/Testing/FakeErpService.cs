using System.Collections.Concurrent;
using ErrorOr;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;

namespace CalvoRia.WebApp.Testing
{
    /// <summary>
    /// Keyed ERP provider that fabricates SUCCESSFUL transactions without contacting any
    /// ERP or Sage Bridge.
    /// </summary>
    public sealed class FakeErpService : IErpService
    {
        private readonly Microsoft.Extensions.Logging.ILogger<FakeErpService> _logger;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        // The real customer behind a receipt. Configuration rather than code, so the demo
        // can change the buyer per test without a rebuild.
        //
        // ZIMRA's block is all-or-nothing (RCPT043): send B, TIN AND VAT together, or send
        // neither. A partial block is accepted with HTTP 200, stored invalid, and blocks the
        // fiscal day from closing.
        public const string BuyerNameKey = "Testing:FakeBuyerName";
        public const string BuyerTinKey = "Testing:FakeBuyerTin";
        public const string BuyerVatKey = "Testing:FakeBuyerVat";
        public const string BuyerStreetKey = "Testing:FakeBuyerStreet";
        public const string BuyerCityKey = "Testing:FakeBuyerCity";
        public const string BuyerProvinceKey = "Testing:FakeBuyerProvince";

        public FakeErpService(
            Microsoft.Extensions.Logging.ILogger<FakeErpService> logger,
            Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
        }

        // Static so a transaction created this request can be fetched by Fiscalization a
        // moment later. Lost on restart, which is acceptable: an in-flight posting that
        // crosses a restart is a NotFound ("Could not retrieve ERP transaction details")
        // exactly as it would be if the ERP itself restarted.
        private static readonly ConcurrentDictionary<string, ErpTransactionCreateDto> Created = new();

        // 15.5%. Every line carries it explicitly so Fiscalization takes the per-line path
        // and records which tax ID was used, exactly as it does against the live ERP.
        private static readonly decimal StandardRatePercent = 15.5m;

        /// <summary>
        /// Always Fake, matching the key this service is registered under.
        /// </summary>
        public Task<ErrorOr<ActiveErpProvider>> GetActiveProviderAsync(
            CancellationToken cancellationToken = default)
            => Task.FromResult<ErrorOr<ActiveErpProvider>>(ActiveErpProvider.Fake);

        public Task<ErpTransactionResultDto?> FindTransactionBySoltevikIdAsync(
            string soltevikPaymentId, CancellationToken cancellationToken = default)
        {
            // Keeps Soltevik reconciliation idempotent against the fake as it is against a real
            // ERP -- a payment already mirrored is not mirrored twice.
            var existing = Created.Values.FirstOrDefault(t => t.SoltevikPaymentId == soltevikPaymentId);

            // A payment never created here yields null, not an error, which is what lets
            // reconciliation go on to create it.
            return Task.FromResult(existing == null
                ? null
                : new ErpTransactionResultDto
                {
                    Success = true,
                    ErpTransactionId = KeyFor(existing),
                    IsPosted = true
                });
        }

        public Task<ErrorOr<ErpTransactionResultDto>> CreateTransactionAsync(
            ErpTransactionCreateDto transactionData, CancellationToken cancellationToken = default)
        {
            // The key depends only on SoltevikPaymentId, so creating the same payment again replaces
            // the stored entry rather than adding one. FindTransactionBySoltevikIdAsync and
            // GetFullTransactionAsync rebuild or look up this same key.
            var key = KeyFor(transactionData);
            Created[key] = transactionData;

            _logger.LogInformation(
                "[FakeErp] Created transaction {ErpId} for Soltevik payment {SoltevikId}, {Amount} {Currency}",
                key, transactionData.SoltevikPaymentId, transactionData.Amount, transactionData.Currency);

            // ErpReference and ErpTransactionId are the same key. ProcessedAt is the moment of
            // this call, not the transaction date.
            return Task.FromResult<ErrorOr<ErpTransactionResultDto>>(new ErpTransactionResultDto
            {
                Success = true,
                ErpTransactionId = key,
                ErpReference = key,
                IsPosted = true,
                ProcessedAt = DateTimeOffset.UtcNow
            });
        }

        public Task<ErrorOr<GenericErpTransactionDto>> GetFullTransactionAsync(
            string erpTransactionId, CancellationToken cancellationToken = default)
        {
            // Only ids returned by CreateTransactionAsync in this process are found. Created is
            // static, so it is shared across scopes and instances.
            if (!Created.TryGetValue(erpTransactionId, out var src))
            {
                return Task.FromResult<ErrorOr<GenericErpTransactionDto>>(
                    Error.NotFound("FakeErp.NotFound", $"Fake ERP transaction {erpTransactionId} not found"));
            }

            // Amount is VAT-INCLUSIVE, which is what Fiscalization requires
            // (totalAmount must equal the line item amount total) and what the cashier paid.
            // The VAT portion is backed out of it at the standard rate -- the same split a
            // posted invoice would carry -- so the fiscal day's tax control sums reconcile.
            decimal total = src.Amount;
            // Backs the VAT out of a VAT-inclusive total, for example 115.50 * 15.5 / 115.5 =
            // 15.50. Math.Round's default rounds a midpoint to the even cent.
            decimal vat = Math.Round(total * StandardRatePercent / (100m + StandardRatePercent), 2);
            // Taken by subtraction, so base plus VAT always equals the total to the cent even
            // after rounding. For example, 115.50 gives a base of 100.00.
            decimal baseAmount = total - vat;

            // Every stored key starts with the nine-character "FAKE-ERP-" prefix, so the last-six
            // slice used for ReceiptReference always has enough characters.
            return Task.FromResult<ErrorOr<GenericErpTransactionDto>>(new GenericErpTransactionDto
            {
                ReceiptInfo = new ReceiptInfo
                {
                    TransactionId = erpTransactionId,
                    TotalAmount = total,
                    TotalVatAmount = vat,
                    Currency = string.IsNullOrEmpty(src.Currency) ? "USD" : src.Currency,
                    TransactionDate = src.TransactionDate == default ? DateTimeOffset.UtcNow : src.TransactionDate,
                    PaymentMethod = src.PaymentMethod ?? "Electronic",
                    ReceiptReference = $"FAKE-RCPT-{erpTransactionId[^6..]}"
                },

                Customer = BuildCustomer(src),

                LineItems = new List<TransactionLineItem>
                {
                    new()
                    {
                        // A single line carries the whole total, so line amounts and line VAT sum
                        // exactly to the receipt and tax totals.
                        LineNumber = 1,
                        Description = string.IsNullOrEmpty(src.Description) ? "Municipal service (fake)" : src.Description,
                        ServiceType = "Service",
                        Amount = total,
                        VatAmount = vat,
                        TaxRate = StandardRatePercent
                    }
                },

                TaxInfo = new TaxInfo
                {
                    TotalVatAmount = vat,
                    VatByRates = new List<VatByRate>
                    {
                        new() { Rate = StandardRatePercent, BaseAmount = baseAmount, VatAmount = vat }
                    },
                    VatByCategories = new List<VatByCategory>()
                }
            });
        }

        /// <summary>
        /// The buyer block, or none.
        ///
        /// Returning a customer with no name, TIN or VAT number is the right default and must
        /// stay: ZIMRA treats that as PUBLIC and tells it no customer detail -- including TIN
        /// and VAT, the two things RCPT010/RCPT011 exist to prevent misrouting -- and a missing
        /// buyer is a valid situation, not an error. Fabricating one would silently change the
        /// tax treatment of every test receipt made here.
        ///
        /// What it MUST NOT do is return a partial one, because that is not public: it is
        /// rejected, permanently (RCPT043). So a name/TIN/VAT is only included when all of them
        /// are supplied, and supplying one without the rest is refused loudly rather than
        /// producing a half customer.
        ///
        /// The address IS sent. ZIMRA treats a full address as storable and only checks that a
        /// genuine TIN or VAT is present; an invalid address is coerced to "no address" rather
        /// than invalidating the receipt, so the worst case is a blank address where there was
        /// one -- the receipt still validates.
        /// </summary>
        private CustomerInfo BuildCustomer(ErpTransactionCreateDto src)
        {
            // A blank account number falls back to "ACC-TEST" for both the public and the named
            // buyer.
            var account = string.IsNullOrEmpty(src.AccountNumber) ? "ACC-TEST" : src.AccountNumber;

            var name = _configuration.GetValue<string?>(BuyerNameKey);
            var tin = _configuration.GetValue<string?>(BuyerTinKey);

            // Whitespace-only counts as blank. A VAT number configured without a name and TIN is
            // ignored, because it is only read after both are present.
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(tin))
            {
                return new CustomerInfo
                {
                    AccountNumber = account,
                    // No name on purpose: absent, not wrong.
                    Name = string.Empty,
                    Address = new AddressInfo { AddressLine1 = "1 Test Street", City = "Harare", Country = "ZW" }
                };
            }

            // Exactly one of name and TIN is set here. Since GetFullTransactionAsync is not async,
            // this throws straight out of that call rather than as an ErrorOr error or a faulted
            // task, and it does so on every receipt fetch until the configuration is fixed.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(tin))
            {
                // Refusing here is the point. "TIN only" and "name only" are both
                // non-public-but-useless, and either one gets the fiscal day rejected.
                throw new InvalidOperationException(
                    "A fake buyer needs both '" + BuyerNameKey + "' and '" + BuyerTinKey + "'. " +
                    "ZIMRA's RCPT043 makes buyerData all-or-nothing: a half-filled block is " +
                    "accepted with HTTP 200, stored invalid, and then blocks the fiscal day from closing.");
            }

            // Blank counts as no VAT number and is sent as null.
            var vat = _configuration.GetValue<string?>(BuyerVatKey);

            _logger.LogInformation(
                "[FakeErp] Buyer block enabled: {Name} (TIN {Tin}{Vat})",
                name, tin, string.IsNullOrWhiteSpace(vat) ? ", no VAT number" : ", VAT " + vat);

            // Street, city and province pass through as configured and may each be null. Only the
            // country is fixed.
            return new CustomerInfo
            {
                AccountNumber = account,
                Name = name!,
                Address = new AddressInfo
                {
                    AddressLine1 = _configuration.GetValue<string?>(BuyerStreetKey),
                    City = _configuration.GetValue<string?>(BuyerCityKey),
                    Province = _configuration.GetValue<string?>(BuyerProvinceKey),
                    Country = "ZW"
                },
                TaxRegistration = new TaxRegistrationInfo
                {
                    TaxIdNumber = tin!,
                    // Optional: a registered buyer with no VAT number is a perfectly valid
                    // combination (TIN-only), not a failure.
                    VatRegistrationNumber = string.IsNullOrWhiteSpace(vat) ? null : vat
                }
            };
        }

        // "FAKE-ERP-" + 36-char GUID = 45 chars, within the 50 ERP key cap.
        private static string KeyFor(ErpTransactionCreateDto t) => $"FAKE-ERP-{t.SoltevikPaymentId}";

        /// <summary>
        /// Succeeds for any id, including one never created here.
        /// </summary>
        public Task<ErrorOr<ErpPostingResultDto>> PostTransactionAsync(
            string erpTransactionId, CancellationToken cancellationToken = default)
            => Task.FromResult<ErrorOr<ErpPostingResultDto>>(new ErpPostingResultDto
            {
                Success = true,
                PostedAt = DateTimeOffset.UtcNow
            });

        /// <summary>
        /// Failure rather than NotFound, so statements read as unsupported, not as missing.
        /// </summary>
        public Task<ErrorOr<ErpStatementResultDto>> GenerateStatementAsync(
            string accountNumber, int periodYear, int periodMonth, CancellationToken cancellationToken = default)
            => Task.FromResult<ErrorOr<ErpStatementResultDto>>(
                Error.Failure("FakeErp.NotSupported", "Statements are not supported by the fake ERP"));

        public async IAsyncEnumerable<ErpStatementSummaryDto> GetStatementsStreamAsync(
            ErpStatementFilterDto filter,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The stream is always empty.
            await Task.CompletedTask; // Ensure async context
            yield break;
        }

        /// <summary>
        /// An empty list is a success, not an error. GetLatestBillingPeriodAsync likewise succeeds
        /// with a null period.
        /// </summary>
        public Task<ErrorOr<IReadOnlyList<ErpBillingPeriodDto>>> GetBillingPeriodsAsync(
            CancellationToken cancellationToken = default)
            => Task.FromResult(new List<ErpBillingPeriodDto>().ToErrorOr<IReadOnlyList<ErpBillingPeriodDto>>());

        public Task<ErrorOr<ErpBillingPeriodDto?>> GetLatestBillingPeriodAsync(
            CancellationToken cancellationToken = default)
            => Task.FromResult<ErrorOr<ErpBillingPeriodDto?>>((ErpBillingPeriodDto?)null);
    }
}
