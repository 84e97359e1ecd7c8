using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Telvonex.Dalrofen.GrpcService.Common;
using Telvonex.Dalrofen.GrpcService.Debtors;
using Telvonex.Dalrofen.GrpcService.Receipting;
using CalvoRia.ErpPlugin.Dalrofen;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Errors;
using CalvoRia.SharedKernel.Models;
using CalvoRia.SharedKernel.Services;
using ErrorOr;
using Google.Protobuf.Collections;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalvoRia.ErpPlugin.Dalrofen.Services;

/// <summary>
///     Dalrofen ERP Service Implementation
///     Communicates with Dalrofen ERP via gRPC using Receipting and Debtors services
/// </summary>
public class DalrofenErpService : IErpService
{
    #region Constants

    private const int DalrofenAccountNumberLength = 12;
    private const int DalrofenLineDescriptionLength = 30;

    #endregion

    #region Constructor and Initialization Logging

    private readonly IOptionsMonitor<DalrofenConfig> _config;
    private readonly ILogger<DalrofenErpService> _logger;
    private readonly ReceiptingService.ReceiptingServiceClient _receiptingClient;
    private readonly DebtorsService.DebtorsServiceClient _debtorsClient;
    private readonly IErpProviderHold _hold;

    /// <param name="hold">Per-ERP circuit breaker. When none is supplied, a default hold is created.</param>
    public DalrofenErpService(
        IOptionsMonitor<DalrofenConfig> config,
        ILogger<DalrofenErpService> logger,
        ReceiptingService.ReceiptingServiceClient receiptingClient,
        DebtorsService.DebtorsServiceClient debtorsClient,
        IErpProviderHold? hold = null)
    {
        _config = config;
        _logger = logger;
        _receiptingClient = receiptingClient;
        _debtorsClient = debtorsClient;
        // Without an injected hold, each service instance gets its own hold using the system
        // clock.
        _hold = hold ?? new ErpProviderHold(TimeProvider.System);
        
        LogConfigurationStatus();
    }

    /// <summary>
    ///     Log configuration status on initialization
    /// </summary>
    private void LogConfigurationStatus()
    {
        _logger.LogInformation("Dalrofen ERP Plugin initialized (gRPC mode)");
        _logger.LogInformation("  GrpcServiceUrl: {Url}", _config.CurrentValue.GrpcServiceUrl);

        // An invalid configuration only logs a warning here; receipt creation rejects it later, so
        // the service can still be constructed.
        if (_config.CurrentValue.IsValidConfiguration())
            _logger.LogInformation("  Configuration Status: Valid");
        else
            _logger.LogWarning("  Configuration Status: Invalid - Missing: {MissingFields}",
                string.Join(", ", _config.CurrentValue.GetMissingRequiredFields()));
    }

    #endregion
    
    #region IErpService Implementation

    /// <summary>
    ///     Get the active ERP provider
    ///     Always returns Dalrofen when this plugin is loaded
    /// </summary>
    public Task<ErrorOr<ActiveErpProvider>> GetActiveProviderAsync(CancellationToken cancellationToken = default)
    {
        // When Dalrofen plugin is loaded, it's always the active provider
        return Task.FromResult<ErrorOr<ActiveErpProvider>>(ActiveErpProvider.Dalrofen);
    }

    /// <summary>
    ///     Create an ERP transaction representing a payment
    ///     Duplicate prevention is handled via RRN and Description/Remark
    /// </summary>
    public async Task<ErrorOr<ErpTransactionResultDto>> CreateTransactionAsync(
        ErpTransactionCreateDto transactionData,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Re-read on every call through IOptionsMonitor, so configuration changes apply
            // without a restart.
            if (!_config.CurrentValue.IsValidConfiguration())
            {
                var missing = string.Join(", ", _config.CurrentValue.GetMissingRequiredFields());
                return Error.Validation("Dalrofen.InvalidConfig", $"Missing configuration: {missing}");
            }

            // Anything not recognised as card, cash, cheque, bank or electronic maps to
            // OnlinePayment. Cheque, bank and electronic are not Card or Cash, so they take the
            // online branch below and need an RRN too.
            var paymentType = DeterminePaymentType(transactionData.PaymentMethod);

            _logger.LogInformation(
                "Creating receipt for payment {PaymentId}, Amount: {Amount:C}, PaymentType: {PaymentType}, Account: {Account}",
                transactionData.SoltevikPaymentId, transactionData.Amount, paymentType,
                transactionData.CustomerReference);

            // Checked before any request is built, so a payment without a currency never reaches
            // Dalrofen.
            if (string.IsNullOrWhiteSpace(transactionData.Currency))
                return Error.Validation(
                    "Dalrofen.MissingCurrency",
                    $"Payment {transactionData.SoltevikPaymentId} carries no currency. A receipt cannot be posted without one — the amount would be meaningless.");

            var receiptLine = new ReceiptLine
            {
                SequenceNumber = 1,
                Amount = new Money
                {
                    Amount = transactionData.Amount.ToString("F2", CultureInfo.InvariantCulture),
                    Currency = transactionData.Currency
                },
                Description = ToReceiptLineDescription(transactionData.Description),
                AutoAllocation = new AutoAllocationLine
                {
                    AccountNumber = transactionData.CustomerReference // Simple account number
                }
            };

            ReceiptResponse receiptResponse;

            if (paymentType == DalrofenPaymentType.Card)
            {
                // The RRN becomes the receipt's ExternalReference and is the key that
                // FindExistingTransactionAsync later searches by, so a card receipt without it
                // could be posted twice.
                if (string.IsNullOrEmpty(transactionData.RRN))
                {
                    _logger.LogWarning("RRN is missing for Card payment {PaymentId}, cannot create receipt",
                        transactionData.SoltevikPaymentId);
                    return Error.Validation("Dalrofen.MissingRRN",
                        "RRN (Retrieval Reference Number) is required for Card payments");
                }

                var cardRequest = new CreateCardPaymentRequest
                {
                    ExternalReference = transactionData.RRN,
                    AmountTendered = new Money
                    {
                        Amount = transactionData.Amount.ToString("F2", CultureInfo.InvariantCulture),
                        Currency = transactionData.Currency
                    },
                    CurrencyCode = transactionData.Currency
                };
                cardRequest.Lines.Add(receiptLine);

                receiptResponse = await _receiptingClient.CreateCardPaymentAsync(
                    cardRequest, cancellationToken: cancellationToken);
            }
            else if (paymentType == DalrofenPaymentType.Cash)
            {
                var cashRequest = new CreateCashPaymentRequest
                {
                    AmountTendered = new Money
                    {
                        Amount = transactionData.Amount.ToString("F2", CultureInfo.InvariantCulture),
                        Currency = transactionData.Currency
                    },
                    CurrencyCode = transactionData.Currency
                };
                cashRequest.Lines.Add(receiptLine);

                receiptResponse = await _receiptingClient.CreateCashPaymentAsync(
                    cashRequest, cancellationToken: cancellationToken);
            }
            else
            {
                if (string.IsNullOrEmpty(transactionData.RRN))
                {
                    _logger.LogWarning("RRN is missing for Online payment {PaymentId}, cannot create receipt",
                        transactionData.SoltevikPaymentId);
                    return Error.Validation("Dalrofen.MissingRRN",
                        "RRN (Retrieval Reference Number) is required for Online payments");
                }

                // The online request carries no AmountTendered; the amount travels only on the
                // receipt line.
                var onlineRequest = new CreateOnlinePaymentRequest
                {
                    ExternalReference = transactionData.RRN,
                    CurrencyCode = transactionData.Currency
                };
                onlineRequest.Lines.Add(receiptLine);

                receiptResponse = await _receiptingClient.CreateOnlinePaymentAsync(
                    onlineRequest, cancellationToken: cancellationToken);
            }

            _logger.LogInformation(
                "Successfully created receipt {ReceiptNo} (ID: {ReceiptId}, Machine: {MachineNo}, Status: {Status}) for payment {PaymentId}",
                receiptResponse.ReceiptNumber, receiptResponse.ReceiptId, receiptResponse.MachineNumber,
                receiptResponse.Status, transactionData.SoltevikPaymentId);

            return ToTransactionResult(receiptResponse);
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.InvalidArgument)
        {
            _logger.LogWarning(ex, "Validation error creating receipt for payment {PaymentId}: {Detail}",
                transactionData.SoltevikPaymentId, ex.Status.Detail);
            return Error.Validation("Dalrofen.ValidationFailed", ex.Status.Detail);
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.NotFound)
        {
            _logger.LogWarning(ex, "Account {AccountNumber} not found for payment {PaymentId}",
                transactionData.CustomerReference, transactionData.SoltevikPaymentId);
            return Error.NotFound("Dalrofen.AccountNotFound", ex.Status.Detail);
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.AlreadyExists)
        {
            _logger.LogWarning(ex, "Duplicate receipt detected for payment {PaymentId}: {Detail}",
                transactionData.SoltevikPaymentId, ex.Status.Detail);
            return Error.Conflict("Dalrofen.DuplicateReceipt", ex.Status.Detail);
        }
        catch (RpcException ex)
        {
            _logger.LogError(
                ex,
                "gRPC error creating Dalrofen receipt for payment {PaymentId}: {StatusCode} - {Detail}",
                transactionData.SoltevikPaymentId, ex.StatusCode, ex.Status.Detail);
            return Error.Failure("Dalrofen.CreationFailed", $"Receipt creation failed: {ex.Status.Detail}");
        }
        catch (Exception ex) when (ex is not ErpProviderHeldException)
        {
            _logger.LogError(ex,
                "Failed to create Dalrofen receipt for payment {PaymentId}", transactionData.SoltevikPaymentId);
            return Error.Failure("Dalrofen.CreationFailed", $"Receipt creation failed: {ex.Message}");
        }
    }

    /// <summary>
    ///     Post a transaction to the Dalrofen ERP.
    ///     No-op — Dalrofen issues and posts receipts atomically at creation, so there is no separate posting step.
    /// </summary>
    public async Task<ErrorOr<ErpPostingResultDto>> PostTransactionAsync(
        string erpTransactionId,
        CancellationToken cancellationToken = default)
    {
        // Reports success with the given id and the current local time, because receipts are
        // already posted at creation.
        return await Task.FromResult(new ErpPostingResultDto
        {
            Success = true,
            PostingReference = erpTransactionId,
            PostedAt = DateTimeOffset.Now
        });
    }

    /// <summary>
    ///     Find an existing transaction by SoltevikPaymentId
    ///     Uses RRN as the unique reference for Card/Online payments
    /// </summary>
    public async Task<ErpTransactionResultDto?> FindTransactionBySoltevikIdAsync(
        string soltevikPaymentId,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Searching for receipt with reference {SoltevikPaymentId}",
            soltevikPaymentId);

        // For Card/Online payments the RRN is the unique key, so GetReceiptByRrn is the
        // canonical lookup. The receipt-reference lookup below is the fallback.
        var receipt = await TryGetReceiptByRrnAsync(soltevikPaymentId, cancellationToken);

        // Fallback: look the value up as a receipt reference. NotFound here is not a failure,
        // it simply means no receipt exists yet.
        if (receipt == null)
            try
            {
                var request = new GetReceiptByReferenceRequest
                {
                    ReceiptReference = soltevikPaymentId
                };

                receipt = await _receiptingClient.GetReceiptByReferenceAsync(
                    request,
                    cancellationToken: cancellationToken);
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.NotFound)
            {
                // No receipt for this payment — the expected "create it" path, not a failure.
            }

        // Null here means both the RRN lookup and the reference lookup found nothing; the caller
        // treats this as "create the receipt".
        if (receipt == null)
        {
            _logger.LogInformation("No existing receipt found for payment {PaymentId}", soltevikPaymentId);
            return null;
        }

        _logger.LogInformation(
            "Found receipt {ReceiptNo} (ID: {ReceiptId}) for payment {PaymentId}",
            receipt.ReceiptNumber, receipt.ReceiptId, soltevikPaymentId);

        return ToTransactionResult(receipt);
    }

    #endregion

    #region Extended IErpService Methods

    /// <summary>
    ///     Find an existing transaction with multiple lookup strategies.
    ///     Uses the RRN as the canonical lookup key before falling back to the external reference.
    /// </summary>
    public async Task<ErpTransactionResultDto?> FindExistingTransactionAsync(
        ErpTransactionLookup lookup,
        CancellationToken cancellationToken = default)
    {
        // The RRN lookup is skipped when the RRN equals the payment id, because
        // FindTransactionBySoltevikIdAsync already tries that same value as an RRN first.
        if (!string.IsNullOrWhiteSpace(lookup.Rrn) && !string.Equals(lookup.Rrn, lookup.SoltevikPaymentId, StringComparison.Ordinal))
        {
            var byRrn = await TryGetReceiptByRrnAsync(lookup.Rrn, cancellationToken);

            if (byRrn != null)
            {
                _logger.LogInformation(
                    "Found receipt {ReceiptNo} (ID: {ReceiptId}) by RRN {Rrn} for payment {PaymentId}",
                    byRrn.ReceiptNumber, byRrn.ReceiptId, lookup.Rrn, lookup.SoltevikPaymentId);
                return ToTransactionResult(byRrn);
            }
        }

        // Falls through to the payment-id lookup when there is no distinct RRN or the RRN lookup
        // missed.
        return await FindTransactionBySoltevikIdAsync(lookup.SoltevikPaymentId, cancellationToken);
    }

    /// <summary>
    ///     Looks up a receipt by RRN, treating NotFound as a miss rather than an error.
    /// </summary>
    private async Task<ReceiptResponse?> TryGetReceiptByRrnAsync(string rrn, CancellationToken cancellationToken)
    {
        try
        {
            var request = new GetReceiptByRrnRequest
            {
                Rrn = rrn
            };

            return await _receiptingClient.GetReceiptByRrnAsync(request, cancellationToken: cancellationToken);
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.NotFound)
        {
            // NotFound means no receipt carries this RRN; any other status propagates to the
            // caller.
            return null;
        }
    }

    /// <summary>
    ///     Maps a Dalrofen receipt (header or full) to the generic transaction result.
    /// </summary>
    private static ErpTransactionResultDto ToTransactionResult(ReceiptResponse receipt)
    {
        // The reference is rebuilt from machine, date and number so it matches what
        // GetFullTransactionAsync later looks up.
        var erpReference = GenerateReceiptReference(receipt.MachineNumber, receipt.ReceiptDate, receipt.ReceiptNumber);

        // The booked figure is the tendered BaseAmount; TotalAmount is used only when no BaseAmount is present.
        var bookedAmount = receipt.BaseAmount != null
            ? ParseMoney(receipt.BaseAmount)
            : receipt.TotalAmount != null ? ParseMoney(receipt.TotalAmount) : (decimal?)null;

        // Prefer the BaseAmount currency, then the receipt's currency code, then the TotalAmount currency.
        var bookedCurrency = !string.IsNullOrWhiteSpace(receipt.BaseAmount?.Currency) ? receipt.BaseAmount.Currency
            : !string.IsNullOrWhiteSpace(receipt.CurrencyCode) ? receipt.CurrencyCode
            : receipt.TotalAmount?.Currency;

        // The exchange rate the receipt was posted at; only reported when it is a positive number.
        decimal? exchangeRate = decimal.TryParse(receipt.ExchangeRate, NumberStyles.Any, CultureInfo.InvariantCulture, out var rate) && rate > 0
            ? rate
            : null;

        return new ErpTransactionResultDto
        {
            Success = true,
            ErpTransactionId = erpReference,
            ErpReference = erpReference,
            IsPosted = true,
            ProcessedAt = ToDateTimeOffset(receipt.ReceiptDate),
            BookedAmount = bookedAmount,
            BookedCurrency = string.IsNullOrWhiteSpace(bookedCurrency) ? null : bookedCurrency,
            ExchangeRate = exchangeRate
        };
    }

    /// <summary>
    ///     Generate a statement asynchronously for a single account and period
    ///     Returns metadata and raw JSON without posting back to ERP
    /// </summary>
    public async Task<ErrorOr<ErpStatementResultDto>> GenerateStatementAsync(
        string accountNumber,
        int periodYear,
        int periodMonth,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Generating statement for account {AccountNumber}, period {Year}-{Month:D2}",
                accountNumber, periodYear, periodMonth);

            // Validate configuration
            if (!_config.CurrentValue.CanGenerateStatements())
            {
                var missing = string.Join(", ", _config.CurrentValue.GetMissingStatementFields());
                _logger.LogError("Cannot generate statements: Missing configuration: {MissingFields}", missing);
                return Error.Validation("Dalrofen.InvalidConfig",
                    $"Cannot generate statements. Missing configuration: {missing}.");
            }

            // Calculate dates
            var statementDate = new DateTime(periodYear, periodMonth, DateTime.DaysInMonth(periodYear, periodMonth));
            // The statement date is the last day of the period month, so February 2024 gives 29
            // Feb 2024 and a due date of 30 Mar 2024. An invalid month or year throws here and is
            // returned as a Failure by the general catch.
            var dueDate = statementDate.AddDays(30); // Standard 30-day payment terms

            // Validate and parse account number
            if (!decimal.TryParse(accountNumber, out var accountNum))
                return Error.Validation("Dalrofen.InvalidAccountNumber",
                    $"Invalid account number format: {accountNumber}");

            // Start and end are the same account, so the server is asked for exactly one account.
            var startAccount = accountNum;
            var endAccount = accountNum;

            _logger.LogInformation("Generating statement for single account {Account}", accountNumber);

            var request = new GenerateStatementsRequest
            {
                StartAccount = new NullableDecimal { Value = startAccount.ToString("F0") },
                EndAccount = new NullableDecimal { Value = endAccount.ToString("F0") },
                StatementDate = ToTimestamp(statementDate),
                DueDate = ToTimestamp(dueDate)
            };

            var statements = new List<StatementResponse>();
            using var call = _debtorsClient.GenerateStatements(request, cancellationToken: cancellationToken);

            await foreach (var stmt in call.ResponseStream.ReadAllAsync(cancellationToken))
                statements.Add(stmt);

            // An empty stream is a normal result with zero totals and "{}" as its JSON, not an
            // error.
            if (statements.Count == 0)
            {
                _logger.LogInformation("No statements generated for period {Year}-{Month:D2}",
                    periodYear, periodMonth);

                return new ErpStatementResultDto
                {
                    AccountNumber = accountNumber,
                    StatementPeriod = $"{periodYear}-{periodMonth:D2}",
                    StatementDate = statementDate,
                    TransactionCount = 0,
                    TotalAmount = 0,
                    StatementJsonData = "{}"
                };
            }

            // For a single account, serialize the first statement directly
            // For multiple accounts, serialize as an array with count
            var jsonData = statements.Count == 1
                ? JsonSerializer.Serialize(statements[0], new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                })
                : JsonSerializer.Serialize(new { statements, statementCount = statements.Count },
                    new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    });

            // Calculate totals across all statements
            var totalTransactionCount = statements.Sum(s => s.Transactions?.Count ?? 0);
            // Amount due is summed across all returned statements; missing balances add zero.
            var totalAmount = statements.Sum(s => ParseMoney(s.Balances?.AmountDue));

            _logger.LogInformation(
                "Successfully generated {StatementCount} statement(s) for period {Year}-{Month:D2}. " +
                "Total transactions: {TransactionCount}, Total amount: {TotalAmount:C}",
                statements.Count, periodYear, periodMonth, totalTransactionCount, totalAmount);

            var firstStatement = statements[0];
            DateTime? erpDueDate = null;
            var headerDueDate = firstStatement.Header?.DueDate;
            // The ERP due date is set only when year, month and day are all positive, so an unset
            // timestamp leaves it null.
            if (headerDueDate is { Year: > 0, Month: > 0, Day: > 0 })
                erpDueDate = new DateTime(headerDueDate.Year, headerDueDate.Month, headerDueDate.Day);

            return new ErpStatementResultDto
            {
                AccountNumber = accountNumber,
                StatementPeriod = $"{periodYear}-{periodMonth:D2}",
                StatementDate = statementDate,
                TransactionCount = totalTransactionCount,
                TotalAmount = totalAmount,
                StatementJsonData = jsonData,
                ErpDueDate = erpDueDate,
                CurrencyCode = firstStatement.Header?.CurrencyCode,
                ErpPeriod = firstStatement.Header?.Period
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex,
                "gRPC error generating statement for account {AccountNumber}, period {Year}-{Month:D2}: {StatusCode}",
                accountNumber, periodYear, periodMonth, ex.StatusCode);
            return Error.Failure("Dalrofen.StatementGenerationFailed", $"Statement generation failed: {ex.Status.Detail}");
        }
        catch (Exception ex) when (ex is not ErpProviderHeldException)
        {
            _logger.LogError(ex, "Failed to generate statement for account {AccountNumber}, period {Year}-{Month:D2}",
                accountNumber, periodYear, periodMonth);
            return Error.Failure("Dalrofen.StatementGenerationFailed", $"Statement generation failed: {ex.Message}");
        }
    }

    /// <summary>
    ///     Get statement summaries - streams individual statements from Dalrofen ERP
    /// </summary>
    public async IAsyncEnumerable<ErpStatementSummaryDto> GetStatementsStreamAsync(
        ErpStatementFilterDto filter,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Retrieving statements for period {Year}-{Month:D2}, accounts {StartAccount}-{EndAccount}",
            filter.PeriodYear, filter.PeriodMonth, filter.StartAccountNumber, filter.EndAccountNumber);

        // Validate configuration before attempting ERP call
        if (!_config.CurrentValue.CanGenerateStatements())
        {
            // A yield statement is not permitted inside try-with-catch;
            // throw immediately as the caller handles it.
            var missing = string.Join(", ", _config.CurrentValue.GetMissingStatementFields());
            _logger.LogError("Cannot retrieve statements: Missing configuration: {MissingFields}", missing);
            throw new ErpStatementStreamException("Dalrofen.InvalidConfig",
                $"Cannot retrieve statements. Missing configuration: {missing}.", ErrorType.Validation);
        }

        // A debtor account range is optional: when neither bound is configured we ask
        // Dalrofen for every account, using the 0 - 999999999998 whole-book range.
        // Half a range is a misconfiguration, not an "every account" request, so it is
        // rejected rather than guessed at.
        var hasStartAccount = !string.IsNullOrWhiteSpace(filter.StartAccountNumber);
        var hasEndAccount = !string.IsNullOrWhiteSpace(filter.EndAccountNumber);

        // Exactly one bound set is rejected; both empty means the whole-book range.
        if (hasStartAccount != hasEndAccount)
            throw new ErpStatementStreamException(
                "Dalrofen.PartialAccountRange",
                $"Debtor account range is half-configured (start '{filter.StartAccountNumber}', end '{filter.EndAccountNumber}'). Set both bounds, or clear both for every account.",
                ErrorType.Validation);

        // With no range configured these stay at 0 and 999999999998, the whole-book bounds.
        decimal startAccount = default;
        decimal endAccount = WholeBookEndAccount;

        if (!hasStartAccount)
        {
            _logger.LogInformation(
                "No debtor account range configured; requesting statements for every account ({Start}-{End})",
                WholeBookStartAccount, WholeBookEndAccount);
        }
        else
        {
            if (!decimal.TryParse(filter.StartAccountNumber!, out startAccount))
                throw new ErpStatementStreamException("Dalrofen.InvalidAccountNumber",
                    $"Invalid start account number: {filter.StartAccountNumber}", ErrorType.Validation);

            if (!decimal.TryParse(filter.EndAccountNumber!, out endAccount))
                throw new ErpStatementStreamException("Dalrofen.InvalidAccountNumber",
                    $"Invalid end account number: {filter.EndAccountNumber}", ErrorType.Validation);
        }

        // Last day of the period month; a month outside 1–12 throws ArgumentOutOfRangeException
        // before any call is made.
        var statementDate = new DateTime(filter.PeriodYear, filter.PeriodMonth,
            DateTime.DaysInMonth(filter.PeriodYear, filter.PeriodMonth));
        // An explicit due date from the filter wins over the 30-day default.
        var dueDate = filter.DueDate ?? statementDate.AddDays(30); // Default to 30-day payment terms

        var request = new GenerateStatementsRequest
        {
            StartAccount = new NullableDecimal { Value = startAccount.ToString("F0") },
            EndAccount = new NullableDecimal { Value = endAccount.ToString("F0") },
            StatementDate = ToTimestamp(statementDate),
            DueDate = ToTimestamp(dueDate)
        };

        // Apply optional filters
        if (filter.MinimumBalance is > 0)
        {
            request.MinimumBalance = new NullableDecimal { Value = filter.MinimumBalance.Value.ToString("F2", CultureInfo.InvariantCulture) };
            _logger.LogInformation("Applying minimum balance filter: {MinimumBalance:C}", filter.MinimumBalance.Value);
        }

        if (filter.RequireTransactionActivity)
        {
            request.RequireTransactionActivity = true;
            _logger.LogInformation("Applying transaction activity filter");
        }

        if (filter.IncludeZeroBalance)
        {
            request.IncludeZeroBalance = true;
            _logger.LogInformation("Including zero balance accounts");
        }

        // Include and exclude zero balance are passed through independently; both can be set at
        // once.
        if (filter.ExcludeZeroBalance)
        {
            request.ExcludeZeroBalance = true;
            _logger.LogInformation("Excluding zero balance accounts");
        }

        // Set language if provided
        if (!string.IsNullOrWhiteSpace(filter.Language))
        {
            request.Language = filter.Language;
            _logger.LogInformation("Using language: {Language}", filter.Language);
        }

        if (filter.IgnorePrintFlag)
        {
            request.IgnorePrintFlag = true;
            _logger.LogInformation("Ignoring print-account flag");
        }

        var statementCount = 0;
        var jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        // The call is disposed when enumeration ends or the consumer stops early, which cancels
        // the stream.
        using var call = _debtorsClient.GenerateStatements(request, cancellationToken: cancellationToken);

        // Stream statement summaries from response with error mapping
        await foreach (var statement in ReadStatementsWithMappedErrors(call.ResponseStream, filter, cancellationToken))
        {
            // Serialize the full statement as JSON
            var statementJson = JsonSerializer.Serialize(statement, jsonOptions);

            yield return MapStatementResponseToDto(statement, statementJson);
            // The count is incremented after the yield, so a consumer that stops early leaves this
            // item uncounted and skips the final log line.
            statementCount++;
        }

        _logger.LogInformation("Streamed {StatementCount} statements for period {Year}-{Month:D2}",
            statementCount, filter.PeriodYear, filter.PeriodMonth);
    }

    /// <summary>
    ///     Reads gRPC statement responses with error mapping to ErpStatementStreamException.
    ///     Wraps RpcException and other RPC-level failures so callers never see raw Grpc.Core exceptions.
    ///     Provider hold propagates as-is (caller-visible guard, not a stream error).
    /// </summary>
    private async IAsyncEnumerable<StatementResponse> ReadStatementsWithMappedErrors(
        IAsyncStreamReader<StatementResponse> responseStream,
        ErpStatementFilterDto filter,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        // Reading the response stream may throw RpcException (e.g. UNAVAILABLE, DEADLINE_EXCEEDED,
        // a server-side reset). A yield cannot sit inside a try with a catch, so only the
        // MoveNext call is wrapped and each statement is yielded as it arrives.
        while (true)
        {
            bool hasNext;
            try
            {
                hasNext = await responseStream.MoveNext(cancellationToken);
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex,
                    "gRPC error reading statement stream for period {Year}-{Month:D2}: {StatusCode}",
                    filter.PeriodYear, filter.PeriodMonth, ex.StatusCode);

                throw new ErpStatementStreamException(
                    "Dalrofen.StatementStreamFailed",
                    $"Statement stream failed: {ex.Status.Detail}",
                    ErrorType.Failure, ex);
            }

            if (!hasNext)
                yield break;

            // Each statement is yielded as it arrives, so a failure part-way leaves earlier items
            // already delivered.
            yield return responseStream.Current;
        }
    }

    /// <summary>
    ///     Get available billing periods from Dalrofen.
    /// </summary>
    public async Task<ErrorOr<IReadOnlyList<ErpBillingPeriodDto>>> GetBillingPeriodsAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Retrieving available billing periods from Dalrofen");

            var request = new GetBillingPeriodsRequest();
            var response = await _debtorsClient.GetBillingPeriodsAsync(request, cancellationToken: cancellationToken);

            // Periods of zero or below are dropped. Period is read as year times 100 plus month,
            // so 202403 gives year 2024 and month 3.
            var periods = response.Periods
                .Where(p => p.Period > 0)
                .Select(p => new ErpBillingPeriodDto
                {
                    Period = p.Period.ToString(),
                    Description = p.Description,
                    StartDate = p.StartDate is { Year: > 0 } sd ? new DateTime(sd.Year, sd.Month, sd.Day)
                        : null,
                    EndDate = p.EndDate is { Year: > 0 } ed ? new DateTime(ed.Year, ed.Month, ed.Day)
                        : null,
                    DueDate = p.DueDate is { Year: > 0 } dd ? new DateTime(dd.Year, dd.Month, dd.Day)
                        : null,
                    BillDate = p.BillDate is { Year: > 0 } bd ? new DateTime(bd.Year, bd.Month, bd.Day)
                        : null,
                    CycleCode = p.CycleCode,
                    MessageEnglish = p.MessageEnglish,
                    MessageAfrikaans = p.MessageAfrikaans,
                    Year = p.Period / 100,
                    Month = p.Period % 100
                })
                .ToList();

            _logger.LogInformation("Retrieved {Count} billing periods from Dalrofen", periods.Count);

            // ErrorOrFactory — there is no implicit conversion to ErrorOr<T> when T is an interface.
            return ErrorOrFactory.From<IReadOnlyList<ErpBillingPeriodDto>>(periods);
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error retrieving billing periods: {StatusCode}", ex.StatusCode);
            return Error.Failure("Dalrofen.BillingPeriodsFailed",
                $"Failed to retrieve billing periods: {ex.Status.Detail}");
        }
        catch (Exception ex) when (ex is not ErpProviderHeldException)
        {
            _logger.LogError(ex, "Failed to retrieve billing periods");
            return Error.Failure("Dalrofen.BillingPeriodsFailed",
                $"Failed to retrieve billing periods: {ex.Message}");
        }
    }

    /// <summary>
    ///     Get the latest billing period from Dalrofen.
    /// </summary>
    public async Task<ErrorOr<ErpBillingPeriodDto?>> GetLatestBillingPeriodAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Retrieving latest billing period from Dalrofen");

            var request = new GetLatestBillingPeriodRequest();
            var response =
                await _debtorsClient.GetLatestBillingPeriodAsync(request, cancellationToken: cancellationToken);

            if (response.Period == null)
            {
                _logger.LogInformation("No billing periods available in Dalrofen");
                return (ErpBillingPeriodDto?)null;
            }

            // A non-positive period is treated as no period, the same as a missing one.
            if (response.Period.Period <= 0)
            {
                _logger.LogWarning(
                    "Latest billing period has invalid Period value: {Period}",
                    response.Period.Period);
                return (ErpBillingPeriodDto?)null;
            }

            var periodDto = new ErpBillingPeriodDto
            {
                Period = response.Period.Period.ToString(),
                Description = response.Period.Description,
                StartDate = response.Period.StartDate is { Year: > 0 } sdLatest
                    ? new DateTime(sdLatest.Year, sdLatest.Month, sdLatest.Day)
                    : null,
                EndDate = response.Period.EndDate is { Year: > 0 } edLatest
                    ? new DateTime(edLatest.Year, edLatest.Month, edLatest.Day)
                    : null,
                DueDate = response.Period.DueDate is { Year: > 0 } ddLatest
                    ? new DateTime(ddLatest.Year, ddLatest.Month, ddLatest.Day)
                    : null,
                BillDate = response.Period.BillDate is { Year: > 0 } bdLatest
                    ? new DateTime(bdLatest.Year, bdLatest.Month, bdLatest.Day)
                    : null,
                CycleCode = response.Period.CycleCode,
                MessageEnglish = response.Period.MessageEnglish,
                MessageAfrikaans = response.Period.MessageAfrikaans,
                Year = response.Period.Period / 100,
                Month = response.Period.Period % 100
            };

            _logger.LogInformation(
                "Latest billing period: {Period} ({Description})",
                periodDto.Period, periodDto.Description);

            return periodDto;
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error retrieving latest billing period: {StatusCode}", ex.StatusCode);
            return Error.Failure("Dalrofen.LatestBillingPeriodFailed",
                $"Failed to retrieve latest billing period: {ex.Status.Detail}");
        }
        catch (Exception ex) when (ex is not ErpProviderHeldException)
        {
            _logger.LogError(ex, "Failed to retrieve latest billing period");
            return Error.Failure("Dalrofen.LatestBillingPeriodFailed",
                $"Failed to retrieve latest billing period: {ex.Message}");
        }
    }

    /// <summary>
    ///     Get full transaction details from Dalrofen (either Receipt or Invoice)
    /// </summary>
    public async Task<ErrorOr<GenericErpTransactionDto>> GetFullTransactionAsync(
        string erpTransactionId,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Retrieving receipt details for reference {ReceiptReference}", erpTransactionId);

        try
        {
            // GetReceiptByReference keys on the receipt reference ("RCT{machine}{date}{number}").
            var request = new GetReceiptByReferenceRequest
            {
                ReceiptReference = erpTransactionId
            };

            var receipt = await _receiptingClient.GetReceiptByReferenceAsync(
                request,
                cancellationToken: cancellationToken);

            var result = MapReceiptToGenericTransaction(receipt);

            _logger.LogInformation(
                "Retrieved receipt {ReceiptNo} (ID: {ReceiptId}): Amount={Amount:C}",
                receipt.ReceiptNumber, receipt.ReceiptId, result.ReceiptInfo.TotalAmount);

            return result;
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.NotFound)
        {
            // NotFound is returned without an error log, since a missing receipt is an expected
            // outcome.
            return Error.NotFound("Dalrofen.ReceiptNotFound", $"Receipt {erpTransactionId} not found");
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error retrieving receipt {ReceiptReference}: {StatusCode}",
                erpTransactionId, ex.StatusCode);
            return Error.Failure("Dalrofen.RetrievalFailed", $"Receipt retrieval failed: {ex.Status.Detail}");
        }
        catch (Exception ex) when (ex is not ErpProviderHeldException)
        {
            _logger.LogError(ex, "Failed to retrieve receipt {ReceiptReference}", erpTransactionId);
            return Error.Failure("Dalrofen.RetrievalFailed", $"Receipt retrieval failed: {ex.Message}");
        }
    }

    /// <summary>
    ///     Determine payment type from payment method string
    /// </summary>
    private static DalrofenPaymentType DeterminePaymentType(string? paymentMethod)
    {
        return paymentMethod?.ToUpperInvariant() switch
        {
            "CARD" or "CREDIT" or "DEBIT" or "V" => DalrofenPaymentType.Card,
            "CASH" or "C" => DalrofenPaymentType.Cash,
            "CHEQUE" or "CHECK" or "Q" => DalrofenPaymentType.Cheque,
            "BANK" or "B" => DalrofenPaymentType.Bank,
            "ELECTRONIC" or "EFT" or "E" => DalrofenPaymentType.Electronic,
            _ => DalrofenPaymentType.OnlinePayment // Anything else is treated as an online payment
        };
    }

    /// <summary>
    ///     Selects the account an allocation line posts against.
    ///     A line carries one of four targets (account, meter, job or GL allocation); reading
    ///     <c>AccountNumber</c> alone would lose the target of a line posted to a meter or a job.
    /// </summary>
    private static string? ResolveAllocationTarget(ReceiptLineResponse line)
    {
        // Order of precedence is account, then meter, then job, then GL allocation; the first
        // non-empty one wins.
        if (!string.IsNullOrWhiteSpace(line.AccountNumber))
            return line.AccountNumber;

        if (!string.IsNullOrWhiteSpace(line.MeterNumber))
            return line.MeterNumber;

        // A job number is read only when the oneof actually holds a value, so an unset job is not
        // reported as 0.
        if (line.JobNumber?.KindCase == NullableInt32.KindOneofCase.Value)
            return line.JobNumber.Value.ToString(CultureInfo.InvariantCulture);

        return string.IsNullOrWhiteSpace(line.GlAllocation) ? null : line.GlAllocation;
    }

    /// <summary>
    ///     Normalises a receipt line to its VAT-inclusive amount and derives the VAT rate
    ///     as a percentage of the net amount.
    /// </summary>
    internal static (decimal, decimal?) NormaliseLine(decimal lineAmount, decimal vatAmount, VatCalculationMode mode)
    {
        // In Inclusive mode the line amount already holds VAT; otherwise VAT is added. With 115
        // inclusive and 15 VAT, gross is 115, net 100 and the rate 15.00; exclusive 100 with 15
        // VAT also gives gross 115 and rate 15.00.
        var grossAmount = mode == VatCalculationMode.Inclusive ? lineAmount : lineAmount + vatAmount;
        var netAmount = grossAmount - vatAmount;

        // No rate is reported when VAT or net is zero or negative, which also avoids dividing by
        // zero. Lines without a rate are left out of the VAT-by-rate breakdown.
        decimal? taxRate = vatAmount > 0 && netAmount > 0
            ? Math.Round(vatAmount / netAmount * 100, 2, MidpointRounding.AwayFromZero)
            : null;

        return (grossAmount, taxRate);
    }

    /// <summary>
    ///     Maps a Dalrofen receipt to a <see cref="GenericErpTransactionDto" />.
    ///     Dalrofen receipts contain Lines (ReceiptLineResponse) with VAT information,
    ///     allowing us to extract itemized line items and detailed tax breakdown.
    /// </summary>
    private GenericErpTransactionDto MapReceiptToGenericTransaction(ReceiptResponse receipt)
    {
        // Extract line items from Dalrofen Receipt.Lines (ReceiptLineResponse - has Income Code (Revenue) and Description)
        var lineItems = receipt.Lines?.Select((line, index) =>
        {
            // ReceiptLineResponse doesn't have Quantity or UnitPrice, only Amount
            var lineAmount = ParseMoney(line.Amount);
            var vatAmount = ParseMoney(line.VatAmount);

            // Whether the line amount already includes VAT depends on the configured VatMode;
            // NormaliseLine returns the VAT-inclusive amount and the VAT rate as a percentage of the net.
            var (normalisedAmount, taxRate) = NormaliseLine(lineAmount, vatAmount, _config.CurrentValue.VatMode);

            return new TransactionLineItem
            {
                ServiceType = line.Description,
                Description = line.Description,
                Amount = normalisedAmount,
                VatAmount = vatAmount,
                TaxRate = taxRate,
                ServiceCode = line.IncomeCode,
                GLAccount = string.IsNullOrWhiteSpace(line.GlAllocation) ? null : line.GlAllocation,
                AllocationTarget = ResolveAllocationTarget(line),
                LineNumber = line.SequenceNumber > 0 ? line.SequenceNumber : index + 1
            };
        }).ToList() ?? new List<TransactionLineItem>();

        // Get account number from first line's auto-allocation account
        var accountNumber = receipt.Lines?.FirstOrDefault()?.AccountNumber ?? string.Empty;

        // Get transaction date from receipt date timestamp
        var transactionDate = ToDateTimeOffset(receipt.ReceiptDate);

        // Generate receipt reference (used for GetFullTransaction lookup)
        var receiptReference = GenerateReceiptReference(
            receipt.MachineNumber, receipt.ReceiptDate, receipt.ReceiptNumber);

        return new GenericErpTransactionDto
        {
            ReceiptInfo = new ReceiptInfo
            {
                TransactionId = receiptReference,
                TotalAmount = ParseMoney(receipt.TotalAmount),
                TotalVatAmount = ParseMoney(receipt.VatAmount),
                Currency = receipt.CurrencyCode,
                TransactionDate = transactionDate,
                PaymentMethod = receipt.PaymentType,
                MachineNumber = receipt.MachineNumber.ToString(),
                OperatorCode = receipt.OperatorCode,
                ReceiptReference = receiptReference,
                ExternalReference = receipt.ExternalReference
            },
            Customer = new CustomerInfo
            {
                AccountNumber = accountNumber,
                Name = string.Empty, // Not available in Receipt message
                Address = new AddressInfo()
            },
            LineItems = lineItems,
            TaxInfo = new TaxInfo
            {
                TotalVatAmount = lineItems.Sum(l => l.VatAmount),
                VatByRates = CalculateVatByRates(lineItems),
                VatByCategories = new List<VatByCategory>()
            },
            AuditInfo = new AuditInfo
            {
                CreatedDate = transactionDate,
                PostedDate = transactionDate,
                Status = receipt.Status == "Posted" ? "Posted" : "Unposted" // Reflect actual posted state
            }
        };
    }

    /// <summary>
    ///     Calculate VAT breakdown by rate from line items using LINQ
    /// </summary>
    private static List<VatByRate> CalculateVatByRates(List<TransactionLineItem> lineItems)
    {
        return lineItems
            .Where(l => l.TaxRate.HasValue)
            .GroupBy(l => l.TaxRate!.Value)
            .Select(g => new VatByRate
            {
                Rate = g.Key,
                BaseAmount = g.Sum(l => l.Amount),
                VatAmount = g.Sum(l => l.VatAmount)
            })
            .Where(v => v.VatAmount > 0) // Only include rates with actual VAT
            .ToList();
    }

    /// <summary>
    ///     Map Dalrofen statement summary to generic DTO
    /// </summary>
    private static ErpStatementSummaryDto MapStatementResponseToDto(
        StatementResponse statement,
        string? statementJsonData = null)
    {
        // Extract dates from Dalrofen Header (StatementDate comes from Structure.Header)
        var statementDate = statement.Header?.StatementDate is { } sd
            ? new DateTime(sd.Year, sd.Month, sd.Day)
            : DateTime.UtcNow;

        // Due date from Dalrofen Header.DueDate
        DateTime? erpDueDate = null;
        var headerDueDate = statement.Header?.DueDate;
        if (headerDueDate is { Year: > 0, Month: > 0, Day: > 0 })
            erpDueDate = new DateTime(headerDueDate.Year, headerDueDate.Month, headerDueDate.Day);

        return new ErpStatementSummaryDto
        {
            AccountNumber = NormalizeAccountNumber(statement.Consumer?.AccountNumber),
            CustomerName = statement.Consumer?.AccountName ?? string.Empty,
            StatementDate = statementDate,
            // Total amount due from Dalrofen Balances.AmountDue (current + overdue)
            TotalAmount = ParseMoney(statement.Balances?.AmountDue),
            // Current balance from AgeAnalysis.CurrentAmount (current, not overdue)
            CurrentBalance = ParseMoney(statement.AgeAnalysis?.CurrentAmount),
            // Arrears balance from Balances.PreviousBalance (brought forward from previous period)
            ArrearsBalance = ParseMoney(statement.Balances?.PreviousBalance),
            TransactionCount = statement.Transactions?.Count ?? 0,
            StatementJsonData = statementJsonData,
            // ERP-specific fields for backward compatibility
            ErpDueDate = erpDueDate,
            CurrencyCode = statement.Header?.CurrencyCode,
            ErpPeriod = statement.Header?.Period
        };
    }

    #endregion

    #region Helper Conversions

    /// <summary>
    /// Falls back to "Payment" when the description is null or whitespace, trims it, and cuts it to
    /// 30 characters; a 45-character description keeps only its first 30.
    /// </summary>
    internal static string ToReceiptLineDescription(string? description)
    {
        var descText = string.IsNullOrWhiteSpace(description) ? "Payment" : description.Trim();
        return descText.Length > DalrofenLineDescriptionLength
            ? descText[..DalrofenLineDescriptionLength]
            : descText;
    }

    /// <summary>
    ///     Normalize account number to 12-digit zero-padded format.
    ///     Dalrofen defines account numbers as 12-character strings; shorter values are padded with leading zeros.
    /// </summary>
    internal static string NormalizeAccountNumber(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? "UNKNOWN" : raw.PadLeft(DalrofenAccountNumberLength, '0');

    /// <summary>
    ///     Whole-book account range, requested when no debtor account range is configured.
    /// </summary>
    public const decimal WholeBookStartAccount = 0m;

    /// <summary>
    /// Upper bound of the whole-book range used when no account range is configured.
    /// </summary>
    public const decimal WholeBookEndAccount = 999999999998m;

    /// <summary>
    ///     Generate receipt reference from transaction details - MUST match Dalrofen.Server format
    ///     RCT + Machine (3 chars) + Date (8 chars) + ReceiptNumber (8 chars)
    /// </summary>
    internal static string GenerateReceiptReference(int machineNumber, Timestamp? receiptDate, int receiptNumber)
    {
        // A missing receipt date falls back to today's UTC date, so the same receipt can yield a
        // different reference on a different day.
        var date = receiptDate == null ? DateTime.UtcNow : new DateTime(receiptDate.Year, receiptDate.Month, receiptDate.Day);

        // Machine is zero-padded to three digits and number to eight, so machine 7 on 2024-03-05
        // with receipt 1234 gives "RCT00720240305" followed by "00001234". A machine number of
        // 1000 or more, or a receipt number over eight digits, widens the string rather than being
        // truncated.
        return $"RCT{machineNumber:D3}{date:yyyyMMdd}{receiptNumber:D8}";
    }



    private static DateTimeOffset ToDateTimeOffset(Timestamp? timestamp)
    {
        // A missing timestamp maps to the current local time.
        if (timestamp == null)
            return DateTimeOffset.Now;

        // Fields are read as UTC (zero offset); a day or month of 0 throws
        // ArgumentOutOfRangeException here.
        return new DateTimeOffset(
            timestamp.Year,
            timestamp.Month,
            timestamp.Day,
            timestamp.Hour,
            timestamp.Minute,
            timestamp.Second,
            TimeSpan.Zero);
    }

    private static Timestamp ToTimestamp(DateTime dateTime)
    {
        return new Timestamp
        {
            Year = dateTime.Year,
            Month = dateTime.Month,
            Day = dateTime.Day,
            Hour = dateTime.Hour,
            Minute = dateTime.Minute,
            Second = dateTime.Second
        };
    }

    private static decimal ParseMoney(Money? money)
    {
        // Null money or an empty amount is treated as zero, so sums over statements and lines
        // never fail on missing balances.
        if (money == null || string.IsNullOrEmpty(money.Amount))
            return 0;

        // Amounts travel as invariant text ("1234.50"), like the exchange rate; unparseable or
        // empty amounts count as zero rather than failing.
        if (!decimal.TryParse(money.Amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var result))
            return 0;

        return result;
    }

    #endregion
}
