// Stand-in for the ZIMRA FDMS fiscal gateway HTTP API (Public/v1 and Device/v1) as the FDMS SDK (Telvonex.FDMS) calls it.
// Devices are provisioned under FdmsGateway:Devices; error codes used here: DEV01 unknown/unregistered device,
// DEV02 wrong activation key or serial, DEV03 bad certificate request, FISC01 day already open, FISC02 no open day,
// FISC03 wrong fiscal day number; receipt validation (200 with validationErrors, Red): RCPT011 counter not
// consecutive, RCPT012 global number not consecutive, RCPT020 hash/signature invalid, RCPT025 tax not configured,
// RCPT030 date before the previous receipt, RCPT039 total differs from payments.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static FdmsGateway.GatewayState;

namespace FdmsGateway;

public static class GatewayApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var state = new GatewayState { QrUrl = builder.Configuration["FdmsGateway:QrUrl"] ?? "http://127.0.0.1/receipts" };
        foreach (var d in builder.Configuration.GetSection("FdmsGateway:Devices").Get<List<Device>>() ?? [])
            state.Devices[d.DeviceId] = d;
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        Map(app, state);
        return app;
    }

    private static IResult Fail(int status, string code, string title) =>
        Results.Json(new { type = "about:blank", title, status, detail = title, errorCode = code }, statusCode: status);

    private static string Op() => Guid.NewGuid().ToString("N");

    private static async Task<JsonObject> Body(HttpRequest request) =>
        (await JsonNode.ParseAsync(request.Body)) as JsonObject ?? [];

    private static void Map(WebApplication app, GatewayState s)
    {
        var pub = app.MapGroup("/Public/v1");

        pub.MapPost("/{deviceId:int}/VerifyTaxpayerInformation", async (int deviceId, HttpRequest req) =>
        {
            var body = await Body(req);
            lock (s.Gate)
            {
                if (!s.Devices.TryGetValue(deviceId, out var d)) return Fail(404, "DEV01", $"Device {deviceId} is not known");
                if (Str(body, "activationKey") != d.ActivationKey || Str(body, "deviceSerialNo") != d.SerialNo)
                    return Fail(400, "DEV02", "Activation key or device serial number is incorrect");
                return Results.Json(Taxpayer(d));
            }
        });

        pub.MapPost("/{deviceId:int}/RegisterDevice", async (int deviceId, HttpRequest req) =>
        {
            var body = await Body(req);
            lock (s.Gate)
            {
                if (!s.Devices.TryGetValue(deviceId, out var d)) return Fail(404, "DEV01", $"Device {deviceId} is not known");
                if (Str(body, "activationKey") != d.ActivationKey) return Fail(400, "DEV02", "Activation key is incorrect");
                var (cert, error) = s.IssueCertificate(d, Str(body, "certificateRequest"));
                return cert is null ? Fail(400, "DEV03", error!) : Results.Json(new { operationID = Op(), certificate = cert.ExportCertificatePem() });
            }
        });

        pub.MapGet("/GetServerCertificate", (string? thumbprint) =>
            !string.IsNullOrEmpty(thumbprint) && !thumbprint.Equals(s.ServerCertificate.Thumbprint, StringComparison.OrdinalIgnoreCase)
                ? Fail(404, "CERT01", $"No server certificate with thumbprint {thumbprint}")
                : Results.Json(new
                {
                    operationID = Op(),
                    certificate = new[] { s.ServerCertificate.ExportCertificatePem(), s.Ca.ExportCertificatePem() },
                    certificateValidTill = Date(s.ServerCertificate.NotAfter)
                }));

        var dev = app.MapGroup("/Device/v1/{deviceId:int}");
        dev.AddEndpointFilter(async (ctx, next) =>
        {
            if (!s.Available) return Fail(503, "SERVICE_UNAVAILABLE", "Fiscal gateway is temporarily unavailable");
            var id = int.Parse((string)ctx.HttpContext.Request.RouteValues["deviceId"]!);
            Device? d;
            lock (s.Gate) d = s.Devices.GetValueOrDefault(id);
            if (d?.Certificate is null) return Fail(401, "DEV01", $"Device {id} is not registered");
            // Over TLS the client certificate must be the one this gateway issued to the device.
            var presented = ctx.HttpContext.Connection.ClientCertificate;
            // A call that presents no client certificate passes this check and is served, whereas
            // the real gateway's Device endpoints authenticate each device by its client
            // certificate over mutual TLS.
            if (presented is not null && presented.Thumbprint != d.Certificate.Thumbprint)
                return Fail(401, "DEV01", "Client certificate does not belong to this device");
            return await next(ctx);
        });

        dev.MapPost("/IssueCertificate", async (int deviceId, HttpRequest req) =>
        {
            var body = await Body(req);
            lock (s.Gate)
            {
                var (cert, error) = s.IssueCertificate(s.Devices[deviceId], Str(body, "certificateRequest"));
                return cert is null ? Fail(400, "DEV03", error!) : Results.Json(new { operationID = Op(), certificate = cert.ExportCertificatePem() });
            }
        });

        dev.MapGet("/GetConfig", (int deviceId) =>
        {
            lock (s.Gate)
            {
                var d = s.Devices[deviceId];
                var info = Taxpayer(d);
                info["deviceSerialNo"] = d.SerialNo;
                info["deviceOperatingMode"] = "Online";
                info["taxPayerDayMaxHrs"] = 24;
                info["taxpayerDayEndNotificationHrs"] = 2;
                info["applicableTaxes"] = new JsonArray(s.Taxes.Select(t => (JsonNode)new JsonObject
                {
                    ["taxID"] = t.TaxId, ["taxName"] = t.TaxName, ["taxPercent"] = t.TaxPercent, ["validFrom"] = "2023-01-01T00:00:00"
                }).ToArray());
                info["certificateValidTill"] = Date(d.Certificate!.NotAfter);
                info["qrUrl"] = s.QrUrl;
                return Results.Json(info);
            }
        });

        dev.MapGet("/GetStatus", (int deviceId) =>
        {
            lock (s.Gate)
            {
                var d = s.Devices[deviceId];
                if (d.DayStatus == "FiscalDayCloseInitiated")
                {
                    // The close is processed by the time the device asks again.
                    d.DayStatus = d.PendingVerdict is null ? "FiscalDayClosed" : "FiscalDayCloseFailed";
                    d.ClosingError = d.PendingVerdict;
                    d.DayClosed = d.PendingVerdict is null ? DateTime.Now : null;
                }
                var counters = Counters(d);
                var closed = d.DayStatus == "FiscalDayClosed" && d.LastFiscalDayNo > 0;
                JsonObject? serverSignature = null;
                if (closed)
                {
                    var hash = SHA256.HashData(Encoding.UTF8.GetBytes(DaySignatureString(deviceId, d.LastFiscalDayNo, d.DayOpened!.Value, counters)));
                    serverSignature = new JsonObject
                    {
                        ["hash"] = Convert.ToBase64String(hash),
                        ["signature"] = Convert.ToBase64String(s.SignAsServer(Convert.ToBase64String(hash))),
                        ["certificateThumbprint"] = s.ServerCertificate.Thumbprint
                    };
                }
                return Results.Json(new JsonObject
                {
                    ["operationID"] = Op(),
                    ["fiscalDayStatus"] = d.DayStatus,
                    ["lastFiscalDayNo"] = d.LastFiscalDayNo == 0 ? null : d.LastFiscalDayNo,
                    ["lastReceiptGlobalNo"] = d.LastGlobalNo == 0 ? null : d.LastGlobalNo,
                    ["fiscalDayReconciliationMode"] = closed ? "Auto" : null,
                    ["fiscalDayServerSignature"] = serverSignature,
                    ["fiscalDayClosed"] = d.DayClosed is { } c ? Date(c) : null,
                    ["fiscalDayClosingErrorCode"] = d.DayStatus == "FiscalDayCloseFailed" ? d.ClosingError : null,
                    ["fiscalDayCounter"] = new JsonArray(counters.Select(c => c.DeepClone()).ToArray()),
                    ["fiscalDayDocumentQuantities"] = new JsonArray(d.DayReceipts
                        .GroupBy(r => (Type: Str(r.Receipt, "receiptType"), Currency: Str(r.Receipt, "receiptCurrency")))
                        .Select(g => (JsonNode)new JsonObject
                        {
                            ["receiptType"] = g.Key.Type, ["receiptCurrency"] = g.Key.Currency, ["receiptQuantity"] = g.Count(),
                            ["receiptTotalAmount"] = g.Sum(r => Dec(r.Receipt, "receiptTotal"))
                        }).ToArray())
                });
            }
        });

        dev.MapPost("/OpenDay", async (int deviceId, HttpRequest req) =>
        {
            var body = await Body(req);
            lock (s.Gate)
            {
                var d = s.Devices[deviceId];
                if (d.DayStatus is "FiscalDayOpened" or "FiscalDayCloseInitiated" or "FiscalDayCloseFailed")
                    return Fail(400, "FISC01", $"Fiscal day {d.LastFiscalDayNo} is not closed");
                var dayNo = OptInt(body, "fiscalDayNo") ?? d.LastFiscalDayNo + 1;
                if (dayNo != d.LastFiscalDayNo + 1) return Fail(400, "FISC03", $"Fiscal day number must be {d.LastFiscalDayNo + 1}");
                d.LastFiscalDayNo = dayNo;
                d.DayStatus = "FiscalDayOpened";
                d.DayOpened = DateOf(body, "fiscalDayOpened");
                d.DayClosed = null;
                d.ClosingError = null;
                d.LastCounter = 0;
                d.LastHash = null;
                d.DayReceipts.Clear();
                return Results.Json(new { operationID = Op(), fiscalDayNo = dayNo });
            }
        });

        dev.MapPost("/CloseDay", async (int deviceId, HttpRequest req) =>
        {
            var body = await Body(req);
            lock (s.Gate)
            {
                var d = s.Devices[deviceId];
                if (d.DayStatus is not ("FiscalDayOpened" or "FiscalDayCloseFailed")) return Fail(400, "FISC02", "No fiscal day is open");
                if (Int(body, "fiscalDayNo") != d.LastFiscalDayNo) return Fail(400, "FISC03", $"Open fiscal day is {d.LastFiscalDayNo}");
                var sent = Arr(body, "fiscalDayCounters").ToList();
                var signature = Node(body, "fiscalDayDeviceSignature");
                var hash = Bytes(signature, "hash");
                var expectedHash = SHA256.HashData(Encoding.UTF8.GetBytes(DaySignatureString(deviceId, d.LastFiscalDayNo, d.DayOpened!.Value, sent)));
                var own = Counters(d).Select(CounterKey).Order().ToList();
                d.PendingVerdict =
                    !hash.SequenceEqual(expectedHash) || !VerifyDeviceSignature(d, hash, Bytes(signature, "signature")) ? "BadCertificateSignature"
                    : Int(body, "receiptCounter") != d.DayReceipts.Count ? "MissingReceipts"
                    : !own.SequenceEqual(sent.Where(c => Dec(c, "fiscalCounterValue") != 0m).Select(CounterKey).Order()) ? "CountersMismatch"
                    : d.DayReceipts.Any(r => r.Red) ? "ReceiptsWithValidationErrors"
                    : null;
                d.DayStatus = "FiscalDayCloseInitiated";
                return Results.Json(new { operationID = Op() });
            }
        });

        dev.MapPost("/SubmitReceipt", async (int deviceId, HttpRequest req) =>
        {
            var body = await Body(req);
            var r = Node(body, "receipt") as JsonObject ?? [];
            lock (s.Gate)
            {
                var d = s.Devices[deviceId];
                if (d.DayStatus != "FiscalDayOpened") return Fail(400, "FISC02", "No fiscal day is open");
                var globalNo = Int(r, "receiptGlobalNo");
                if (d.ReceiptIdsByGlobalNo.ContainsKey(globalNo))
                    return Fail(409, "RCPT027", $"Receipt {globalNo} was already submitted (duplicate)");

                var issues = new List<string>();
                if (Int(r, "receiptCounter") != d.LastCounter + 1) issues.Add("RCPT011");
                if (globalNo != d.LastGlobalNo + 1) issues.Add("RCPT012");
                var signature = Node(r, "receiptDeviceSignature");
                var hash = Bytes(signature, "hash");
                var expected = SHA256.HashData(Encoding.UTF8.GetBytes(ReceiptSignatureString(deviceId, r, d.LastHash)));
                if (!hash.SequenceEqual(expected) || !VerifyDeviceSignature(d, hash, Bytes(signature, "signature"))) issues.Add("RCPT020");
                if (Arr(r, "receiptTaxes").Any(t => !s.Taxes.Any(x => x.TaxId == Int(t, "taxID") && x.TaxPercent == OptDec(t, "taxPercent"))))
                    issues.Add("RCPT025");
                var date = DateOf(r, "receiptDate");
                if (date < d.LastReceiptDate) issues.Add("RCPT030");
                if (Dec(r, "receiptTotal") != Arr(r, "receiptPayments").Sum(p => Dec(p, "paymentAmount"))) issues.Add("RCPT039");

                var receiptId = s.NextReceiptId();
                d.ReceiptIdsByGlobalNo[globalNo] = receiptId;
                d.DayReceipts.Add(((JsonObject)r.DeepClone(), issues.Count > 0));
                d.LastCounter = Int(r, "receiptCounter");
                d.LastGlobalNo = globalNo;
                d.LastHash = Convert.ToBase64String(hash);
                d.LastReceiptDate = date;

                var serverDate = Date(DateTime.Now);
                var toSign = $"{OptStr(signature, "hash")}{OptStr(signature, "signature")}{receiptId}{serverDate}";
                return Results.Json(new JsonObject
                {
                    ["operationID"] = Op(),
                    ["receiptID"] = receiptId,
                    ["serverDate"] = serverDate,
                    ["receiptServerSignature"] = new JsonObject
                    {
                        ["hash"] = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(toSign))),
                        ["signature"] = Convert.ToBase64String(s.SignAsServer(toSign)),
                        ["certificateThumbprint"] = s.ServerCertificate.Thumbprint
                    },
                    ["validationErrors"] = issues.Count == 0 ? null : new JsonArray(issues.Select(code =>
                        (JsonNode)new JsonObject { ["validationErrorCode"] = code, ["validationErrorColor"] = "Red" }).ToArray())
                });
            }
        });

        dev.MapPost("/SubmitFile", async (int deviceId, HttpRequest req) =>
        {
            var text = await new StreamReader(req.Body).ReadToEndAsync();
            JsonNode? file = null;
            try { file = JsonNode.Parse(Convert.FromBase64String(text.Trim())); } catch (Exception) { }
            lock (s.Gate)
            {
                var d = s.Devices[deviceId];
                var dayNo = OptInt(Node(file, "header"), "fiscalDayNo") ?? d.LastFiscalDayNo;
                var error = file is null ? "IncorrectFileFormat"
                    : dayNo < d.LastFiscalDayNo || d.DayStatus == "FiscalDayClosed" ? "FileSentForClosedDay"
                    : null;
                var record = new FileRecord(Op(), dayNo, s.Files.Values.Count(f => f.FiscalDayNo == dayNo) + 1,
                    error is null ? "FileProcessingIsSuccessful" : "FileProcessingWithErrors", error, DateTime.Now);
                s.Files[record.OperationId] = record;
                return Results.Json(new { operationId = record.OperationId, submittedAt = Date(record.SubmittedAt) });
            }
        });

        dev.MapGet("/getFileStatus", (string operationId) =>
        {
            lock (s.Gate)
                return s.Files.TryGetValue(operationId, out var f)
                    ? Results.Json(new
                    {
                        f.OperationId, f.Status, f.FiscalDayNo, f.FileSequenceNo, f.ErrorCode,
                        ErrorMessage = f.ErrorCode, ProcessedAt = Date(f.SubmittedAt)
                    })
                    : Fail(404, "FILE01", $"No file with operation id {operationId}");
        });

        dev.MapPost("/ping", () => Results.Json(new { serverTimestamp = Date(DateTime.Now), isOperational = true }));
    }

    /// <summary>
    /// Every device gets the same fixed branch address and contacts here, whereas the real gateway
    /// returns what is registered for that taxpayer's branch.
    /// </summary>
    private static JsonObject Taxpayer(Device d) => new()
    {
        ["operationID"] = Op(),
        ["taxPayerName"] = d.TaxPayerName,
        ["taxPayerTIN"] = d.TaxPayerTin,
        ["vatNumber"] = d.VatNumber,
        ["deviceBranchName"] = d.BranchName,
        ["deviceBranchAddress"] = new JsonObject { ["province"] = "Harare", ["city"] = "Harare", ["street"] = "Samora Machel Ave", ["houseNo"] = "1" },
        ["deviceBranchContacts"] = new JsonObject { ["phoneNo"] = "+263000000000", ["email"] = "fiscal@example.test" }
    };
}
