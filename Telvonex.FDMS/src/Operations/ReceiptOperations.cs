using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Telvonex.FDMS.Builders;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Contracts.Constants;
using Telvonex.FDMS.Contracts.Data;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Exceptions;
using Telvonex.FDMS.Contracts.Extensions;
using Telvonex.FDMS.Contracts.Models;
using Telvonex.FDMS.Contracts.Models.Enums;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Requests;
using Telvonex.FDMS.Contracts.Models.Responses;
using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Results;
using Telvonex.FDMS.Diagnostics;
using Telvonex.FDMS.Services;
using Microsoft.Extensions.Logging;

namespace Telvonex.FDMS.Operations;

/// <summary>
/// Internal implementation of receipt operations.
/// Handles receipt submission, batch operations, and validation.
/// </summary>
internal sealed class ReceiptOperations : IReceiptOperations
{
    /// <summary>
    /// Per-device serialization gate for the Fiscalize state machine. Two fiscal-day
    /// threads on the same device must not both observe the same counter-reconcile
    /// snapshot, or both will write the same counter range and ZIMRA will reject
    /// the second receipt. Shared across instances of the class so different DI
    /// scopes for the same device still serialize.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, SemaphoreSlim>
        DeviceLocks = new();

    private readonly ICounterManager counterManager;
    private readonly ITaxConfigurationService taxConfigurationService;
    private readonly ISignatureService signatureService;
    private readonly IReceiptValidator receiptValidator;
    private readonly IFiscalCounterAccumulator fiscalCounterAccumulator;
    private readonly IFdmsStateStore stateStore;
    private readonly Func<int, IZimraFiscalGatewayClient> clientResolver;
    private readonly Func<int, X509Certificate2?> certificateResolver;
    private readonly FdmsSdkBuilder sdkBuilder;
    private readonly ILogger<ReceiptOperations> logger;

    public ReceiptOperations(
        ICounterManager counterManager,
        ITaxConfigurationService taxConfigurationService,
        ISignatureService signatureService,
        IReceiptValidator receiptValidator,
        IFiscalCounterAccumulator fiscalCounterAccumulator,
        IFdmsStateStore stateStore,
        Func<int, IZimraFiscalGatewayClient> clientResolver,
        Func<int, X509Certificate2?> certificateResolver,
        FdmsSdkBuilder sdkBuilder,
        ILogger<ReceiptOperations> logger)
    {
        this.counterManager = counterManager;
        this.taxConfigurationService = taxConfigurationService;
        this.signatureService = signatureService;
        this.receiptValidator = receiptValidator;
        this.fiscalCounterAccumulator = fiscalCounterAccumulator;
        this.stateStore = stateStore;
        this.clientResolver = clientResolver;
        this.certificateResolver = certificateResolver;
        this.sdkBuilder = sdkBuilder;
        this.logger = logger;
    }

    public async Task<Result<SubmissionResult>> SubmitAsync(
        int deviceId,
        Action<IReceiptBuilder> configure,
        CancellationToken cancellationToken = default)
    {
        // Fiscalize and submit are glued together to prevent receipt reordering —
        // the counter is claimed inside FiscalizeInvoiceAsync and reordering a
        // fiscalized-but-not-yet-submitted receipt against its neighbours would
        // trip RCPT013/RCPT030 on the ZIMRA server.
        var fiscalized = await FiscalizeInvoiceAsync(deviceId, configure, cancellationToken);
        if (fiscalized.IsFailure)
            return Result.Failure<SubmissionResult>(fiscalized.Errors);

        return await SubmitFiscalizedAsync(deviceId, fiscalized.Value!.Receipt, cancellationToken);
    }

    public Task<Result<FiscalizationResult>> FiscalizeInvoiceAsync(
        int deviceId,
        Action<IReceiptBuilder> configure,
        CancellationToken cancellationToken = default)
        => FiscalizeAsync(deviceId, configure, originalReference: null, cancellationToken);

    public Task<Result<FiscalizationResult>> FiscalizeCreditNoteAsync(
        int deviceId,
        Action<IReceiptBuilder> configure,
        CreditDebitNote originalReference,
        CancellationToken cancellationToken = default)
        => FiscalizeAsync(deviceId, configure, originalReference, cancellationToken);

    public Task<Result<FiscalizationResult>> FiscalizeDebitNoteAsync(
        int deviceId,
        Action<IReceiptBuilder> configure,
        CreditDebitNote originalReference,
        CancellationToken cancellationToken = default)
        => FiscalizeAsync(deviceId, configure, originalReference, cancellationToken);

    public async Task<Result<SubmissionResult>> SubmitFiscalizedAsync(
        int deviceId,
        Receipt receipt,
        CancellationToken cancellationToken = default)
    {
        using var activity = FdmsActivitySource.Source.StartActivity(
            "fdms.receipt.submit_fiscalized", ActivityKind.Internal);
        activity?.SetTag("fdms.device_id", deviceId);
        var stopwatch = Stopwatch.StartNew();

        try
        {
            if (receipt.ReceiptDeviceSignature?.Signature == null || receipt.ReceiptDeviceSignature.Signature.Length == 0)
            {
                return Error.Validation(
                "ReceiptDeviceSignature",
                "Receipt must be fiscalized (signed) before submission. Call a Fiscalize method first.");
            }

            // Monotone submission order. One fiscal day's receipts must go up the wire in
            // non-decreasing date order — otherwise the ZIMRA server leaves those receipts valid and
            // refuses every receipt after them with RCPT030, and the fiscal day cannot be closed. That
            // cascade is hard to clear: once the fiscal day is closed, the receipts are
            // RECEIPT_UPLOAD_AWAITED and only the ZIMRA ops portal can re-open the day. The guard must
            // hold across processes, which is why the reference is the durable per-device state and not
            // any in-memory record.
            var last = (await stateStore.GetDeviceStateAsync(deviceId, cancellationToken))?.LastSubmittedReceiptDate;
            // Strictly earlier only: a receipt with the same timestamp as the last one submitted
            // still passes, matching the non-decreasing rule. With no device state row or no
            // stored date, nothing is refused, so a device's first submission always passes this
            // check.
            if (last.HasValue && receipt.ReceiptDate < last.Value)
            {
                Log.ReceiptRefusedAsBackdated(logger, receipt.ReceiptGlobalNo, deviceId, receipt.ReceiptDate, last.Value);
                return Error.Validation(
                    "ReceiptDate",
                    $"Receipt date {receipt.ReceiptDate:yyyy-MM-dd HH:mm:ss} is earlier than the last receipt " +
                    $"submitted for device {deviceId} ({last.Value:yyyy-MM-dd HH:mm:ss}). Submitting it would " +
                    "be rejected as RCPT030 (Red) and would block the fiscal day close, which can then only be " +
                    "cleared on the ZIMRA ops portal. Check this host's clock against the ZIMRA server time.");
            }

            // Mark this (device, counter) as in-flight before the wire call, so a receipt whose
            // response was lost can be found again after a restart.
            await counterManager.SetInFlightAsync(
                deviceId, receipt.ReceiptGlobalNo, cancellationToken);

            // Submit receipt
            var client = clientResolver(deviceId);
            var response = await client.SubmitReceiptAsync(
                new SubmitReceiptRequest { DeviceId = deviceId, Receipt = receipt },
                cancellationToken);

            // Clear in-flight marker once the response is in.
            await counterManager.ClearInFlightAsync(deviceId, cancellationToken);

            // The receipt is safely out: advance the monotone high-water mark. This is the cross-process
            // refusal reference above, so the durable row is stamped here. Stamped on submit rather than
            // on fiscalize because only a submitted receipt is fixed on the fiscal day — a fiscalized one
            // is still discardable. Only ever advanced, never moved back.
            var state = await stateStore.GetDeviceStateAsync(deviceId, cancellationToken);
            // The date is re-read after the wire call instead of reusing the value read before it,
            // so an advance stamped meanwhile by another process is not overwritten with an older
            // date. With no device state row, nothing is stamped and the backdating guard stays
            // inactive for this device.
            if (state is not null
                && (state.LastSubmittedReceiptDate == null || receipt.ReceiptDate > state.LastSubmittedReceiptDate.Value))
            {
                state.LastSubmittedReceiptDate = receipt.ReceiptDate;
                await stateStore.SaveDeviceStateAsync(state, cancellationToken);
            }

            // Record duration
            stopwatch.Stop();
            FdmsMetrics.SubmissionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            activity?.SetTag("fdms.receipt.global_no", receipt.ReceiptGlobalNo);

            // A null ValidationErrors list is treated as an empty one, so a response with no list
            // is classified by the default branch as a clean submission.
            var issues = (response.ValidationErrors ?? new List<ServerError>())
                .Select(e => new ReceiptValidationIssue(e.ValidationErrorCode, e.ValidationErrorColor))
                .ToList();
            var result = new SubmissionResult(
                receiptId: response.ReceiptId,
                serverDate: response.ServerDate,
                receiptQrCode: receipt.ReceiptQrCode ?? string.Empty,
                receiptCounter: receipt.ReceiptCounter,
                receiptGlobalNo: receipt.ReceiptGlobalNo,
                receiptServerSignature: response.ReceiptServerSignature?.Signature != null
                    ? Convert.ToBase64String(response.ReceiptServerSignature.Signature)
                    : string.Empty)
            {
                ValidationIssues = issues,
            };
            // Classify by severity. A receipt with any BLOCKING issue was still stored
            // by the server (it assigns a global number) but ZIMRA will not guarantee it
            // — counting it as submitted would inflate the receipts_submitted metric and,
            // since callers act on Error.Color, silently accept an unguaranteed receipt.
            var detail = string.Join(", ", issues.Select(i => i.Code + "/" + i.Color));
            switch (result.ValidationSeverity)
            {
                case ReceiptValidationSeverity.Blocking:
                    FdmsMetrics.ReceiptsFailed.Add(1);
                    activity?.SetTag("fdms.receipt.validation", "blocking");
                    Log.ReceiptAcceptedWithBlockingValidation(
                        logger, receipt.ReceiptGlobalNo, deviceId, response.ReceiptId, detail);
                    break;
                case ReceiptValidationSeverity.Warning:
                    FdmsMetrics.ReceiptsSubmitted.Add(1);
                    activity?.SetTag("fdms.receipt.validation", "warning");
                    Log.ReceiptSubmittedWithWarnings(
                        logger, receipt.ReceiptGlobalNo, deviceId, response.ReceiptId, detail);
                    break;
                default:
                    FdmsMetrics.ReceiptsSubmitted.Add(1);
                    Log.ReceiptSubmitted(
                        logger, receipt.ReceiptGlobalNo, deviceId, response.ReceiptId,
                        receipt.ReceiptQrCode);
                    break;
            }
            return result;
        }
        catch (Exception ex)
        {
            // Best-effort cleanup so a future submit for the same counter isn't
            // mistaken as "already in flight". Swallow the cleanup error — the
            // original transport error is what the caller needs to see.
            try { await counterManager.ClearInFlightAsync(deviceId, cancellationToken); }
            catch { }

            // Record failure metrics
            FdmsMetrics.ReceiptsFailed.Add(1);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);

            Log.ReceiptSubmissionFailed(logger, ex, deviceId);
            // SubmissionFailure never returns null; the null-forgiving operator only quiets the
            // conversion to Result.
            return SubmissionFailure(ex)!;
        }
    }

    /// <summary>
    /// Classifies a submission transport failure. A 4xx is a rejection and retrying the
    /// exact same payload will not help; 5xx, timeouts and connection drops may be rescued
    /// by a later reconcile sweep, so they are surfaced as retryable.
    /// </summary>
    private static Error SubmissionFailure(Exception ex)
    {
        var context = new Dictionary<string, object?>();
        switch (ex)
        {
            case ZimraApiException api:
                context["statusCode"] = (int)api.StatusCode;
                // A ZimraApiException is tagged retryable only when IsRetryable() says so;
                // otherwise the context carries just the status code. Exception types not listed
                // below get an empty context, meaning not retryable.
                if (api.IsRetryable())
                    context["retryable"] = true;
                break;
            case HttpRequestException:
            case TimeoutException:
            // Cancellation is grouped with transport failures as retryable, so a caller-cancelled
            // submit is reported the same way as a timeout.
            case OperationCanceledException:
                context["retryable"] = true;
                break;
        }

        return Error.Api("SUBMISSION_FAILED", $"Failed to submit receipt: {ex.Message}", context);
    }

    #region Primary Fiscalization Method

    /// <summary>
    /// Single source of truth for receipt fiscalization.
    /// All public methods delegate to this private implementation.
    /// </summary>
    private async Task<Result<FiscalizationResult>> FiscalizeAsync(
        int deviceId,
        Action<IReceiptBuilder> configure,
        CreditDebitNote? originalReference,
        CancellationToken cancellationToken)
    {
        using var activity = FdmsActivitySource.Source.StartActivity(
            "fdms.receipt.fiscalize", ActivityKind.Internal);
        activity?.SetTag("fdms.device_id", deviceId);
        // One semaphore per device id, created on first use and kept in the static map; it never
        // leaves the map, so the same gate serves the device for the life of the process. Capacity
        // 1 means only one fiscalization per device runs at a time.
        var deviceLock = DeviceLocks.GetOrAdd(deviceId, _ => new SemaphoreSlim(1, 1));
        // Taken before the try, so a wait cancelled by the token throws out of the method without
        // reaching the finally block and never releases a gate it does not hold.
        await deviceLock.WaitAsync(cancellationToken);
        try
        {
            // 1. Get cached tax configuration (fetched via GetConfigAsync or GetStatusAsync).
            // GetCachedTaxesAsync is cache-only and never throws for a missing device row,
            // so errors here are rare (DB faults); log them rather than silently downgrading.
            var cachedTaxesResult = await taxConfigurationService.GetCachedTaxesAsync(deviceId, cancellationToken);
            // A failed lookup is treated like an empty cache: the builder gets null taxes and the
            // receipt still builds, so unresolved rates surface later as tax-rate substitutions,
            // not as an error here.
            var cachedTaxes = cachedTaxesResult.IsSuccess ? cachedTaxesResult.Value : null;
            if (cachedTaxes is null or { Count: 0 })
            {
                logger.LogDebug(
                    "No cached taxes found for device {DeviceId}. Tax ID resolution will not be available. Call GetConfigAsync to cache applicable taxes.",
                    deviceId);
            }

            // 2. Build the receipt
            var builder = new ReceiptBuilder();
            configure(builder);
            var taxRateSubstitutions = new List<TaxRateSubstitution>();
            var receipt = builder.Build(
                counter: 0,
                globalNo: 0,
                cachedTaxes: cachedTaxes,
                substitutions: taxRateSubstitutions);

            // Reject a receipt that referenced a tax rate the device does not have registered,
            // unless the caller opted into silent substitution.
            var taxRateReport = ReportTaxRateSubstitutions(deviceId, taxRateSubstitutions, cachedTaxes);
            if (taxRateReport.IsFailure)
                return Result.Failure<FiscalizationResult>(taxRateReport.Errors);

            // OPTIONAL: Fill per-category HS code defaults on lines that didn't supply one.
            // Gated by the device's GetConfig VAT number (read from the state-store cache).
            var cachedCounterState = await counterManager.GetStateAsync(deviceId, cancellationToken);
            // When the counter state can't be read, the VAT number is null. That turns off both
            // the HS-code default fill and the HS-code requirement, and later the TIN self-trade
            // check as well.
            var vatNumber = cachedCounterState.IsSuccess ? cachedCounterState.Value!.VatNumber : null;
            ApplyDefaultHsCodes(receipt, vatNumber);

            // REQUIRED for VAT-registered taxpayers: every sale line needs an HS code.
            // If the caller didn't supply one and the SDK default fill is off, fail at
            // the SDK so the error surfaces at the right layer.
            var hsValidation = ValidateHsCodesForVatPayer(receipt, vatNumber);
            if (hsValidation.IsFailure)
                return Result.Failure<FiscalizationResult>(hsValidation.Errors);

            // ZIMRA rejects a receipt whose buyer TIN is the same as the seller's TIN this
            // device's GetConfig TIN — legal requirement that seller and buyer be different
            // taxpayers. Customers buying for personal consumption belong on
            // BuyerRegisterName + BuyerTradeName with no BuyerTIN.
            var selfTradeValidation = ValidateBuyerIsNotTheSeller(
                receipt, cachedCounterState.IsSuccess ? cachedCounterState.Value!.TaxpayerTin : null);
            if (selfTradeValidation.IsFailure)
                return Result.Failure<FiscalizationResult>(selfTradeValidation.Errors);

            // 4. Reserve a counter + global number AFTER build, so the FDMS rules
            //    (RCPT014 max receiptCounter, RCPT027 unique counter, RCPT029 globalNo gap)
            //    only ever see successful submissions — a build failure leaves no
            //    hole in the sequence.
            var reservationResult = await counterManager.ReserveNextAsync(deviceId, receipt.ReceiptDate, cancellationToken);
            if (reservationResult.IsFailure)
                return Result.Failure<FiscalizationResult>(reservationResult.Errors);
            var reservation = reservationResult.Value!;
            // The counter and global number are set before validation and signing, because the
            // validator and the signature digest must both see the final numbers.
            receipt.ReceiptCounter = reservation.Counter;
            receipt.ReceiptGlobalNo = reservation.GlobalNo;
            // RCPT041: stamp the authoritative clock value onto the wire
            // receiptDate so the device-signature digest covers a value
            // ZIMRA can verify. If the counter state lacked a cached
            // lastReceiptDate (very first fiscal day), the builder's
            // local-clock value is submitted as-is.
            if (reservation.ReceiptDate is { } authoritative)
                receipt.ReceiptDate = authoritative;

            logger.LogDebug(
                "Reserved counter {Counter}/{GlobalNo} for device {DeviceId}",
                reservation.Counter, reservation.GlobalNo, deviceId);

            // ZIMRA's v9 spec for credit/debit notes mandates an originalReference
            // object on the wire with the prior receipt's counter, global number,
            // and issue timestamp. Without this the receipt is rejected with
            // RCPT041/RCPT046 because the server can't link the note to its target.
            if (originalReference is not null)
                receipt.CreditDebitNote = originalReference;

            // 3. Validate the receipt
            var validationResult = await receiptValidator.ValidateAsync(receipt);
            if (!validationResult.IsValid)
            {
                var errors = validationResult.Errors
                    .Select(e => Error.Validation(e.PropertyName, e.ErrorMessage))
                    .ToList();
                return Result.Failure<FiscalizationResult>(errors);
            }

            // 5. Get certificate
            var cert = certificateResolver(deviceId);
            if (cert is null)
            {
                return Error.Configuration(
                    "NO_CERTIFICATE",
                    $"No certificate configured for device {deviceId}. Configure a certificate or certificate provider.");
            }

            // 5. Load private key

            using var privateKey = cert.GetRSAPrivateKey() as AsymmetricAlgorithm
                ?? cert.GetECDsaPrivateKey();

            if (privateKey is null)
            {
                return Error.Configuration(
                    "NO_PRIVATE_KEY",
                    "Certificate does not contain a private key required for signing.");
            }

            // 6. Generate signature
            var signature = await signatureService.GenerateReceiptSignatureAsync(
                receipt,
                deviceId,
                privateKey,
                cancellationToken);

            // SubmitFiscalizedAsync refuses any receipt without a non-empty device signature, so
            // this assignment is what makes the result submittable.
            receipt.ReceiptDeviceSignature = signature;

            // 7. Generate QR code (using cached URL)
            var urlResult = await counterManager.GetQrCodeBaseUrlAsync(deviceId, cancellationToken);
            // An empty cached URL counts as missing, the same as a failed lookup. This happens
            // after the counter is reserved and the receipt signed, so this exit leaves a reserved
            // number unused.
            if (!urlResult.IsSuccess || string.IsNullOrEmpty(urlResult.Value))
            {
                return Error.Configuration(
                    "NO_QR_URL",
                    "QR code base URL not cached. Call GetConfigAsync first.");
            }

            var qrBaseUrl = urlResult.Value;
            // Built after signing and after the counter and date are fixed; the URL is derived
            // from the receipt, so later changes to those fields would leave a stale QR code.
            receipt.ReceiptQrCode = ReceiptExtensions.GenerateQrCodeUrl(receipt, qrBaseUrl,
                deviceId);

            var verificationCode = ReceiptExtensions.GetVerificationCode(receipt, deviceId);
            // Runs last, after every failure exit above, so only a fully signed receipt with a QR
            // code reaches the fiscal-day counters. An exception here still leaves the counter
            // reserved, because the reservation is not released in the catch block.
            await fiscalCounterAccumulator.RecordReceiptAsync(
                deviceId, reservation.FiscalDayNo, receipt, cancellationToken);


            activity?.SetTag("fdms.receipt.global_no", receipt.ReceiptGlobalNo);
            return new FiscalizationResult(
                  receipt,
                  receipt.ReceiptQrCode,
                  verificationCode,
                  receipt.ReceiptGlobalNo,
                  receipt.ReceiptCounter);
        }
        catch (Exception ex)
        {
            FdmsMetrics.ReceiptsFailed.Add(1);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            Log.ReceiptSubmissionFailed(logger, ex, deviceId);
            return Error.Api("FISCALIZATION_FAILED", $"Failed to fiscalize receipt: {ex.Message}");
        }
        finally
        {
            // Released on every path, including early Result.Failure returns and caught
            // exceptions, so a failed build cannot leave the device locked for later calls.
            deviceLock.Release();
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Unless lenient tax-rate fallback is enabled, converts any recorded tax-rate
    /// substitutions into a <c>TAX_RATE_NOT_REGISTERED</c> validation failure, so a receipt
    /// that referenced an unregistered rate is rejected instead of being fiscalised on an
    /// arbitrary one. The device's registered taxes are logged either way.
    /// </summary>
    private Result<bool> ReportTaxRateSubstitutions(
        int deviceId,
        IReadOnlyList<TaxRateSubstitution> substitutions,
        IReadOnlyList<ApplicableTax>? cachedTaxes)
    {
        // No substitutions means the builder matched every rate to a cached tax, so nothing is
        // logged.
        if (substitutions.Count == 0)
            return true;

        var registered = cachedTaxes is { Count: > 0 }
            ? string.Join(", ", cachedTaxes.Select(t => $"{t.TaxName} ({t.TaxPercent?.ToString() ?? "n/a"}%, id {t.TaxId})"))
            : "none cached";

        foreach (var substitution in substitutions)
            logger.LogWarning(
                "Device {DeviceId}: {Substitution}. Registered taxes: {RegisteredTaxes}",
                deviceId, substitution, registered);

        // In lenient mode the substitutions are still logged above, but the receipt goes ahead
        // under the substituted tax.
        if (sdkBuilder.LenientTaxRateFallback)
            return true;

        var reasons = string.Join("; ", substitutions.Select(s => s.ToString()));
        return Error.Validation(
            "TAX_RATE_NOT_REGISTERED",
            $"Cannot fiscalise: {reasons}. Register the rate on the device or correct the source tax " +
            $"configuration. Registered taxes: {registered}. Call WithLenientTaxRateFallback() to " +
            "submit anyway under a substituted tax.");
    }

    /// <summary>
    /// Fails when the receipt names its own seller as the buyer (case- and whitespace-insensitive
    /// comparison against the device's GetConfig TIN). The comparison happens once the two
    /// identifiers reach the SDK side — the source application's buyer data can be stale,
    /// a copy-paste, or the same record being reused for a cash customer.
    /// </summary>
    private static Result<bool> ValidateBuyerIsNotTheSeller(Receipt receipt, string? taxpayerTin)
    {
        var buyerTin = receipt.BuyerData?.BuyerTIN;
        // A blank buyer TIN (cash sale) or a seller TIN that isn't known skips the check. A stale
        // cache can't block a sale this way, but it also can't catch a real self-trade.
        if (string.IsNullOrWhiteSpace(buyerTin) || string.IsNullOrWhiteSpace(taxpayerTin))
            return true;

        // Only the ends are trimmed, and the comparison ignores case: " 123 " matches "123", while
        // "12 3" does not.
        if (!string.Equals(buyerTin.Trim(), taxpayerTin.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;

        return Error.Validation(
            "BUYER_IS_SELLER",
            $"The buyer TIN '{buyerTin}' is this device's own taxpayer TIN. ZIMRA rejects a " +
            "receipt where the seller and buyer are the same party — omit the buyer to issue it " +
            "as a cash sale, or supply the actual customer's TIN.");
    }

    /// <summary>
    /// OPTIONAL helper invoked from FiscalizeInvoiceAsync. When the
    /// caller has opted in via withDefaultHsCodesForVatPayers(true) AND the device's
    /// cached GetConfig has a non-blank VAT number AND the line doesn't already
    /// have an HS code, fills in the canonical ZIMRA per-category default based
    /// on the line's tax percent.
    /// </summary>
    private void ApplyDefaultHsCodes(Receipt receipt, string? vatNumber)
    {
        // All three conditions must hold. Lines that already have a code keep it, even an invalid
        // one, and non-sale lines are never filled.
        if (!sdkBuilder.FillDefaultHsCodesForVatPayers) return;
        if (string.IsNullOrWhiteSpace(vatNumber)) return;
        if (receipt.ReceiptLines is not { Count: > 0 }) return;

        foreach (var line in receipt.ReceiptLines)
        {
            if (line.ReceiptLineType != ReceiptLineType.Sale) continue;
            if (!string.IsNullOrEmpty(line.ReceiptLineHSCode)) continue;
            // The default is picked from the line's tax percent only; an 8-digit requirement for a
            // zero or unset rate is checked afterwards by ValidateHsCodesForVatPayer.
            line.ReceiptLineHSCode = ZimraDefaultHsCodes.ForTaxPercent(line.TaxPercent);
        }
    }

    /// <summary>
    /// REQUIRED helper invoked from FiscalizeInvoiceAsync.
    /// When the device's cached GetConfig has a non-blank VAT number (i.e. the
    /// taxpayer is VAT-registered per ZIMRA), every sale line's
    /// <see cref="ReceiptLine.ReceiptLineHSCode"/> must be non-blank, and a line
    /// with no positive tax rate (TaxPercent null or &lt;= 0) must carry an
    /// 8-digit code. Returns a Result.Failure carrying an
    /// HS_CODE_REQUIRED error in the failing case.
    /// </summary>
    private static Result<bool> ValidateHsCodesForVatPayer(Receipt receipt, string? vatNumber)
    {
        if (string.IsNullOrWhiteSpace(vatNumber)) return true;
        if (receipt.ReceiptLines is not { Count: > 0 }) return true;

        var violations = new List<string>();

        // Every violation is collected before returning, so a single error lists all offending
        // lines instead of stopping at the first one.
        foreach (var line in receipt.ReceiptLines.Where(l => l.ReceiptLineType == ReceiptLineType.Sale))
        {
            var hs = line.ReceiptLineHSCode;
            // Whitespace-only codes count as missing here. The default fill skips only null or
            // empty codes, so a code made only of spaces is neither filled nor accepted.
            if (string.IsNullOrWhiteSpace(hs))
            {
                violations.Add($"line {line.ReceiptLineNo} ('{line.ReceiptLineName}') has no HS code");
                continue;
            }

            // Only the length is checked, not whether the characters are digits. A line at 15% may
            // carry any non-blank code, while a line at 0% or with no rate needs exactly 8
            // characters.
            if (line.TaxPercent is null or <= 0m && hs.Length != 8)
            {
                violations.Add(
                    $"line {line.ReceiptLineNo} ('{line.ReceiptLineName}') has HS code '{hs}', but a line " +
                    "with no positive tax rate needs 8 digits");
            }
        }

        if (violations.Count == 0) return true;

        return Error.Validation(
            "HS_CODE_REQUIRED",
            "The taxpayer is VAT registered, so ZIMRA requires an HS code on every line: " +
            string.Join("; ", violations) +
            ". Supply the code from the source system, or call WithDefaultHsCodesForVatPayers() to fill " +
            "the ZIMRA category defaults.");
    }

    #endregion

    #region Batch Operations

    public async Task<Result<BatchSubmissionResult>> SubmitBatchAsync(
        int deviceId,
        int fiscalDayNo,
        string fileContent,
        CancellationToken cancellationToken = default)
    {
        try
        {
            logger.LogInformation(
                "Submitting batch for device {DeviceId}, fiscal day {FiscalDayNo}",
                deviceId,
                fiscalDayNo);

            var client = clientResolver(deviceId);
            var response = await client.SubmitFileAsync(
                new SubmitFileRequest
                {
                    DeviceId = deviceId,
                    FiscalDayNo = fiscalDayNo,
                    FileContentBase64 = fileContent
                },
                cancellationToken);

            // The submitted time is the local UTC clock at the moment the response arrives, not a
            // value from the server.
            return new BatchSubmissionResult(
                batchId: response.OperationId,
                submittedAt: DateTime.UtcNow,
                status: BatchStatus.Queued);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to submit batch for device {DeviceId}", deviceId);
            return Error.Api(
                "BATCH_SUBMISSION_FAILED",
                $"Failed to submit batch: {ex.Message}");
        }
    }

    public async Task<Result<BatchSubmissionResult>> GetBatchStatusAsync(
        int deviceId,
        string operationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            logger.LogDebug(
                "Getting batch status for device {DeviceId}, operation {OperationId}",
                deviceId,
                operationId);

            var client = clientResolver(deviceId);
            var response = await client.GetFileStatusAsync(
                new GetFileStatusRequest
                {
                    DeviceId = deviceId,
                    OperationId = operationId
                },
                cancellationToken);

            // A status not listed here is reported as still Processing, so a caller polling for
            // Completed or Failed keeps waiting on it.
            var status = response.Status switch
            {
                FileProcessingStatus.WaitingForPreviousFile => BatchStatus.Queued,
                FileProcessingStatus.FileProcessingInProgress => BatchStatus.Processing,
                FileProcessingStatus.FileProcessingIsSuccessful => BatchStatus.Completed,
                FileProcessingStatus.FileProcessingWithErrors => BatchStatus.Failed,
                _ => BatchStatus.Processing
            };

            return new BatchSubmissionResult(
                batchId: operationId,
                submittedAt: DateTime.UtcNow,
                status: status);
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "Failed to get batch status for device {DeviceId}",
                deviceId);
            return Error.Api(
                "BATCH_STATUS_FAILED",
                $"Failed to get batch status: {ex.Message}");
        }
    }

    #endregion

    #region Validation Operations

    public async Task<Result<ValidationSuccess>> ValidateAsync(
        int deviceId,
        Action<IReceiptBuilder> configure,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Build the receipt to validate
            var cachedTaxesResult = await taxConfigurationService.GetCachedTaxesAsync(deviceId, cancellationToken);
            var cachedTaxes = cachedTaxesResult.IsSuccess ? cachedTaxesResult.Value : null;

            var builder = new ReceiptBuilder();
            configure(builder);
            var substitutions = new List<TaxRateSubstitution>();
            // Validation builds the receipt again from scratch. Nothing is reserved, signed or
            // recorded, so no counter is used up and the device lock is not taken.
            var receipt = builder.Build(
                counter: 1,
                globalNo: 1,
                cachedTaxes: cachedTaxes,
                substitutions: substitutions);

            var taxRateReport = ReportTaxRateSubstitutions(deviceId, substitutions, cachedTaxes);
            if (taxRateReport.IsFailure)
                return Result.Failure<ValidationSuccess>(taxRateReport.Errors);

            // Mirror the same HS-code requirements as FiscalizeInvoiceAsync with
            // optional default fill, so callers that validate before they fiscalise see
            // the same outcome.
            var cachedCounterState = await counterManager.GetStateAsync(deviceId, cancellationToken);
            var vatNumber = cachedCounterState.IsSuccess ? cachedCounterState.Value!.VatNumber : null;
            ApplyDefaultHsCodes(receipt, vatNumber);
            var hsValidation = ValidateHsCodesForVatPayer(receipt, vatNumber);
            if (hsValidation.IsFailure)
                return Result.Failure<ValidationSuccess>(hsValidation.Errors);

            var selfTradeValidation = ValidateBuyerIsNotTheSeller(
                receipt, cachedCounterState.IsSuccess ? cachedCounterState.Value!.TaxpayerTin : null);
            if (selfTradeValidation.IsFailure)
                return Result.Failure<ValidationSuccess>(selfTradeValidation.Errors);

            // Validate using SDK's built-in validator
            var validationResult = await receiptValidator.ValidateAsync(receipt);

            if (!validationResult.IsValid)
            {
                var errors = validationResult.Errors
                    .Select(e => Error.Validation(e.PropertyName, e.ErrorMessage))
                    .ToList();
                return Result.Failure<ValidationSuccess>(errors);
            }

            return new ValidationSuccess();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to validate receipt for device {DeviceId}", deviceId);
            return Error.Unexpected($"Validation failed: {ex.Message}", ex);
        }
    }

    #endregion
}
