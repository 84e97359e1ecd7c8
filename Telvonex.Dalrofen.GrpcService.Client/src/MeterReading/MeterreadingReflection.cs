/*
 * Builds the Google.Protobuf reflection descriptor for the meter reading messages once per process
 * and exposes it through a read-only property. A static constructor decodes an embedded base64
 * text into descriptor bytes. It then hands those bytes to the library, together with the
 * descriptor of the common file they depend on and a table of the generated message classes. The
 * library links each class, its parser and its property names to the matching message definition.
 * The runtime finishes that constructor before Descriptor can be read, so callers need no setup
 * order of their own, and everything else here only feeds that single shared result.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Telvonex.Dalrofen.GrpcService.MeterReading {

  /// <summary>Holder for reflection information generated from meterreading/meterreading.proto</summary>
  public static class MeterreadingReflection {

    #region Descriptor
    /// <summary>File descriptor for meterreading/meterreading.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // The getter needs no locking or lazy null check, because C# runs the static constructor
      // exactly once, before this first read, so the field is already set. If that constructor
      // throws, for example on malformed descriptor bytes or a type table that does not fit them,
      // every read here fails with TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Only the static constructor writes this field, and nothing reassigns it. All callers
    /// therefore share one FileDescriptor instance for the lifetime of the process.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The order of steps inside matters. The bytes must be decoded before FromGeneratedCode runs,
    /// and the imported common descriptor must exist by then. Reading CommonReflection.Descriptor
    /// triggers that class's own static constructor, so the dependency is built on demand, first.
    /// </summary>
    static MeterreadingReflection() {
      // The literal pieces are joined in their written order into one base64 text and decoded into
      // the serialized descriptor bytes that FromGeneratedCode parses. Changing, reordering or
      // dropping any piece corrupts those bytes. Invalid base64 throws FormatException here, which
      // then surfaces as the type initialization failure described on the property. The bytes and
      // the type table below describe the same messages, so regenerate them together rather than
      // editing either by hand.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Ch9tZXRlcnJlYWRpbmcvbWV0ZXJyZWFkaW5nLnByb3RvEhhheGlzLnByb211",
            "bi5tZXRlcnJlYWRpbmcaE2NvbW1vbi9jb21tb24ucHJvdG8iogEKFFN1Ym1p",
            "dFJlYWRpbmdSZXF1ZXN0EhYKDmFjY291bnRfbnVtYmVyGAEgASgJEjMKDHJl",
            "YWRpbmdfZGF0ZRgCIAEoCzIdLmF4aXMucHJvbXVuLmNvbW1vbi5UaW1lc3Rh",
            "bXASPQoIcmVhZGluZ3MYAyADKAsyKy5heGlzLnByb211bi5tZXRlcnJlYWRp",
            "bmcuTWV0ZXJSZWFkaW5nSW5wdXQiUwoRTWV0ZXJSZWFkaW5nSW5wdXQSFAoM",
            "bWV0ZXJfbnVtYmVyGAEgASgJEhMKC25ld19yZWFkaW5nGAIgASgJEhMKC3Jl",
            "YXNvbl9jb2RlGAMgASgJIqEBChVTdWJtaXRSZWFkaW5nUmVzcG9uc2USEgoK",
            "aXNfc3VjY2VzcxgBIAEoCBIVCg1lcnJvcl9tZXNzYWdlGAIgASgJEkUKDGNv",
            "bnN1bXB0aW9ucxgDIAMoCzIvLmF4aXMucHJvbXVuLm1ldGVycmVhZGluZy5D",
            "YWxjdWxhdGVkQ29uc3VtcHRpb24SFgoOdG90YWxfcmVhZGluZ3MYBCABKAUi",
            "XQoZU3VibWl0QnVsa1JlYWRpbmdzUmVxdWVzdBJACghhY2NvdW50cxgBIAMo",
            "CzIuLmF4aXMucHJvbXVuLm1ldGVycmVhZGluZy5BY2NvdW50TWV0ZXJSZWFk",
            "aW5ncyKiAQoUQWNjb3VudE1ldGVyUmVhZGluZ3MSFgoOYWNjb3VudF9udW1i",
            "ZXIYASABKAkSMwoMcmVhZGluZ19kYXRlGAIgASgLMh0uYXhpcy5wcm9tdW4u",
            "Y29tbW9uLlRpbWVzdGFtcBI9CghyZWFkaW5ncxgDIAMoCzIrLmF4aXMucHJv",
            "bXVuLm1ldGVycmVhZGluZy5NZXRlclJlYWRpbmdJbnB1dCKuAQoaU3VibWl0",
            "QnVsa1JlYWRpbmdzUmVzcG9uc2USFgoOdG90YWxfYWNjb3VudHMYASABKAUS",
            "GwoTc3VjY2Vzc2Z1bF9hY2NvdW50cxgCIAEoBRIXCg9mYWlsZWRfYWNjb3Vu",
            "dHMYAyABKAUSQgoHcmVzdWx0cxgEIAMoCzIxLmF4aXMucHJvbXVuLm1ldGVy",
            "cmVhZGluZy5BY2NvdW50U3VibWlzc2lvblJlc3VsdCKjAQoXQWNjb3VudFN1",
            "Ym1pc3Npb25SZXN1bHQSFgoOYWNjb3VudF9udW1iZXIYASABKAkSEgoKaXNf",
            "c3VjY2VzcxgCIAEoCBIVCg1lcnJvcl9tZXNzYWdlGAMgASgJEkUKDGNvbnN1",
            "bXB0aW9ucxgEIAMoCzIvLmF4aXMucHJvbXVuLm1ldGVycmVhZGluZy5DYWxj",
            "dWxhdGVkQ29uc3VtcHRpb24i+QEKFUNhbGN1bGF0ZWRDb25zdW1wdGlvbhIU",
            "CgxtZXRlcl9udW1iZXIYASABKAkSEwoLbmV3X3JlYWRpbmcYAiABKAkSGAoQ",
            "cHJldmlvdXNfcmVhZGluZxgDIAEoCRITCgtjb25zdW1wdGlvbhgEIAEoCRIz",
            "CgxyZWFkaW5nX2RhdGUYBSABKAsyHS5heGlzLnByb211bi5jb21tb24uVGlt",
            "ZXN0YW1wEjwKFXByZXZpb3VzX3JlYWRpbmdfZGF0ZRgGIAEoCzIdLmF4aXMu",
            "cHJvbXVuLmNvbW1vbi5UaW1lc3RhbXASEwoLcmVhc29uX2NvZGUYByABKAki",
            "MgoYQ2FuQWNjZXB0UmVhZGluZ3NSZXF1ZXN0EhYKDmFjY291bnRfbnVtYmVy",
            "GAEgASgJIj8KGUNhbkFjY2VwdFJlYWRpbmdzUmVzcG9uc2USEgoKY2FuX2Fj",
            "Y2VwdBgBIAEoCBIOCgZyZWFzb24YAiABKAkiKwoRR2V0QWNjb3VudFJlcXVl",
            "c3QSFgoOYWNjb3VudF9udW1iZXIYASABKAkiUAoSR2V0QWNjb3VudFJlc3Bv",
            "bnNlEjoKB2FjY291bnQYASABKAsyKS5heGlzLnByb211bi5tZXRlcnJlYWRp",
            "bmcuQ29uc3VtZXJBY2NvdW50IrECCg9Db25zdW1lckFjY291bnQSFgoOYWNj",
            "b3VudF9udW1iZXIYASABKAkSFAoMYWNjb3VudF9uYW1lGAIgASgJEhAKCGFk",
            "ZHJlc3MxGAMgASgJEhAKCGFkZHJlc3MyGAQgASgJEhAKCGFkZHJlc3MzGAUg",
            "ASgJEhMKC3Bvc3RhbF9jb2RlGAYgASgJEhsKE2Nhbl9hY2NlcHRfcmVhZGlu",
            "Z3MYByABKAgSEgoKaXNfYmxvY2tlZBgIIAEoCBIUCgxibG9ja19yZWFzb24Y",
            "CSABKAkSMgoPY3VycmVudF9iYWxhbmNlGAogASgLMhkuYXhpcy5wcm9tdW4u",
            "Y29tbW9uLk1vbmV5EioKB2FycmVhcnMYCyABKAsyGS5heGlzLnByb211bi5j",
            "b21tb24uTW9uZXkiNAoaR2V0TWV0ZXJzRm9yQWNjb3VudFJlcXVlc3QSFgoO",
            "YWNjb3VudF9udW1iZXIYASABKAkiVAobR2V0TWV0ZXJzRm9yQWNjb3VudFJl",
            "c3BvbnNlEjUKBm1ldGVycxgBIAMoCzIlLmF4aXMucHJvbXVuLm1ldGVycmVh",
            "ZGluZy5NZXRlclJlY29yZCJXChhHZXRSZWNlbnRSZWFkaW5nc1JlcXVlc3QS",
            "FgoOYWNjb3VudF9udW1iZXIYASABKAkSFAoMbWV0ZXJfbnVtYmVyGAIgASgJ",
            "Eg0KBWxpbWl0GAMgASgFIlsKGUdldFJlY2VudFJlYWRpbmdzUmVzcG9uc2US",
            "PgoIcmVhZGluZ3MYASADKAsyLC5heGlzLnByb211bi5tZXRlcnJlYWRpbmcu",
            "TWV0ZXJSZWFkaW5nUmVjb3JkIoQFCgtNZXRlclJlY29yZBIUCgxtZXRlcl9u",
            "dW1iZXIYASABKAkSFgoOYWNjb3VudF9udW1iZXIYAiABKAkSEAoIbWV0ZXJf",
            "aWQYAyABKAUSFAoMdXRpbGl0eV90eXBlGAQgASgJEhQKDHJlYWRpbmdfdHlw",
            "ZRgFIAEoCRIYChBwcmV2aW91c19yZWFkaW5nGAYgASgJEhcKD2N1cnJlbnRf",
            "cmVhZGluZxgHIAEoCRI8ChVwcmV2aW91c19yZWFkaW5nX2RhdGUYCCABKAsy",
            "HS5heGlzLnByb211bi5jb21tb24uVGltZXN0YW1wEjsKFGN1cnJlbnRfcmVh",
            "ZGluZ19kYXRlGAkgASgLMh0uYXhpcy5wcm9tdW4uY29tbW9uLlRpbWVzdGFt",
            "cBIcChRwcmV2aW91c19yZWFzb25fY29kZRgKIAEoBRIbChNjdXJyZW50X3Jl",
            "YXNvbl9jb2RlGAsgASgFEhMKC3RhcmlmZl9jb2RlGBQgASgFEhoKEnRhcmlm",
            "Zl9kZXNjcmlwdGlvbhgVIAEoCRIOCgZmYWN0b3IYFiABKAkSDAoEYW1wcxgX",
            "IAEoBRINCgVwaGFzZRgYIAEoCRISCgppc19ibG9ja2VkGBkgASgIEhQKDGJs",
            "b2NrX3JlYXNvbhgaIAEoCRINCgVyb3V0ZRgbIAEoBRIOCgZvdXRsZXQYHCAB",
            "KAkSGQoRZXN0aW1hdGVkX2FycmVhcnMYHSABKAkSEAoIY29tbWVudDEYHiAB",
            "KAkSEAoIY29tbWVudDIYHyABKAkSFQoNbG9jYXRpb25fY29kZRggIAEoCRIQ",
            "CghsYXRpdHVkZRghIAEoCRIRCglsb25naXR1ZGUYIiABKAkijgMKEk1ldGVy",
            "UmVhZGluZ1JlY29yZBIUCgxtZXRlcl9udW1iZXIYASABKAkSEwoLbmV3X3Jl",
            "YWRpbmcYAiABKAkSGAoQcHJldmlvdXNfcmVhZGluZxgDIAEoCRIzCgxyZWFk",
            "aW5nX2RhdGUYBCABKAsyHS5heGlzLnByb211bi5jb21tb24uVGltZXN0YW1w",
            "EjwKFXByZXZpb3VzX3JlYWRpbmdfZGF0ZRgFIAEoCzIdLmF4aXMucHJvbXVu",
            "LmNvbW1vbi5UaW1lc3RhbXASEwoLcmVhc29uX2NvZGUYBiABKAkSFgoOYWNj",
            "b3VudF9udW1iZXIYByABKAkSHgoWY2FsY3VsYXRlZF9jb25zdW1wdGlvbhgI",
            "IAEoCRIQCghtZXRlcl9pZBgJIAEoBRIRCglpc191cGRhdGUYCiABKAgSEwoL",
            "Y29uc3VtcHRpb24YCyABKAkSIwobZGF5c19zaW5jZV9wcmV2aW91c19yZWFk",
            "aW5nGAwgASgFEhQKDHJlYXNvbl9jb2RlcxgNIAMoCTLyBQoTTWV0ZXJSZWFk",
            "aW5nU2VydmljZRJwCg1TdWJtaXRSZWFkaW5nEi4uYXhpcy5wcm9tdW4ubWV0",
            "ZXJyZWFkaW5nLlN1Ym1pdFJlYWRpbmdSZXF1ZXN0Gi8uYXhpcy5wcm9tdW4u",
            "bWV0ZXJyZWFkaW5nLlN1Ym1pdFJlYWRpbmdSZXNwb25zZRJ/ChJTdWJtaXRC",
            "dWxrUmVhZGluZ3MSMy5heGlzLnByb211bi5tZXRlcnJlYWRpbmcuU3VibWl0",
            "QnVsa1JlYWRpbmdzUmVxdWVzdBo0LmF4aXMucHJvbXVuLm1ldGVycmVhZGlu",
            "Zy5TdWJtaXRCdWxrUmVhZGluZ3NSZXNwb25zZRJ8ChFDYW5BY2NlcHRSZWFk",
            "aW5ncxIyLmF4aXMucHJvbXVuLm1ldGVycmVhZGluZy5DYW5BY2NlcHRSZWFk",
            "aW5nc1JlcXVlc3QaMy5heGlzLnByb211bi5tZXRlcnJlYWRpbmcuQ2FuQWNj",
            "ZXB0UmVhZGluZ3NSZXNwb25zZRJnCgpHZXRBY2NvdW50EisuYXhpcy5wcm9t",
            "dW4ubWV0ZXJyZWFkaW5nLkdldEFjY291bnRSZXF1ZXN0GiwuYXhpcy5wcm9t",
            "dW4ubWV0ZXJyZWFkaW5nLkdldEFjY291bnRSZXNwb25zZRKCAQoTR2V0TWV0",
            "ZXJzRm9yQWNjb3VudBI0LmF4aXMucHJvbXVuLm1ldGVycmVhZGluZy5HZXRN",
            "ZXRlcnNGb3JBY2NvdW50UmVxdWVzdBo1LmF4aXMucHJvbXVuLm1ldGVycmVh",
            "ZGluZy5HZXRNZXRlcnNGb3JBY2NvdW50UmVzcG9uc2USfAoRR2V0UmVjZW50",
            "UmVhZGluZ3MSMi5heGlzLnByb211bi5tZXRlcnJlYWRpbmcuR2V0UmVjZW50",
            "UmVhZGluZ3NSZXF1ZXN0GjMuYXhpcy5wcm9tdW4ubWV0ZXJyZWFkaW5nLkdl",
            "dFJlY2VudFJlYWRpbmdzUmVzcG9uc2VCJ6oCJEF4aXMuUHJvbXVuLkdycGNT",
            "ZXJ2aWNlLk1ldGVyUmVhZGluZ2IGcHJvdG8z"));
      // The dependency array holds one entry, the common file's descriptor, against which the
      // names this file imports are resolved. The two leading nulls of the outer
      // GeneratedClrTypeInfo mean no top-level enums and no extensions. Its table lists 19 message
      // classes, each paired with its static parser and its C# property names in field declaration
      // order. The four trailing nulls in every entry mean no oneofs, nested enums, extensions or
      // nested messages. The library matches entries to descriptor messages by position, so the
      // table must follow the declaration order in the bytes. For example, the third entry,
      // SubmitReadingResponse, maps four properties, IsSuccess, ErrorMessage, Consumptions and
      // TotalReadings, to that message's four fields in that order.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Telvonex.Dalrofen.GrpcService.Common.CommonReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.SubmitReadingRequest), global::Telvonex.Dalrofen.GrpcService.MeterReading.SubmitReadingRequest.Parser, new[]{ "AccountNumber", "ReadingDate", "Readings" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.MeterReadingInput), global::Telvonex.Dalrofen.GrpcService.MeterReading.MeterReadingInput.Parser, new[]{ "MeterNumber", "NewReading", "ReasonCode" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.SubmitReadingResponse), global::Telvonex.Dalrofen.GrpcService.MeterReading.SubmitReadingResponse.Parser, new[]{ "IsSuccess", "ErrorMessage", "Consumptions", "TotalReadings" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.SubmitBulkReadingsRequest), global::Telvonex.Dalrofen.GrpcService.MeterReading.SubmitBulkReadingsRequest.Parser, new[]{ "Accounts" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.AccountMeterReadings), global::Telvonex.Dalrofen.GrpcService.MeterReading.AccountMeterReadings.Parser, new[]{ "AccountNumber", "ReadingDate", "Readings" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.SubmitBulkReadingsResponse), global::Telvonex.Dalrofen.GrpcService.MeterReading.SubmitBulkReadingsResponse.Parser, new[]{ "TotalAccounts", "SuccessfulAccounts", "FailedAccounts", "Results" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.AccountSubmissionResult), global::Telvonex.Dalrofen.GrpcService.MeterReading.AccountSubmissionResult.Parser, new[]{ "AccountNumber", "IsSuccess", "ErrorMessage", "Consumptions" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.CalculatedConsumption), global::Telvonex.Dalrofen.GrpcService.MeterReading.CalculatedConsumption.Parser, new[]{ "MeterNumber", "NewReading", "PreviousReading", "Consumption", "ReadingDate", "PreviousReadingDate", "ReasonCode" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.CanAcceptReadingsRequest), global::Telvonex.Dalrofen.GrpcService.MeterReading.CanAcceptReadingsRequest.Parser, new[]{ "AccountNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.CanAcceptReadingsResponse), global::Telvonex.Dalrofen.GrpcService.MeterReading.CanAcceptReadingsResponse.Parser, new[]{ "CanAccept", "Reason" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.GetAccountRequest), global::Telvonex.Dalrofen.GrpcService.MeterReading.GetAccountRequest.Parser, new[]{ "AccountNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.GetAccountResponse), global::Telvonex.Dalrofen.GrpcService.MeterReading.GetAccountResponse.Parser, new[]{ "Account" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.ConsumerAccount), global::Telvonex.Dalrofen.GrpcService.MeterReading.ConsumerAccount.Parser, new[]{ "AccountNumber", "AccountName", "Address1", "Address2", "Address3", "PostalCode", "CanAcceptReadings", "IsBlocked", "BlockReason", "CurrentBalance", "Arrears" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.GetMetersForAccountRequest), global::Telvonex.Dalrofen.GrpcService.MeterReading.GetMetersForAccountRequest.Parser, new[]{ "AccountNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.GetMetersForAccountResponse), global::Telvonex.Dalrofen.GrpcService.MeterReading.GetMetersForAccountResponse.Parser, new[]{ "Meters" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.GetRecentReadingsRequest), global::Telvonex.Dalrofen.GrpcService.MeterReading.GetRecentReadingsRequest.Parser, new[]{ "AccountNumber", "MeterNumber", "Limit" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.GetRecentReadingsResponse), global::Telvonex.Dalrofen.GrpcService.MeterReading.GetRecentReadingsResponse.Parser, new[]{ "Readings" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.MeterRecord), global::Telvonex.Dalrofen.GrpcService.MeterReading.MeterRecord.Parser, new[]{ "MeterNumber", "AccountNumber", "MeterId", "UtilityType", "ReadingType", "PreviousReading", "CurrentReading", "PreviousReadingDate", "CurrentReadingDate", "PreviousReasonCode", "CurrentReasonCode", "TariffCode", "TariffDescription", "Factor", "Amps", "Phase", "IsBlocked", "BlockReason", "Route", "Outlet", "EstimatedArrears", "Comment1", "Comment2", "LocationCode", "Latitude", "Longitude" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.MeterReading.MeterReadingRecord), global::Telvonex.Dalrofen.GrpcService.MeterReading.MeterReadingRecord.Parser, new[]{ "MeterNumber", "NewReading", "PreviousReading", "ReadingDate", "PreviousReadingDate", "ReasonCode", "AccountNumber", "CalculatedConsumption", "MeterId", "IsUpdate", "Consumption", "DaysSincePreviousReading", "ReasonCodes" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
