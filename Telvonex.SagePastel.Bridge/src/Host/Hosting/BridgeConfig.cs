using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvonex.SagePastel.Bridge.Host.Hosting;

/// <summary>
/// Operator-facing configuration. Soltevik.config uses <c>&lt;Section&gt;&lt;Key&gt;</c> nesting, which the .NET Configuration.Xml
/// provider cannot bind directly — <see cref="SoltevikConfiguration"/> rides the tags into dotted keys before handing over.
/// Secrets live in the ACL'd config file only; never logged, never echoed in /version.
/// </summary>
public sealed class BridgeConfig
{
    public ListenSection Listen { get; set; } = new();
    public PastelSection Pastel { get; set; } = new();
    public LoggingSection Logging { get; set; } = new();
    public IdempotencySection Idempotency { get; set; } = new();
    public FiscalSection Fiscal { get; set; } = new();

    /// <summary>
    /// Names of missing required values. Checked at start so a bad deployment fails loudly rather than mid-receipt.
    /// </summary>
    public IEnumerable<string> Validate()
    {
        // Only these four connection values are required outright. Credentials, licence keys and
        // GL codes are not checked here.
        if (string.IsNullOrWhiteSpace(Listen.Url)) yield return $"{nameof(Listen)}.{nameof(ListenSection.Url)}";
        if (string.IsNullOrWhiteSpace(Listen.SharedSecret)) yield return $"{nameof(Listen)}.{nameof(ListenSection.SharedSecret)}";
        if (string.IsNullOrWhiteSpace(Pastel.SqlServer)) yield return $"{nameof(Pastel)}.{nameof(PastelSection.SqlServer)}";
        if (string.IsNullOrWhiteSpace(Pastel.CompanyDatabase)) yield return $"{nameof(Pastel)}.{nameof(PastelSection.CompanyDatabase)}";

        // The deployment shape is declared, never inferred. Inference from the rest of the config
        // cannot tell “one company database with no reason to name a currency” from “somebody
        // forgot the settings the mode needs”, and that conflation put plain single-currency sites
        // on the receipt route refusals. No declaration is its own error.
        switch (Pastel.CurrencyMode)
        {
            // Both single-database shapes share the same two rules: no per-currency databases, and
            // an explicit home currency.
            case CurrencyMode.SingleCurrency or CurrencyMode.MultiCurrencyModule:
                if (Pastel.Databases.Count > 0)
                {
                    yield return $"{nameof(Pastel)}.{nameof(PastelSection.Databases)} " +
                        $"(must be empty when CurrencyMode is {Pastel.CurrencyMode} — per-currency " +
                        "databases are the DatabasePerCurrency shape)";
                }

                if (string.IsNullOrWhiteSpace(Pastel.HomeCurrencyCode))
                {
                    yield return $"{nameof(Pastel)}.{nameof(PastelSection.HomeCurrencyCode)} " +
                        $"(required when CurrencyMode is {Pastel.CurrencyMode}; Sage stores only a " +
                        "display symbol, so the ISO home currency must come from config)";
                }

                break;

            // HomeCurrencyCode is not checked for this mode; each Databases entry must carry its
            // own, which the loop further down checks.
            case CurrencyMode.DatabasePerCurrency:
                if (Pastel.Databases.Count == 0)
                {
                    yield return $"{nameof(Pastel)}.{nameof(PastelSection.Databases)} " +
                        "(required when CurrencyMode is DatabasePerCurrency — one company database per currency)";
                }

                // Two currencies on one company database is not “databases per currency”, it is the
                // module's F/C sets — handing cross-currency legs to the single-currency GL is the
                // failure this guard exists to refuse at start.
                foreach (var sharing in Pastel.Databases
                    // Entries that are themselves incomplete draw their own error below; a blank
                    // tag is not evidence of sharing (StringComparer maps "" and null together).
                    .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value.CompanyDatabase))
                    .GroupBy(kvp => kvp.Value.CompanyDatabase, StringComparer.OrdinalIgnoreCase)
                    .Where(g => g.Count() > 1))
                {
                    yield return $"{nameof(Pastel)}.{nameof(PastelSection.Databases)} " +
                        $"(company database '{sharing.Key}' is mapped to " +
                        $"{string.Join(" and ", sharing.Select(kvp => "'" + kvp.Key + "'"))} — a database " +
                        "serving several currencies runs the multi-currency module; set " +
                        "CurrencyMode=MultiCurrencyModule instead)";
                }

                break;

            default:
                // The enum's zero value is Unspecified; it and any undefined value land here.
                yield return $"{nameof(Pastel)}.{nameof(PastelSection.CurrencyMode)} " +
                    $"(required: {nameof(CurrencyMode.SingleCurrency)}, " +
                    $"{nameof(CurrencyMode.MultiCurrencyModule)} or {nameof(CurrencyMode.DatabasePerCurrency)} " +
                    "— the deployment shape cannot be inferred from the rest of the config)";

                break;
        }

        // Incomplete entries are reported whatever the mode, so a stray entry under another mode
        // can draw both the mode error and these.
        foreach (var entry in Pastel.Databases)
        {
            if (string.IsNullOrWhiteSpace(entry.Value.CompanyDatabase))
            {
                yield return $"{nameof(Pastel)}.{nameof(PastelSection.Databases)}" +
                    $"[{entry.Key}].{nameof(CurrencyDatabase.CompanyDatabase)}";
            }

            if (string.IsNullOrWhiteSpace(entry.Value.HomeCurrencyCode))
            {
                yield return $"{nameof(Pastel)}.{nameof(PastelSection.Databases)}" +
                    $"[{entry.Key}].{nameof(CurrencyDatabase.HomeCurrencyCode)}";
            }
        }

        foreach (var entry in Pastel.CurrencySymbolMap)
        {
            if (string.IsNullOrWhiteSpace(entry.Value))
                yield return $"{nameof(Pastel)}.{nameof(PastelSection.CurrencySymbolMap)}[{entry.Key}]";
        }

        foreach (var entry in Pastel.ClearingGlAccounts)
        {
            if (string.IsNullOrWhiteSpace(entry.Value))
                yield return $"{nameof(Pastel)}.{nameof(PastelSection.ClearingGlAccounts)}[{entry.Key}]";
        }

        // FundCodeLength is checked only when Funds is non-empty. A ReceiptRoutes row with a fund
        // is simply not width-checked when the length is zero.
        if (Pastel.Funds.Count > 0 && Pastel.FundCodeLength <= 0)
        {
            yield return $"{nameof(Pastel)}.{nameof(PastelSection.FundCodeLength)} " +
                "(must be positive when per-fund routing is configured — the fund is read from the leading " +
                "characters of the customer account code)";
        }

        foreach (var fund in Pastel.Funds)
        {
            var where = $"{nameof(Pastel)}.{nameof(PastelSection.Funds)}[{fund.Key}]";
            if (fund.Value is null)
            {
                yield return where;
                continue;
            }

            // Keys are trimmed before measuring, which matches ExtractFund trimming the account
            // number.
            if (Pastel.FundCodeLength > 0 && fund.Key.Trim().Length != Pastel.FundCodeLength)
            {
                yield return $"{where} (key is {fund.Key.Trim().Length} characters but " +
                    $"{nameof(PastelSection.FundCodeLength)} is {Pastel.FundCodeLength}, so no account " +
                    "code can ever match it)";
            }

            foreach (var entry in fund.Value.ClearingGlAccounts)
            {
                if (string.IsNullOrWhiteSpace(entry.Value))
                    yield return $"{where}.{nameof(FundRouting.ClearingGlAccounts)}[{entry.Key}]";
            }

            foreach (var entry in fund.Value.ReceiptTransactionCodes)
            {
                if (string.IsNullOrWhiteSpace(entry.Value))
                    yield return $"{where}.{nameof(FundRouting.ReceiptTransactionCodes)}[{entry.Key}]";
            }

            // The two are exclusive because ResolveConfiguredRoute reads only the map once it is
            // non-empty.
            if (fund.Value.ReceiptTransactionCodes.Count > 0 &&
                !string.IsNullOrWhiteSpace(fund.Value.ReceiptTransactionCode))
            {
                yield return $"{where} (names both {nameof(FundRouting.ReceiptTransactionCode)} and " +
                    $"{nameof(FundRouting.ReceiptTransactionCodes)}; keep one — the per-currency " +
                    $"map takes precedence, so the single code would never be used)";
            }
        }

        // Route-table problems come last among the routing checks, so the messages read
        // install-wide settings, then funds, then rows.
        foreach (var issue in Pastel.ValidateReceiptRoutes()) yield return issue;

        // IsDefined accepts Unspecified, so an undeclared matching mode passes here and resolves
        // through EffectiveMatchingMode.
        if (!Enum.IsDefined(typeof(MatchingMode), Pastel.MatchingMode))
        {
            yield return $"{nameof(Pastel)}.{nameof(PastelSection.MatchingMode)}";
        }

        // Explicit settings are assertions, not defaults to override. The pair must not silently
        // override: AutoAllocate=false would otherwise deliver a GL-only receipt from an achieved
        // PastPay reconciliation whose configuration said otherwise.
        if (!Pastel.AutoAllocate && (Pastel.MatchingMode is MatchingMode.Suggest or MatchingMode.Auto))
        {
            yield return $"{nameof(Pastel)}.{nameof(PastelSection.MatchingMode)} " +
                $"(is {Pastel.MatchingMode} but {nameof(PastelSection.AutoAllocate)} is false; " +
                $"{nameof(PastelSection.MatchingMode)} replaces {nameof(PastelSection.AutoAllocate)} — " +
                $"remove {nameof(PastelSection.AutoAllocate)} or set the mode to None)";
        }

        if (!Enum.IsDefined(typeof(LedgerMode), Pastel.LedgerMode))
            yield return $"{nameof(Pastel)}.{nameof(PastelSection.LedgerMode)}";

        // The tax-class table is enabled by its classes, the same way the route table is enabled
        // by its rows — an unknown class is the tax analogue of a receipt row whose
        // ServiceTypeMap names a service Sage has never heard of.
        foreach (var service in Pastel.Tax.ServiceTaxClasses)
        {
            // The default value is rejected alongside undefined values, so a class entry must name
            // a real class.
            if (!Enum.IsDefined(typeof(TaxClass), service.Value) || service.Value == default)
            {
                yield return $"{nameof(Pastel)}.{nameof(PastelSection.Tax)}." +
                    $"{nameof(TaxSection.ServiceTaxClasses)}[{service.Key}]";
            }
        }

        // A tolerance of zero is allowed and demands an exact match.
        if (Pastel.Tax.ReconciliationTolerance < 0m)
        {
            yield return $"{nameof(Pastel)}.{nameof(PastelSection.Tax)}." +
                nameof(TaxSection.ReconciliationTolerance);
        }

        foreach (var rate in Pastel.Tax.ServiceRates)
        {
            // Rates are percentages in the range 0 to under 100, so 15 is accepted, 100 is
            // rejected and -1 is rejected.
            if (rate.Value is < 0m or >= 100m)
            {
                yield return $"{nameof(Pastel)}.{nameof(PastelSection.Tax)}." +
                    $"{nameof(TaxSection.ServiceRates)}[{rate.Key}]";
            }
        }
    }

    public sealed class ListenSection
    {
        public string Url { get; set; } = "http://127.0.0.1:5701/";

        /// <summary>Compared against the X-SoltevikServer-Key header in constant time. Generated at install, rotatable.</summary>
        public string SharedSecret { get; set; } = string.Empty;
    }

    public sealed class PastelSection
    {
        /// <summary>
        /// False for a self-contained SQL login, which is how a headless installation reaches Sage 50 2026.
        /// The engine and every data path are identical either way — Sage's own adapter offers this recipe
        /// as a normal setting. Credentials are required whenever this is false.
        /// </summary>
        public bool IntegratedSecurity { get; set; }

        public int DefaultTaxRateId { get; set; }

        public CrossCurrencyTenderPolicy CrossCurrencyTender { get; set; }

        public decimal OnAccountTaxRatePercent { get; set; }

        public string SqlServer { get; set; } = string.Empty;
        public string CommonDatabase { get; set; } = "Common";
        public string CompanyDatabase { get; set; } = string.Empty;

        /// <summary>Self-contained SQL logins only; both blank when IntegratedSecurity is true.</summary>
        public string SqlUser { get; set; } = string.Empty;
        public string SqlPassword { get; set; } = string.Empty;
        public int SqlConnectTimeoutSeconds { get; set; } = 30;
        public int SqlCommandTimeoutSeconds { get; set; } = 60;

        /// <summary>Required for unlicensed SDK reads/writes. Under ACL; never logged.</summary>
        public string SdkLicenceKey1 { get; set; } = string.Empty;

        public string SdkLicenceKey2 { get; set; } = string.Empty;

        /// <summary>Evolution engine login (not SQL login). Required for SDK read/write.</summary>
        public string EvolutionUser { get; set; } = string.Empty;

        public string EvolutionPassword { get; set; } = string.Empty;

        /// <summary>
        /// Where the Sage assemblies load from.
        /// </summary>
        /// <remarks>
        /// <c>Vendored</c> (default) takes them from the install's own directory — copied at build
        /// from <c>References/Pastel/NetCore</c>, so an install carries its own 2025.1-era versions
        /// and can never be mismatched against a newer Sage on the machine. <c>ProgramFiles</c>
        /// restores the pre-change behaviour (Sage's installed copies), which survives an engine
        /// bump after the DLLs have been deployed.
        /// </remarks>
        public string DllSource { get; set; } = "Vendored";

        /// <summary>
        /// Read-only SQL connection string for the production-proven read path. When set, the bridge
        /// reads customer/invoices/OnAccount batch data from here and uses the SDK only for write-back.
        ///
        /// Enables <see cref="ModeFlags.SqlAdoRead"/> AND <see cref="ModeFlags.PartialDocument"/>
        /// (which needs no SDK login). Leave blank to keep the SDK-read + full-coverage behavior.
        /// Credentials live under the ACL'd config file only, never logged.
        /// </summary>
        public string ReadOnlySqlConnectionString { get; set; } = string.Empty;

        /// <summary>
        /// Pastel.Accounting bank GL account code (an ACCOUNT_NUMBER) that holds
        /// collected cash. Cash leg (Dr) on the batch journal. Required for
        /// engine-detected settlement; never guessed.
        /// </summary>
        public string BankGlAccountCode { get; set; } = string.Empty;

        /// <summary>
        /// Pastel.Accounting accounts-receivable control GL account code, the return
        /// credit leg (Cr) and the offset to the header ACCOUNT_LINK debtor-cost.
        /// </summary>
        public string ArGlAccountCode { get; set; } = string.Empty;

        /// <summary>
        /// BatchData.UserBatchCode prefix. An assigned value; the real prefix is configured at
        /// deployment rather than invented. Does not appear anywhere in Evolution's schema — there is
        /// no table column SoltevikUserBatchCode, Batch.Receipts carries nothing of the payment shape,
        /// and BatchData.UserBatchCodeList is a packed "batch,rec1,rec2,…" string with nothing of
        /// Soltevik in it. The earlier claim that the source reads BatchData.UserBatchCode for traceability
        /// is not supported by the observed Evolution schema.
        /// </summary>
        public string BatchCodePrefix { get; set; } = "SOLTEVIK";

        /// <summary>
        /// Pastel <c>BatchData.TransactionCode</c> (a <c>TransactionCode.Code</c>) stamped on the OnAccount batch, which also
        /// seeds each document's default module / posting-account interpretation. A payment is a <strong>money-in</strong> code
        /// (<c>PM</c> "Cash Account", <c>JNL</c> "Journal Transaction" — each a bank credit and a customer-control debit). Never a cost-only
        /// code such as <c>INV</c>/<c>CRD</c>/<c>JPV</c> (no bank leg). When set, the batch code is validated to be money-in and as the
        /// customer-control debit code; blank logs "code not validated".
        /// </summary>
        public string ReceiptTransactionCode { get; set; } = "PM";

        /// <summary>OnAccount posting credits for an allocated settlement (<c>JNL</c> default when blank).</summary>
        public string SettlementTransactionCode { get; set; } = "JNL";

        /// <summary>
        /// Pastel GL account that tendered money is debited to INSTEAD of the transaction code's own contra account.
        /// </summary>
        /// <remarks>
        /// An <c>OnAccount</c> receipt touches the general ledger only through the batch's transaction code, and on
        /// a <c>PM</c>/<c>JNL</c> code the principal is the address. <c>IPostPayment.Header.ModuleLink</c> is typed
        /// on the interface but Evolution never reads it for this engine — the offset is the code's
        /// <c>Sales</c>/<c>JournalDebitAccountNumber</c>, which is the overtendered customer account for both
        /// codes. So without this the receipt debits the customer control twice and banks nothing.
        /// <para>
        /// Blank means configuration is open: the engine picks the code's single credit account, or refuses when
        /// the code has no payment shape at all. The account must be one of that code's own credit accounts —
        /// the real document check rejects any other GL account outright, it does not merely warn.
        /// </para>
        /// </remarks>
        public string ClearingGlAccountCode { get; set; } = string.Empty;

        /// <summary>
        /// The tender clearing account <em>per currency</em>, so a payment in a foreign tender debits foreign
        /// till floats rather than the home-currency one. Keys are ISO currency codes; empty when the
        /// estate runs one till float, which is the common case.
        /// </summary>
        /// <remarks>
        /// Resolution order in the route is: this map, then <see cref="ClearingGlAccountCode"/>, then blank.
        /// </remarks>
        public Dictionary<string, string> ClearingGlAccounts { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Leading characters of a customer account code that name the fund it belongs to.
        /// </summary>
        /// <remarks>
        /// Three in every install the product has ever seen, but nothing in Evolution enforces a width — the
        /// convention is the estate's, not the engine's, so it is configuration rather than policy. Must be positive
        /// whenever <see cref="Funds"/> is non-empty, and every fund key must be exactly this long: one
        /// configured as <c>AB</c> under a width of 3 could never match an account, and a silent route-table
        /// miss is the failure mode this whole design exists to remove.
        /// </remarks>
        public int FundCodeLength { get; set; } = 3;

        /// <summary>
        /// Routing overrides by fund, keyed by the leading account-code characters. Empty — the shipped
        /// default — is one estate book and the install-wide transaction code and clearing account.
        /// </summary>
        public Dictionary<string, FundRouting> Funds { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Whether Pastel should allocate a posted OnAccount receipt against confirmed debtor invoices.
        /// </summary>
        /// <remarks>
        /// <para>
        /// A receipt on a money transaction code otherwise arrives as
        /// <c>Unallocated = Entered</c> with no allocation call, so the business GL is correct while Evolution's
        /// own AR age is not reduced. Enabled posts the batch through the SDK's automatic-allocation options,
        /// which apply the documented star order (due date, then Document Date, then amount) and refuse
        /// government debtors and posted documents.
        /// </para>
        /// <para>
        /// Replaces the old noop <c>IAutoAllocate.LogAutoAllocationRequest</c>. Callers that need only settlement
        /// without automatic allocation set <c>false</c>.
        /// </para>
        /// </remarks>
        public bool AutoAllocate { get; set; } = true;

        /// <summary>
        /// Rows matching <c>(fund, provider, location, currency)</c>, most specific wins.
        /// </summary>
        /// <remarks>
        /// Empty replaces the owner's ~220-row IF ladder with the install-wide settings above — the right
        /// shape for stations whose providers post to one code with no additional information. Non-empty
        /// enables the table, and then a payment matching no row is refused rather than defaulted: a receipt
        /// posted to the wrong code credits the wrong revenue line and nothing downstream can repair it.
        /// </remarks>
        public List<ReceiptRouteRow> ReceiptRoutes { get; set; } = new();

        /// <summary>
        /// The company's own ISO currency code.
        /// </summary>
        /// <remarks>
        /// <strong>Required</strong> for every currency mode, and it cannot be inferred: Sage stores only a
        /// currency <em>symbol</em> — <c>CO3.CURRENCY_SYMBOL</c> (<c>N/A</c>, <c>N$</c>, <c>$</c>, <c>R</c>…
        /// see <c>T01.ClsGlobalVariables.PopulateCompanySettings</c>, which never excavates the matching
        /// <c>CURRENCY_CODE</c>) — so a single-currency sat could not tell a sales-tax site from a Namibian one.
        /// </remarks>
        public string HomeCurrencyCode { get; set; } = string.Empty;

        /// <summary>
        /// <strong>The deployment shape</strong>, declared rather than inferred. There is no default and the
        /// zero value IS Unspecified — inference cost a plain single-currency site a refused receipt, and the
        /// table is supposed to be enabled by its rows, never by a deployment that has none.
        /// </summary>
        /// <remarks>
        /// Selecting <see cref="CurrencyMode.MultiCurrencyModule"/> flips the SDK licence into
        /// <c>LicenceType.MCurrency</c>; installs without one must leave this at
        /// <see cref="CurrencyMode.SingleCurrency"/> or the licence is refused.
        /// </remarks>
        public CurrencyMode CurrencyMode { get; set; }

        /// <summary>
        /// Whether Pastel is told to post only the invoices the bridge names, or also reduce any others an
        /// honoured Case B reconciliation directs it to touch.
        /// </summary>
        /// <remarks>
        /// <para>
        /// PRovenance: 338/338 live <c>BgTransaction</c> rows carry <c>SagePay=N</c>, so neither default
        /// is evidenced against this install. <see cref="MatchingMode.Suggest"/> is nevertheless the recommendation:
        /// an operator sees what would happen before it happens, <c>ReallocateAnyDebit=True</c> leaves
        /// the planner's candidate set unconstrained, and <c>0.01</c> is the SDK's own default.
        /// </para>
        /// <para>
        /// This setting is the same fact <c>T01.SoltevikAllocationOptions.ApplyAutomaticAllocation</c>
        /// stores as a flag, restated as an enum so <see cref="MatchingMode.Auto"/> is reserved — it cannot be
        /// reached by turning a second flag on.
        /// </para>
        /// </remarks>
        public MatchingMode MatchingMode { get; set; }

        /// <summary>
        /// Whether <see cref="MatchingMode"/> left a value requested, or resolved from the legacy
        /// <see cref="AutoAllocate"/> flag.
        /// </summary>
        /// <remarks>
        /// The distinction must reach the response body (not only the file): through a live sat,
        /// proof that a reserved mode ran is indistinguishable from proof that a flag was flipped.
        /// </remarks>
        public MatchingMode EffectiveMatchingMode =>
            MatchingMode is MatchingMode.Unspecified
                ? (AutoAllocate ? MatchingMode.Suggest : MatchingMode.None)
                : MatchingMode;

        /// <summary>
        /// Which ledger legs the owner enabled.
        /// </summary>
        /// <remarks>
        /// PRovenance: 19/19 live <c>BgTransaction</c> rows carry <c>GlOnly=N</c>. As configuration rather
        /// than guessed behaviour, a change here is a declared change; GL-only PastPay writes exactly
        /// <c>GlOnly=Y, SagePay=N</c>.
        /// </remarks>
        public LedgerMode LedgerMode { get; set; }

        /// <summary>
        /// The dataset each non-home currency posts to, keyed by ISO code.
        /// </summary>
        /// <remarks>
        /// Consulted only when <see cref="CurrencyMode"/> is
        /// <see cref="CurrencyMode.DatabasePerCurrency"/>. A code with no entry refuses — paying it into the
        /// home database would be a <em>valid</em> receipt in the wrong currency, exactly as a tender code with
        /// no receipt route is refused rather than defaulted.
        /// </remarks>
        public Dictionary<string, CurrencyDatabase> Databases { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Pastel's tender <c>CURRENCY_SYMBOL</c> → ISO 4217 code.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Evidence: Sage 50 Accounting 2026.1.2 stores the <em>presentation symbol</em> and nothing else
        /// — <c>CO3.CURRENCY_SYMBOL</c> (<c>200</c>), written from <c>ddlCurrencies.Text</c>
        /// (<c>glbAdministrator.vb:3643</c>, guarded solely by it being non-blank) and read back verbatim
        /// from <c>dt.Rows(0).Field(Of String)("CURRENCY_SYMBOL")</c> in <c>PopulateCompanySettings</c>
        /// (<c>T01ClsGlobalVariables.vb:1029</c>). There is no ISO column anywhere — not in <c>CO3</c>
        /// (every column enumerated in <c>CompanyFileSchemas</c>), not in the read-only <c>UNW_*</c> views,
        /// not in the F/C-enabled set. This map is the only source of an ISO code, so the tag Evolution
        /// accepts is receipted data handled here and nowhere else.
        /// </para>
        /// <para>
        /// Keys are the symbol exactly as Pastel stores it. Sage does not trim <c>CO3</c> on write;
        /// <c>PopulateCurrenciesList</c> trims on read but assigns the result to a <em>local</em>, so the
        /// stored value is returned verbatim — the lookup is therefore exact-match, never trimmed.
        /// </para>
        /// </remarks>
        public Dictionary<string, string> CurrencySymbolMap { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Transaction codes Pastel interprets as money-in, where an
        /// <c>PM</c> "Cash Account" and <c>JNL</c> "Journal Transaction" receipt/refund a customer's
        /// account. Only a code on this list may decide a money line (the
        /// <c>TransactionCode.CashPostingAccount</c> alignment).
        /// </summary>
        public List<string> ReceiptClassificationTransactionCodes { get; set; } = new();

        /// <summary>
        /// Service-tax classification for invoice line items.
        /// </summary>
        /// <remarks>
        /// <para>
        /// A single OnAccount receipt may carry SEVERAL bill rows, and only money-in codes are receipts
        /// (<c>PM</c>/<c>JNL</c> — every invoice-family code is cost) — so one receipt
        /// file can hold lines on which the taxpayer collected VAT and lines on which nobody did. Posting those as
        /// one document gives them one transaction code, and therefore one OUTPUT treatment, for the whole lot.
        /// </para>
        /// <para>
        /// A zero-rated or exempt line on a standard-rated code books its tax leg and declares it as tax
        /// collected, which fails the carrier-reconciliation and trial-balance checks.
        /// </para>
        /// </remarks>
        public TaxSection Tax { get; set; } = new();

        /// <summary>
        /// When per-fund routing is configured, whether an account whose fund cannot be determined or has no
        /// entry is posted with the install-wide settings instead of being refused.
        /// </summary>
        public bool AllowUnroutedFunds { get; set; }

        /// <summary>
        /// The fund of a customer account code, or <c>null</c> when routing is per-fund off or the account
        /// is too short to carry one. A null fund is treated the same as any other fund this bridge has no
        /// route for — see <see cref="AllowUnroutedFunds"/>.
        /// </summary>
        public string? ExtractFund(string? accountNumber)
        {
            // A FundCodeLength of zero or less switches fund extraction off entirely, so every
            // account yields null.
            if (FundCodeLength <= 0 || string.IsNullOrWhiteSpace(accountNumber)) return null;

            // `AccountCode.Trim()` is what Evolution trims on ingest (MasterFilePosting.cs), and the stored
            // key is trimmed the same way in Validate(), so a padded account still resolves to its fund.
            var code = accountNumber.Trim();
            // The fund is the leading FundCodeLength characters of the trimmed code. With a length
            // of 3, "  ABC123 " yields "ABC" and "AB" yields null.
            return code.Length >= FundCodeLength ? code[..FundCodeLength] : null;
        }

        /// <summary>
        /// Resolve the receipt route for a tender and the account it was receipted against.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This is a lookup, not a choice, and a refused route is a deliberate outcome rather than a failure:
        /// the owner has chosen — explicitly and twice — that a payment must never be written to an account
        /// that was <em>defaulted</em> when a known account exists. Money is posted through a real Pastel
        /// transaction code or not at all.
        /// </para>
        /// <para>
        /// When no routing table is configured at all the route is the install-wide one, exactly as before.
        /// </para>
        /// </remarks>
        public ReceiptRoute ResolveRoute(string? accountNumber, string? tenderCurrency)
        {
            // Every fund-based route passes through this check, so a configured clearing account
            // becomes a refusal here even when the inner resolution picked it successfully.
            var route = ResolveConfiguredRoute(accountNumber, tenderCurrency);

            // Settlement can refuse an account-receivable control override before any receipt's first side
            // effect. Every provider and location reaches OnAccountSettlement through this shared route.
            return route.IsRefused || string.IsNullOrWhiteSpace(route.ClearingGlAccountCode)
                ? route
                : ReceiptRoute.Refused(
                    route.Fund,
                    $"A clearing GL account ('{route.ClearingGlAccountCode}', {route.Source}) is configured, but " +
                    "Evolution cannot apply one to an accounts-receivable receipt: the override lands on both ledger legs and the " +
                    "debtors control account is never credited. Remove the clearing account and post through a " +
                    $"transaction code whose own debit account is the collection account (currently '{route.TransactionCode}').");
        }


        /// <summary>
        /// Resolve the receipt route for a receipt's tender and the account it was receipted against.
        /// </summary>
        private ReceiptRoute ResolveConfiguredRoute(string? accountNumber, string? tenderCurrency)
        {
            var code = ReceiptTransactionCode;
            var till = ResolveClearingGlAccount(tenderCurrency);
            var anySource = "install-wide settings (no per-fund routing configured)";

            // With no funds configured, the account number is never read, and the route is always
            // the install-wide code with the per-currency or flat till.
            if (Funds.Count == 0) return ReceiptRoute.Routed(string.Empty, code, till, anySource);

            // From here on per-fund routing is on. A null fund means the account is blank or
            // shorter than FundCodeLength, for example "AB" when the length is 3.
            var fund = ExtractFund(accountNumber);
            if (fund is null)
            {
                if (!AllowUnroutedFunds)
                {
                    return ReceiptRoute.Refused(string.Empty,
                        $"Account '{accountNumber}' is shorter than the {FundCodeLength}-character fund code, " +
                        "so the fund cannot be determined. Per-fund routing is configured, so the receipt is " +
                        "refused rather than posted to another fund's clearing account.");
                }

                return ReceiptRoute.Routed(string.Empty, code, till, "install-wide settings (account carries no fund code)");
            }

            // A fund key bound to a null value is treated as a missing entry, matching Validate,
            // which reports such keys on their own.
            if (!Funds.TryGetValue(fund, out var fundRouting) || fundRouting is null)
            {
                if (!AllowUnroutedFunds)
                {
                    return ReceiptRoute.Refused(fund,
                        $"Fund '{fund}' has no entry under Pastel.{nameof(Funds)}, so there is " +
                        "no transaction code or clearing account for it. Add the fund (or set " +
                        $"Pastel.{nameof(AllowUnroutedFunds)} if the install-wide settings are correct for it).");
                }

                return ReceiptRoute.Routed(fund, code, till, $"install-wide settings (fund '{fund}' has no entry; {nameof(AllowUnroutedFunds)} is on)");
            }

            string fundCode;
            // A non-empty per-currency code map takes over completely. A currency missing from it
            // is refused rather than falling back to the flat code, which Validate already forbids
            // pairing with the map.
            if (fundRouting.ReceiptTransactionCodes.Count > 0)
            {
                // Tender currency is trimmed before lookup, and the map compares ignoring case, so
                // " usd" finds a "USD" key.
                if (string.IsNullOrWhiteSpace(tenderCurrency) ||
                    !fundRouting.ReceiptTransactionCodes.TryGetValue(tenderCurrency.Trim(), out var currencyCode) ||
                    string.IsNullOrWhiteSpace(currencyCode))
                {
                    return ReceiptRoute.Refused(fund,
                        $"Fund '{fund}' names a receipt transaction code per currency " +
                        $"({string.Join(", ", fundRouting.ReceiptTransactionCodes.Keys)}) but not for tender " +
                        $"currency '{tenderCurrency}'. Add it under " +
                        $"Pastel.{nameof(Funds)}.{fund}.{nameof(FundRouting.ReceiptTransactionCodes)}, " +
                        $"or use {nameof(ReceiptTransactionCode)} if one code serves every currency.");
                }

                fundCode = currencyCode.Trim();
            }
            else
            {
                // A blank fund-level code inherits the install-wide ReceiptTransactionCode. That
                // value is used untrimmed here, unlike the fund's own code.
                fundCode = string.IsNullOrWhiteSpace(fundRouting.ReceiptTransactionCode)
                    ? code
                    : fundRouting.ReceiptTransactionCode.Trim();
            }

            // This is reached only when both the fund code and the install-wide code are blank,
            // because the per-currency branch has already refused blanks.
            if (string.IsNullOrWhiteSpace(fundCode))
            {
                return ReceiptRoute.Refused(fund,
                    $"Fund '{fund}' has no receipt transaction code, and none is configured install-wide.");
            }

            // A fund declaring no till at all routes with an empty clearing account. It does not
            // inherit the install-wide till, unlike the transaction code.
            if (fundRouting.ClearingGlAccounts.Count == 0 && string.IsNullOrWhiteSpace(fundRouting.ClearingGlAccountCode))
            {
                return ReceiptRoute.Routed(fund, fundCode, string.Empty, $"fund '{fund}' transaction code '{fundCode}'; debit from the code's own contra (the fund declares no clearing account)");
            }

            // Resolution order within a fund is the per-currency till, then the fund's flat till,
            // then refusal.
            if (!string.IsNullOrWhiteSpace(tenderCurrency) &&
                fundRouting.ClearingGlAccounts.TryGetValue(tenderCurrency.Trim(), out var fundTill) &&
                !string.IsNullOrWhiteSpace(fundTill))
            {
                return ReceiptRoute.Routed(fund, fundCode, fundTill.Trim(), $"fund '{fund}', tender {tenderCurrency.Trim()}");
            }

            if (!string.IsNullOrWhiteSpace(fundRouting.ClearingGlAccountCode))
            {
                return ReceiptRoute.Routed(fund, fundCode, fundRouting.ClearingGlAccountCode.Trim(), $"fund '{fund}', all currencies");
            }

            // This is reached only when the fund has a per-currency map that lacks this currency
            // and has no flat till, so the refusal lists the currencies it does name.
            return ReceiptRoute.Refused(fund,
                $"Fund '{fund}' has no clearing account for tender currency '{tenderCurrency}'. It names " +
                $"{string.Join(", ", fundRouting.ClearingGlAccounts.Keys)}, so the currency is missing rather " +
                $"than unused — add it under Pastel.{nameof(Funds)}.{fund}.{nameof(FundRouting.ClearingGlAccounts)}.");
        }

        /// <summary>
        /// Resolve the install-wide till for a tender currency. A per-currency row beats a flat one in every
        /// case, and the graceful ordering is what makes adding a foreign tender safe: with only
        /// <see cref="ClearingGlAccountCode"/> configured this returns it unchanged, so an estate that has never
        /// heard of currency still decides exactly as before.
        /// </summary>
        public string ResolveClearingGlAccount(string? tenderCurrency)
        {
            // A blank map value is skipped here, so a blank entry falls through to the flat
            // ClearingGlAccountCode. Validate still reports it.
            if (!string.IsNullOrWhiteSpace(tenderCurrency) &&
                ClearingGlAccounts.TryGetValue(tenderCurrency.Trim(), out var currencyTill) &&
                !string.IsNullOrWhiteSpace(currencyTill))
            {
                // The map value is returned untrimmed, unlike the fund-level tills, which are
                // trimmed.
                return currencyTill;
            }

            return ClearingGlAccountCode;
        }

        /// <summary>
        /// Resolve the route honouring provider, location and currency.
        /// </summary>
        /// <remarks>
        /// With table routing the legacy clearing account is never used: it could only post a SECOND debit to the
        /// receipt's control account, emptying it and debiting till again. Settlement refuses it as unusable, and
        /// the remaining per-currency tills represent a different dataset rather than another deposit. Legacy and
        /// all-currencies resolution remain only for installs with no table.
        /// </remarks>
        public ReceiptRoute ResolveRoute(string? accountNumber, string? tenderCurrency, string? provider, string? location)
        {
            // With no provider the four-argument overload falls back to the fund-based resolution,
            // so callers that never name a provider keep the install-wide or per-fund behaviour.
            if (string.IsNullOrWhiteSpace(provider)) return ResolveRoute(accountNumber, tenderCurrency);

            var fund = ExtractFund(accountNumber) ?? string.Empty;
            var what = $"fund '{(fund.Length == 0 ? "(none)" : fund)}', provider '{provider.Trim()}', " +
                       $"currency '{tenderCurrency?.Trim()}'" +
                       (string.IsNullOrWhiteSpace(location) ? string.Empty : ", location '" + location.Trim() + "'");

            // Once a provider is named, an empty route table refuses rather than falling back: the
            // provider path only ever posts through a configured row.
            if (ReceiptRoutes.Count == 0)
            {
                return ReceiptRoute.Refused(fund,
                    $"No receipt routes are configured, so a payment by provider '{provider.Trim()}' has no " +
                    $"transaction code ({what}). Add rows under Pastel.{nameof(ReceiptRoutes)}.");
            }

            var matches = MatchingRoutes(fund, provider, tenderCurrency, location);

            if (matches.Count == 0)
            {
                return ReceiptRoute.Refused(fund,
                    $"No receipt route matches {what}. Add a row under Pastel." +
                    $"{nameof(ReceiptRoutes)}, or stop offering this provider at the counter.");
            }

            // Only the rows sharing the highest specificity compete. A fund-and-provider row (2)
            // beats a provider-only row (1), while two rows that both score 3 are compared by
            // code.
            var winners = WinningRoutes(matches);
            // Ties are refused only when the winning rows disagree on the code. Equally specific
            // rows naming the same code, compared trimmed and ignoring case, still route.
            var codes = winners.Select(w => w.TransactionCode.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (codes.Count > 1)
            {
                return ReceiptRoute.Refused(fund,
                    $"Receipt routes are ambiguous for {what}: equally specific rows name " +
                    $"{string.Join(", ", codes.Select(c => "'" + c + "'"))}. Make one row more specific or remove one.");
            }

            // A table route never carries a clearing account, so the shared clearing-account
            // refusal in the two-argument overload cannot apply to it.
            return ReceiptRoute.Routed(
                fund, codes[0], clearingGlAccountCode: string.Empty,
                $"route {winners[0].Describe()} for {what}");
        }

        /// <summary>
        /// The rows a refund reverses: by provider and the receipt's fund, as posted when the till is
        /// unknown and could legitimately differ. Public for the refund path; the routing itself is private.
        /// </summary>
        public List<ReceiptRouteRow> WinningRoutes(string? accountNumber, string? tenderCurrency, string? provider, string? location)
        {
            // A refund uses the same matching and specificity as the receipt, but it returns every
            // tied row instead of refusing, so the caller decides among them.
            return WinningRoutes(MatchingRoutes(ExtractFund(accountNumber) ?? string.Empty, provider, tenderCurrency, location));
        }

        private List<ReceiptRouteRow> MatchingRoutes(string fund, string? provider, string? tenderCurrency, string? location)
        {
            // Null rows are skipped, matching ValidateReceiptRoutes, which reports them by index.
            return ReceiptRoutes.Where(r => r is not null && r.Matches(fund, provider, tenderCurrency, location)).ToList();
        }

        private static List<ReceiptRouteRow> WinningRoutes(List<ReceiptRouteRow> matches)
        {
            // An empty input is returned as is, because Max would throw on an empty sequence.
            if (matches.Count == 0) return matches;

            var best = matches.Max(r => r.Specificity);
            return matches.Where(r => r.Specificity == best).ToList();
        }

        /// <summary>
        /// Problems in the route table, named by row. Kept beside <see cref="ReceiptRoute"/> because a
        /// mistyped fund length and a row that names no provider are caught here at start — otherwise they
        /// surface later as a refusal on every receipt, which is the condition people will report rather
        /// than the cause.
        /// </summary>
        public IEnumerable<string> ValidateReceiptRoutes()
        {
            // This maps each normalized row key to the first index that used it, so every later
            // repeat is reported against that first row.
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < ReceiptRoutes.Count; i++)
            {
                var row = ReceiptRoutes[i];
                var where = $"Pastel.{nameof(ReceiptRoutes)}[{i}]";
                if (row is null) { yield return where; continue; }

                if (string.IsNullOrWhiteSpace(row.TransactionCode))
                    yield return where + ".TransactionCode";

                if (string.IsNullOrWhiteSpace(row.Provider))
                    yield return where + ".Provider (required — the table routes by provider)";

                // A blank Fund means any fund, so only a non-blank fund is checked against the
                // width.
                if (!string.IsNullOrWhiteSpace(row.Fund) && FundCodeLength > 0 && row.Fund.Trim().Length != FundCodeLength)
                {
                    yield return $"{where}.{nameof(ReceiptRouteRow.Fund)} (is {row.Fund.Trim().Length} characters " +
                        $"but {nameof(FundCodeLength)} is {FundCodeLength}, so no account can ever match it)";
                }

                // The key is trimmed and upper-cased on all four dimensions. Rows that differ only
                // in case or padding therefore count as duplicates and would tie at equal
                // specificity.
                var key = row.Key;
                if (seen.TryGetValue(key, out var duplicate))
                {
                    yield return where + " (repeats " + $"Pastel.{nameof(ReceiptRoutes)}[{duplicate}]" +
                        " — same fund, provider, location and currency; keep one)";
                    // A duplicate row is reported once and never replaces the first entry in seen.
                    continue;
                }

                seen[key] = i;
            }
        }
    }

    public sealed class ReceiptRouteRow
    {
        /// <summary>
        /// How many of the four dimensions this row fixes. Most-specific wins — without this an amount
        /// tier could never be added beneath a fund-wide cash route without re-stating every tender.
        /// </summary>
        public int Specificity =>
            (IsBlank(Fund) ? 0 : 1) + (IsBlank(Provider) ? 0 : 1) +
            (IsBlank(Location) ? 0 : 1) + (IsBlank(Currency) ? 0 : 1);

        /// <summary>
        /// The key uses the order fund, provider, location, currency, with blanks kept as empty
        /// segments, so "any location" and a named location give different keys.
        /// </summary>
        internal string Key => $"{Norm(Fund)}|{Norm(Provider)}|{Norm(Location)}|{Norm(Currency)}";

        /// <summary>Whether this row applies. Currency and location never match case — Sage stores
        /// neither cleanly, and a route that missed on a lower-case "zwl" would be confusing.</summary>
        public bool Matches(string fund, string? provider, string? currency, string? location)
        {
            return Dimension(Fund, fund) && Dimension(Provider, provider)
                && Dimension(Currency, currency) && Dimension(Location, location);
        }

        public string Describe()
        {
            return $"{Show(Fund)}|{Show(Provider)}|{Show(Currency)}" +
                (IsBlank(Location) ? string.Empty : "@" + Location.Trim()) + $" → '{TransactionCode.Trim()}'";
        }

        private static bool Dimension(string? configured, string? requested)
        {
            // A blank configured value matches anything, including a null request. A non-blank one
            // never matches a null or blank request.
            return IsBlank(configured) || string.Equals(configured!.Trim(), requested?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsBlank(string? value) => string.IsNullOrWhiteSpace(value);
        private static string Norm(string? value) => (value ?? string.Empty).Trim().ToUpperInvariant();
        private static string Show(string? value) => IsBlank(value) ? "*" : value!.Trim();

        /// <summary>Blank = any fund. Compared after trimming, mirroring <see cref="PastelSection.Funds"/>' keys.</summary>
        public string Fund { get; set; } = string.Empty;

        /// <summary>Blank = any provider. Matched case-insensitively: callers vary in case.</summary>
        public string Provider { get; set; } = string.Empty;

        /// <summary>Blank = any location. Used where two stations share a provider but differ in their
        /// accounting, as PastPay and Cash are.</summary>
        public string Location { get; set; } = string.Empty;

        /// <summary>Blank = any currency.</summary>
        public string Currency { get; set; } = string.Empty;

        /// <summary>The Pastel <c>TransactionCode.Code</c> to post through. Required.</summary>
        public string TransactionCode { get; set; } = string.Empty;

        /// <summary>Reverse through this when the refund names no provider — its own code rather than the
        /// receipt's, since the two offsets move in opposite directions. Blank = use <see cref="TransactionCode"/>.</summary>
        public string RefundTransactionCode { get; set; } = string.Empty;

        /// <summary>For operator messages only; matching uses the four dimensions above.</summary>
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>Result of resolving a receipt route — either concrete posting values or the refusal to give them.</summary>
    public sealed class ReceiptRoute
    {
        private ReceiptRoute(string fund, string transactionCode, string clearingGlAccountCode, string source, string? refusal)
        {
            Fund = fund;
            TransactionCode = transactionCode;
            ClearingGlAccountCode = clearingGlAccountCode;
            Source = source;
            Refusal = refusal;
        }

        /// <summary>The leading account characters the route was resolved against.</summary>
        public string Fund { get; }

        /// <summary>The transaction code to post through. Empty exactly when <see cref="IsRefused"/>.</summary>
        public string TransactionCode { get; }

        /// <summary>The tender clearing account, or empty. Empty whenever <see cref="IsRefused"/>.</summary>
        public string ClearingGlAccountCode { get; }

        /// <summary>Where the route came from, in operator language, for the receipt ledger and the log.</summary>
        public string Source { get; }

        /// <summary>
        /// Why no route exists, or <c>null</c> when there is one. Populated instead of routing rather than
        /// raised: refusing one receipt must not throw somewhere that takes the open batch down with it.
        /// </summary>
        public string? Refusal { get; }

        /// <summary>
        /// A refusal is marked only by Refusal being non-null. The factory always passes a message,
        /// but a null message would read as routed.
        /// </summary>
        public bool IsRefused => Refusal is not null;

        public static ReceiptRoute Routed(string fund, string transactionCode, string clearingGlAccountCode, string source)
            => new(fund, transactionCode, clearingGlAccountCode, source, null);

        /// <summary>
        /// A refusal always blanks the code, till and source, so callers must read Refusal rather
        /// than Source.
        /// </summary>
        public static ReceiptRoute Refused(string fund, string refusal)
            => new(fund, string.Empty, string.Empty, string.Empty, refusal);
    }

    /// <summary>One currency's estate book.</summary>
    public sealed class CurrencyDatabase
    {
        public string CompanyDatabase { get; set; } = string.Empty;

        public string HomeCurrencyCode { get; set; } = string.Empty;

        /// <summary>Read path for this database; falls back to the default Pastel settings when blank.</summary>
        public string ReadOnlySqlConnectionString { get; set; } = string.Empty;
    }

    /// <summary>
    /// Per-fund routing overrides, applied on top of the install-wide settings.
    /// </summary>
    /// <remarks>
    /// Only what is best expressed as <em>transaction code + clearing account</em>: the code and the till
    /// say the same thing a hand-built school-fees receipt says (<c>UNB PM</c> dated 30 Nov 2024), and
    /// nothing else on this bridge differs between funds — every fund shares one bank account and one AR
    /// control, and varying those would create one debtor master per fund for every debtor that pays
    /// more than one of them.
    /// </remarks>
    public sealed class FundRouting
    {
        /// <summary>Operator-facing label only; never matched against or posted to anything.</summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>Overrides <see cref="PastelSection.ReceiptTransactionCode"/>. Blank = inherit it.</summary>
        public string ReceiptTransactionCode { get; set; } = string.Empty;

        /// <summary>Same code name, per currency. The 2026.1.2 currency keyword is ASCII-only, so one
        /// code cannot cover a ZiG fund's RTGS tender. Takes precedence over the flat code.</summary>
        public Dictionary<string, string> ReceiptTransactionCodes { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Overrides <see cref="PastelSection.ClearingGlAccountCode"/>. Not per-currency — this
        /// fund had one till. Blank = inherit it.</summary>
        public string ClearingGlAccountCode { get; set; } = string.Empty;

        /// <summary>Per-currency tills for this fund. Two funds cannot carry the same figures — the
        /// software refuses that as adding no information — so a USD-tendering fund names its own.</summary>
        public Dictionary<string, string> ClearingGlAccounts { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class LoggingSection
    {
        public string Sink { get; set; } = "File"; // File | EventLog
        public string Path { get; set; } = "logs/bridge-.log";
        public int RetainDays { get; set; } = 14;
    }

    public sealed class IdempotencySection
    {
        public string SqliteFile { get; set; } = "data/idempotency.sqlite";
        public int RetentionDays { get; set; } = 7;
    }

    public sealed class FiscalSection
    {
        public string SqliteFile { get; set; } = "data/fiscal-snapshots.sqlite";
    }

    /// <summary>How service-tax lines classify, and where the supplies-side collected tax is booked.</summary>
    /// <remarks>
    /// VAT-registered entities populate <see cref="ServiceTaxClasses"/> and <see cref="VatCarrierCodes"/>;
    /// a non-operating entity leaves every supplies-side key empty (deliberately unclassified — no OUTPUT
    /// treatment invented).
    /// </remarks>
    public sealed class TaxSection
    {
        /// <summary>True exactly when any carrier code or carrier account is configured — the
        /// "a VAT-registered entity enables the table" rule of the receipt-routes design.</summary>
        public bool IsEnabled => VatCarrierCodes.Count > 0 || VatCarrierAccounts.Count > 0;

        /// <summary>Tax class and (when Standard) the rate for one service code, exact then
        /// wildcard then Unclassified/0 — unconfigured services are never invented onto a tax leg.</summary>
        public (TaxClass TaxClass, decimal RatePercent) ClassifyService(string? code)
        {
            // Lookup is whole-key after trimming. An exact entry beats "*", and a missing class
            // becomes Unclassified.
            var key = (code ?? string.Empty).Trim();
            var taxClass = ServiceTaxClasses.TryGetValue(key, out var found)
                ? found
                : ServiceTaxClasses.TryGetValue("*", out var wild) ? wild : TaxClass.Unclassified;
            // The rate is looked up independently of the class, so an exact class can pair with a
            // wildcard rate.
            var rate = ServiceRates.TryGetValue(key, out var rateFound)
                ? rateFound
                : ServiceRates.TryGetValue("*", out var rateWild) ? rateWild : 0m;
            // The rate is returned only for Standard. Any other class reports 0 even if a rate is
            // configured for the code.
            return (taxClass, taxClass == TaxClass.Standard ? rate : 0m);
        }

        /// <summary>
        /// Transaction codes that print Sage's service-tax section on their Journal Batch. BOTH
        /// create paths write <c>BH3.PRINT_SERVICES_TAX_SECTION</c> from <c>TC1.SERVICES_TAX</c> —
        /// <c>glbAdministrator.vb:9345</c> from Evolution's TAX_CODE_2_NEW (PastPay's path, whose
        /// <c>TAX_PERCENTAGE_2*</c> GenericTag fields Sage never copies to BH3) and Sage's own at
        /// <c>:9383</c> from the UI Service Tax flag. Provenance: PastPay batch 124828 —
        /// financial 20260916TCS000010000037, code JNL (SERVICES_TAX=Y) — built service tax,
        /// TAXABLE_AMOUNT=250.000000 TAX_AMOUNT=32.500000, and Sage re-wrote
        /// PRINT_SERVICES_TAX_SECTION from Y to N at ViewBatch time. Sage's own GL lands in the
        /// SAME batch (SERVICE_TAX_POSTING_ACCOUNT 2011 over a schedule reversal) — a second,
        /// independent commitment of the same tax that the carrier-reconciliation gate measured
        /// (expected against 2020 and jRepService, 262.50 vs. 525.74 observed).
        /// </summary>
        public List<string> VatCarrierCodes { get; set; } = new();

        /// <summary>
        /// Account names Sage accepts as the code's carrier — the service-tax lines SELECTED on the
        /// code's Service Taxes options page (they are senderless children of this same list,
        /// glbAdministrator.vb:23/16277), i.e. the entity's OUTPUT tax-code service lines on
        /// accounts that are not explicitly tax control accounts. A matching transaction whose
        /// carrier no tax-code account service line names is reclassified print=N and its own tax
        /// legs stripped.
        /// </summary>
        public List<string> VatCarrierAccounts { get; set; } = new();

        /// <summary>Configured rate keys (service code or "*"); a rate applies only to a Standard class.</summary>
        public Dictionary<string, decimal> ServiceRates { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>How far the carried tax and the services-tax leg may differ before the split is
        /// refused; rounding produces a few cents, an error produces whole tax legs.</summary>
        public decimal ReconciliationTolerance { get; set; } = 0.01m;

        /// <summary>Service-code tax classes, whole-match on the code so <c>INV1</c> never claims
        /// classes configured for <c>INV11</c>.</summary>
        public Dictionary<string, TaxClass> ServiceTaxClasses { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
