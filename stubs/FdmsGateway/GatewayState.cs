// Stand-in for the ZIMRA FDMS fiscal gateway: in-memory devices, fiscal days and receipts, and the gateway's own CA
// that signs device certificates from their CSRs. Every answer is computed from what the device sent.
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace FdmsGateway;

/// <summary>A provisioned fiscal device (from configuration) and its live state at the gateway.</summary>
public sealed class Device
{
    public int DeviceId { get; set; }
    public string SerialNo { get; set; } = "";
    public string ActivationKey { get; set; } = "";
    public string TaxPayerName { get; set; } = "";
    public string TaxPayerTin { get; set; } = "";
    public string? VatNumber { get; set; }
    public string BranchName { get; set; } = "";

    internal X509Certificate2? Certificate;
    internal int LastFiscalDayNo;
    internal string DayStatus = "FiscalDayClosed";
    internal DateTime? DayOpened, DayClosed;
    internal string? ClosingError, PendingVerdict;
    internal int LastCounter, LastGlobalNo;
    internal string? LastHash;
    internal DateTime? LastReceiptDate;
    internal readonly List<(JsonObject Receipt, bool Red)> DayReceipts = [];
    internal readonly Dictionary<int, long> ReceiptIdsByGlobalNo = [];
}

public sealed record Tax(int TaxId, string TaxName, decimal? TaxPercent);

public sealed record FileRecord(string OperationId, int FiscalDayNo, int FileSequenceNo, string Status, string? ErrorCode, DateTime SubmittedAt);

public sealed class GatewayState
{
    public static readonly string[] CounterTypes =
        ["SaleByTax", "SaleTaxByTax", "CreditNoteByTax", "CreditNoteTaxByTax", "DebitNoteByTax", "DebitNoteTaxByTax", "BalanceByMoneyType", "PayoutByTax", "PayoutTaxByTax"];
    public static readonly string[] MoneyTypes = ["Cash", "Card", "MobileWallet", "Coupon", "Credit", "BankTransfer", "Other"];

    public readonly Dictionary<int, Device> Devices = [];
    public readonly List<Tax> Taxes = [new(1, "Exempt", null), new(2, "Zero rated 0%", 0m), new(3, "Standard rated 15%", 15m)];
    public readonly Dictionary<string, FileRecord> Files = [];
    public readonly object Gate = new();
    public string QrUrl { get; set; } = "http://127.0.0.1/receipts";

    /// <summary>When false, every Device/v1 call answers 503 (the gateway is down).</summary>
    public bool Available { get; set; } = true;

    public X509Certificate2 Ca { get; }
    public X509Certificate2 ServerCertificate { get; }
    private long _nextReceiptId = 1000;

    public GatewayState()
    {
        using var caKey = RSA.Create(2048);
        var caReq = new CertificateRequest("CN=FDMS Gateway Stand-in CA, O=CalvoRia Test, C=ZW", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        // The CA is a new self-signed certificate with a new 2048-bit key each time a GatewayState
        // is built, so device certificates issued by an earlier instance do not chain to it,
        // whereas the real gateway's issuing CA stays the same between runs.
        Ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));

        using var serverKey = RSA.Create(2048);
        var serverReq = new CertificateRequest("CN=FDMS Gateway Stand-in Signing, O=CalvoRia Test, C=ZW", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var signed = serverReq.Create(Ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2), NewSerial());
        // Exported and reloaded so the certificate owns its key after serverKey is disposed.
        ServerCertificate = X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(serverKey).Export(X509ContentType.Pkcs12), null);
    }

    public long NextReceiptId() => Interlocked.Increment(ref _nextReceiptId);

    private static byte[] NewSerial() => RandomNumberGenerator.GetBytes(12);

    /// <summary>Signs the device's CSR with the gateway CA after checking its subject names this device.</summary>
    public (X509Certificate2? Certificate, string? Error) IssueCertificate(Device device, string csrPem)
    {
        CertificateRequest csr;
        try
        {
            csr = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException ex)
        {
            return (null, "Certificate request is not a valid PKCS#10 PEM: " + ex.Message);
        }
        var expectedCn = $"ZIMRA-{device.SerialNo}-{device.DeviceId:D10}";
        if (csr.SubjectName.Name.Split(',', StringSplitOptions.TrimEntries).All(p => p != "CN=" + expectedCn))
            return (null, $"Certificate request subject must have CN={expectedCn}, got '{csr.SubjectName.Name}'");
        csr.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        var cert = csr.Create(Ca.SubjectName, X509SignatureGenerator.CreateForRSA(Ca.GetRSAPrivateKey()!, RSASignaturePadding.Pkcs1),
            DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1), NewSerial());
        device.Certificate = cert;
        return (cert, null);
    }

    public byte[] SignAsServer(string text) =>
        ServerCertificate.GetRSAPrivateKey()!.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    public static string Date(DateTime value) => value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    public static long Cents(decimal amount) => (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);

    /// <summary>ZIMRA receipt signature string: deviceID, TYPE, CURRENCY, globalNo, date, total, taxes, previous hash.</summary>
    public static string ReceiptSignatureString(int deviceId, JsonObject r, string? previousHash)
    {
        var sb = new StringBuilder()
            .Append(deviceId).Append(Str(r, "receiptType").ToUpperInvariant()).Append(Str(r, "receiptCurrency").ToUpperInvariant())
            .Append(Int(r, "receiptGlobalNo")).Append(Date(DateOf(r, "receiptDate"))).Append(Cents(Dec(r, "receiptTotal")));
        foreach (var t in Arr(r, "receiptTaxes").OrderBy(t => Int(t, "taxID")).ThenBy(t => OptStr(t, "taxCode"), StringComparer.Ordinal)
                     .ThenBy(t => OptDec(t, "taxPercent")))
        {
            sb.Append((OptStr(t, "taxCode") ?? "").ToUpperInvariant())
                .Append(OptDec(t, "taxPercent")?.ToString("F2", CultureInfo.InvariantCulture) ?? "")
                .Append(Cents(Dec(t, "taxAmount"))).Append(Cents(Dec(t, "salesAmountWithTax")));
        }
        if (Int(r, "receiptCounter") > 1 && !string.IsNullOrEmpty(previousHash)) sb.Append(previousHash);
        return sb.ToString();
    }

    /// <summary>The day's fiscal counters as the gateway computes them from the receipts it accepted.</summary>
    public static List<JsonObject> Counters(Device d)
    {
        var result = new List<JsonObject>();
        foreach (var (r, _) in d.DayReceipts)
        {
            var (sale, tax) = Str(r, "receiptType") switch
            {
                "CreditNote" => ("CreditNoteByTax", "CreditNoteTaxByTax"),
                "DebitNote" => ("DebitNoteByTax", "DebitNoteTaxByTax"),
                _ => ("SaleByTax", "SaleTaxByTax")
            };
            var currency = Str(r, "receiptCurrency");
            foreach (var t in Arr(r, "receiptTaxes"))
            {
                Add(result, sale, currency, Int(t, "taxID"), OptDec(t, "taxPercent"), null, Dec(t, "salesAmountWithTax"));
                Add(result, tax, currency, Int(t, "taxID"), OptDec(t, "taxPercent"), null, Dec(t, "taxAmount"));
            }
            foreach (var p in Arr(r, "receiptPayments"))
                Add(result, "BalanceByMoneyType", currency, null, null, Str(p, "moneyTypeCode"), Dec(p, "paymentAmount"));
        }
        return result.Where(c => Dec(c, "fiscalCounterValue") != 0m).ToList();
    }

    private static void Add(List<JsonObject> list, string type, string currency, int? taxId, decimal? percent, string? money, decimal value)
    {
        var existing = list.FirstOrDefault(c => Str(c, "fiscalCounterType") == type && Str(c, "fiscalCounterCurrency") == currency
            && OptInt(c, "fiscalCounterTaxID") == taxId && OptDec(c, "fiscalCounterTaxPercent") == percent && OptStr(c, "fiscalCounterMoneyType") == money);
        if (existing is not null)
        {
            existing["fiscalCounterValue"] = Dec(existing, "fiscalCounterValue") + value;
            return;
        }
        list.Add(new JsonObject
        {
            ["fiscalCounterType"] = type, ["fiscalCounterCurrency"] = currency, ["fiscalCounterTaxID"] = taxId,
            ["fiscalCounterTaxPercent"] = percent, ["fiscalCounterMoneyType"] = money, ["fiscalCounterValue"] = value
        });
    }

    /// <summary>ZIMRA fiscal-day signature string: deviceID, day number, opening date, then the non-zero counters in order.</summary>
    public static string DaySignatureString(int deviceId, int dayNo, DateTime opened, IEnumerable<JsonObject> counters)
    {
        var sb = new StringBuilder().Append(deviceId).Append(dayNo).Append(opened.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        foreach (var c in counters.Where(c => Dec(c, "fiscalCounterValue") != 0m)
                     .OrderBy(c => Array.IndexOf(CounterTypes, Str(c, "fiscalCounterType")))
                     .ThenBy(c => Str(c, "fiscalCounterCurrency"), StringComparer.OrdinalIgnoreCase)
                     .ThenBy(c => OptInt(c, "fiscalCounterTaxID") ?? 0)
                     .ThenBy(c => Array.IndexOf(MoneyTypes, OptStr(c, "fiscalCounterMoneyType") ?? "Cash")))
        {
            var type = Str(c, "fiscalCounterType");
            sb.Append(type.ToUpperInvariant()).Append(Str(c, "fiscalCounterCurrency").ToUpperInvariant());
            if (type == "BalanceByMoneyType") sb.Append(Str(c, "fiscalCounterMoneyType").ToUpperInvariant());
            else if (OptDec(c, "fiscalCounterTaxPercent") is { } p) sb.Append(p.ToString("F2", CultureInfo.InvariantCulture));
            sb.Append(Cents(Dec(c, "fiscalCounterValue")));
        }
        return sb.ToString();
    }

    public static string CounterKey(JsonObject c) =>
        $"{Str(c, "fiscalCounterType")}|{Str(c, "fiscalCounterCurrency").ToUpperInvariant()}|{OptInt(c, "fiscalCounterTaxID")}|" +
        $"{OptDec(c, "fiscalCounterTaxPercent"):F2}|{OptStr(c, "fiscalCounterMoneyType")}|{Cents(Dec(c, "fiscalCounterValue"))}";

    /// <summary>Checks a signature made by the device's certificate key over the given SHA-256 hash.</summary>
    public static bool VerifyDeviceSignature(Device d, byte[] hash, byte[] signature)
    {
        if (d.Certificate is null) return false;
        if (d.Certificate.GetRSAPublicKey() is { } rsa) return rsa.VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return d.Certificate.GetECDsaPublicKey()?.VerifyHash(hash, signature) == true;
    }

    // Case-insensitive JSON readers: the SDK sends attributed DTOs in camelCase and the others in PascalCase.
    public static JsonNode? Node(JsonNode? o, string name) =>
        o is JsonObject obj ? obj.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value : null;
    public static string Str(JsonNode? o, string name) => OptStr(o, name) ?? "";
    public static string? OptStr(JsonNode? o, string name) => Node(o, name) is JsonValue v ? v.ToString() : null;
    public static int Int(JsonNode? o, string name) => OptInt(o, name) ?? 0;
    public static int? OptInt(JsonNode? o, string name) => (int?)OptDec(o, name);
    public static decimal Dec(JsonNode? o, string name) => OptDec(o, name) ?? 0m;
    public static decimal? OptDec(JsonNode? o, string name) =>
        Node(o, name) is JsonValue v ? decimal.Parse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture) : null;
    public static DateTime DateOf(JsonNode? o, string name) => DateTime.Parse(Str(o, name), CultureInfo.InvariantCulture);
    public static byte[] Bytes(JsonNode? o, string name) => Convert.FromBase64String(OptStr(o, name) ?? "");
    public static IEnumerable<JsonObject> Arr(JsonNode? o, string name) => (Node(o, name) as JsonArray)?.OfType<JsonObject>() ?? [];
}
