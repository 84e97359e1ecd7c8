/*
 * Produces device signatures for receipts and fiscal-day closures, and verifies the signatures the
 * server returns. Both signing paths build a string with the injected string builder, encode it as
 * UTF-8, hash it with SHA-256 and sign it through SignData with an RSA or ECDsa key. Receipt
 * signing also chains receipts per device: it reads the hash stored for the previous receipt,
 * builds it into the new string, then stores the new hash, global number and counter. Receipts for
 * one device therefore have to be signed in counter order.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Telvonex.FDMS.Services
{
    internal class SignatureService : ISignatureService
    {
        private IFdmsStateStore _stateStore;
        private ISignatureStringBuilder _stringBuilder;
        private ILogger<SignatureService> _logger;

        public SignatureService(IFdmsStateStore stateStore, ISignatureStringBuilder stringBuilder, ILogger<SignatureService> logger)
        {
            _stateStore = stateStore;
            _stringBuilder = stringBuilder;
            _logger = logger;
        }

        public async Task<SignatureData> GenerateReceiptSignatureAsync(Receipt receipt, int deviceId, AsymmetricAlgorithm privateKey, CancellationToken cancellationToken = default)
        {
            var sw = Stopwatch.StartNew();
            _logger.LogDebug("Generating receipt signature for DeviceId {DeviceId}, GlobalNo {GlobalNo}.", deviceId, receipt.ReceiptGlobalNo);

            var deviceState = await _stateStore.GetDeviceStateAsync(deviceId, cancellationToken).ConfigureAwait(false);
            // A device with no stored state gets a new record added before signing. The save below
            // then writes the new chain values to it.
            if (deviceState == null)
            {
                deviceState = new DeviceState { DeviceId = deviceId };
                await _stateStore.AddDeviceStateAsync(deviceState, cancellationToken).ConfigureAwait(false);
            }

            // Counter 1 starts a new chain with an empty previous hash. Any later counter uses the
            // Base64 hash saved from the last receipt signed for this device.
            var previousHash = receipt.ReceiptCounter == 1 
                ? string.Empty 
                : deviceState.LastReceiptHash;

            var stringToSign = _stringBuilder.BuildReceiptSignatureString(receipt, deviceId, previousHash);
            _logger.LogTrace("Generated string-to-sign for receipt: {StringToSign}", stringToSign);

            var stringToSignBytes = Encoding.UTF8.GetBytes(stringToSign);
            // The hash is computed once and used three times: for ECDsa signing, in the returned
            // result, and as the stored chain value.
            var hash = SHA256.HashData(stringToSignBytes);
            var signature = SignData(stringToSignBytes, hash, privateKey);

            var result = new SignatureData { Hash = hash, Signature = signature };

            // These fields change only after SignData returns, so an unsupported key throws before
            // the chain values are updated.
            deviceState.LastReceiptHash = Convert.ToBase64String(hash);
            deviceState.LastReceiptGlobalNo = receipt.ReceiptGlobalNo;
            deviceState.LastReceiptCounter = receipt.ReceiptCounter;
            await _stateStore.SaveDeviceStateAsync(deviceState, cancellationToken).ConfigureAwait(false);

            sw.Stop();
            // Duration and the log entry are recorded only when signing and saving complete.
            FdmsMetrics.SignatureDuration.Record(sw.Elapsed.TotalMilliseconds);
            Log.SignatureGenerated(_logger, deviceId);

            return result;
        }

        public SignatureData GenerateFiscalDaySignature(FiscalDayClosureData data, AsymmetricAlgorithm privateKey)
        {
            _logger.LogDebug("Generating fiscal day signature for DeviceId {DeviceId}, DayNo {DayNo}.", data.DeviceId, data.FiscalDayNo);
            var stringToSign = _stringBuilder.BuildFiscalDaySignatureString(data);
            _logger.LogTrace("Generated string-to-sign for fiscal day: {StringToSign}", stringToSign);

            var stringToSignBytes = Encoding.UTF8.GetBytes(stringToSign);
            var hash = SHA256.HashData(stringToSignBytes);
            var signature = SignData(stringToSignBytes, hash, privateKey);

            // Unlike receipt signing, this path reads and writes no stored state.
            return new SignatureData { Hash = hash, Signature = signature };
        }

        public bool VerifyServerSignature(string deviceSignatureHash, string deviceSignature, long receiptId, string serverDate, byte[] serverSignature, string serverCertificatePem)
        {
            try
            {
                // The checked data is device hash, device signature, receipt id and server date
                // joined with no separators.
                var stringToVerify = $"{deviceSignatureHash}{deviceSignature}{receiptId}{serverDate}";
                var dataBytes = Encoding.UTF8.GetBytes(stringToVerify);

                using var cert = X509Certificate2.CreateFromPem(serverCertificatePem.AsSpan());
                
                using var rsa = cert.GetRSAPublicKey();
                if (rsa != null)
                {
                    // RSA verifies over the raw bytes using SHA-256 with PKCS#1 v1.5 padding.
                    return rsa.VerifyData(dataBytes, serverSignature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }

                using var ecdsaPublicKey = cert.GetECDsaPublicKey();
                if (ecdsaPublicKey != null)
                {
                    var hash = SHA256.HashData(dataBytes);
                    // For ECDsa the SHA-256 hash is computed here and checked directly, matching
                    // how SignData signs with ECDsa.
                    return ecdsaPublicKey.VerifyHash(hash, serverSignature);
                }

                _logger.LogWarning("Server certificate contains unsupported key type.");
                return false;
            }
            catch (Exception ex)
            {
                // Any failure, such as malformed PEM, is logged and returned as false rather than
                // thrown.
                _logger.LogError(ex, "Failed to verify server signature.");
                return false;
            }
        }

        /// <summary>
        /// RSA is given the raw bytes and hashes them itself with SHA-256. ECDsa signs the
        /// precomputed hash. Both sign the same SHA-256 digest.
        /// </summary>
        private static byte[] SignData(byte[] stringToSignBytes, byte[] hash, AsymmetricAlgorithm privateKey)
        {
            if (privateKey is RSA rsa)
            {
                return rsa.SignData(stringToSignBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            else if (privateKey is ECDsa ecdsa)
            {
                return ecdsa.SignHash(hash);
            }

            throw new NotSupportedException("Only RSA and ECDsa private keys are supported for signing.");
        }
    }
}
