#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Telvonex.Dalrofen.GrpcService.Receipting {

  /// <summary>Holder for reflection information generated from receipting/receipting.proto</summary>
  public static class ReceiptingReflection {
    #region Descriptor
    /// <summary>File descriptor for receipting/receipting.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this property forces the static constructor to finish first, because the runtime
      // runs a type's static constructor before any static member is used, so callers get the
      // built descriptor and not null. If that constructor threw, the type stays unusable for the
      // rest of the process. Every later access, this getter included, then raises
      // TypeInitializationException wrapping the original error, so a bad descriptor fails loudly
      // on each use and cannot be retried.
      get { return descriptor; }
    }
    /// <summary>
    /// Only the static constructor below assigns this field; nothing else in the class writes it.
    /// After initialization it holds one shared FileDescriptor, and every reader of Descriptor
    /// receives that same instance by reference. Any lookup by message name or index therefore sees
    /// the same data on every call.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this once per application domain and makes other threads that touch the
    /// type wait until it completes, so concurrent first readers of Descriptor never build two
    /// descriptors. Reading CommonReflection.Descriptor inside the call below triggers that class's
    /// own static initialization first. The imported common schema is therefore complete before
    /// this file's bytes are parsed against it, and a failure there also surfaces here as a
    /// type-initialization error.
    /// </summary>
    static ReceiptingReflection() {
      // The Base64 text is split into fixed-width chunks, joined by string.Concat and decoded in
      // one call. Convert.FromBase64String throws FormatException if any chunk is malformed or the
      // joined length is not a valid Base64 length, and that error surfaces as a failed type
      // initialization. The decoded bytes are a serialized descriptor, and its message order and
      // field lists must agree exactly with the type table passed in the next statement. Editing
      // this text without changing that table to match breaks the pairing between schema and
      // classes.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChtyZWNlaXB0aW5nL3JlY2VpcHRpbmcucHJvdG8SFmF4aXMucHJvbXVuLnJl",
            "Y2VpcHRpbmcaE2NvbW1vbi9jb21tb24ucHJvdG8irQEKGENyZWF0ZUNhc2hQ",
            "YXltZW50UmVxdWVzdBIyCgVsaW5lcxgBIAMoCzIjLmF4aXMucHJvbXVuLnJl",
            "Y2VpcHRpbmcuUmVjZWlwdExpbmUSMgoPYW1vdW50X3RlbmRlcmVkGAIgASgL",
            "MhkuYXhpcy5wcm9tdW4uY29tbW9uLk1vbmV5EhUKDWN1cnJlbmN5X2NvZGUY",
            "AyABKAkSEgoKcmVjZWlwdF9pZBgEIAEoCSLJAQoYQ3JlYXRlQ2FyZFBheW1l",
            "bnRSZXF1ZXN0EjIKBWxpbmVzGAEgAygLMiMuYXhpcy5wcm9tdW4ucmVjZWlw",
            "dGluZy5SZWNlaXB0TGluZRIaChJleHRlcm5hbF9yZWZlcmVuY2UYAiABKAkS",
            "MgoPYW1vdW50X3RlbmRlcmVkGAMgASgLMhkuYXhpcy5wcm9tdW4uY29tbW9u",
            "Lk1vbmV5EhUKDWN1cnJlbmN5X2NvZGUYBCABKAkSEgoKcmVjZWlwdF9pZBgF",
            "IAEoCSLuAQoaQ3JlYXRlQ2hlcXVlUGF5bWVudFJlcXVlc3QSMgoFbGluZXMY",
            "ASADKAsyIy5heGlzLnByb211bi5yZWNlaXB0aW5nLlJlY2VpcHRMaW5lEj0K",
            "DmNoZXF1ZV9kZXRhaWxzGAIgASgLMiUuYXhpcy5wcm9tdW4ucmVjZWlwdGlu",
            "Zy5DaGVxdWVEZXRhaWxzEhUKDWN1cnJlbmN5X2NvZGUYAyABKAkSEgoKcmVj",
            "ZWlwdF9pZBgEIAEoCRIyCg9hbW91bnRfdGVuZGVyZWQYBSABKAsyGS5heGlz",
            "LnByb211bi5jb21tb24uTW9uZXkiyQEKGENyZWF0ZUJhbmtQYXltZW50UmVx",
            "dWVzdBIyCgVsaW5lcxgBIAMoCzIjLmF4aXMucHJvbXVuLnJlY2VpcHRpbmcu",
            "UmVjZWlwdExpbmUSGgoSZXh0ZXJuYWxfcmVmZXJlbmNlGAIgASgJEhUKDWN1",
            "cnJlbmN5X2NvZGUYAyABKAkSEgoKcmVjZWlwdF9pZBgEIAEoCRIyCg9hbW91",
            "bnRfdGVuZGVyZWQYBSABKAsyGS5heGlzLnByb211bi5jb21tb24uTW9uZXki",
            "ywEKGkNyZWF0ZU9ubGluZVBheW1lbnRSZXF1ZXN0EjIKBWxpbmVzGAEgAygL",
            "MiMuYXhpcy5wcm9tdW4ucmVjZWlwdGluZy5SZWNlaXB0TGluZRIaChJleHRl",
            "cm5hbF9yZWZlcmVuY2UYAiABKAkSFQoNY3VycmVuY3lfY29kZRgDIAEoCRIS",
            "CgpyZWNlaXB0X2lkGAQgASgJEjIKD2Ftb3VudF90ZW5kZXJlZBgFIAEoCzIZ",
            "LmF4aXMucHJvbXVuLmNvbW1vbi5Nb25leSK6AwoLUmVjZWlwdExpbmUSFwoP",
            "c2VxdWVuY2VfbnVtYmVyGAEgASgFEhMKC2luY29tZV9jb2RlGAIgASgJEikK",
            "BmFtb3VudBgDIAEoCzIZLmF4aXMucHJvbXVuLmNvbW1vbi5Nb25leRITCgtk",
            "ZXNjcmlwdGlvbhgEIAEoCRIVCg1jdXJyZW5jeV9jb2RlGAUgASgJEjgKCGNv",
            "bnN1bWVyGAogASgLMiQuYXhpcy5wcm9tdW4ucmVjZWlwdGluZy5Db25zdW1l",
            "ckxpbmVIABI2CgdwcmVwYWlkGAsgASgLMiMuYXhpcy5wcm9tdW4ucmVjZWlw",
            "dGluZy5QcmVwYWlkTGluZUgAEi4KA2pvYhgMIAEoCzIfLmF4aXMucHJvbXVu",
            "LnJlY2VpcHRpbmcuSm9iTGluZUgAEjAKBHZvdGUYDSABKAsyIC5heGlzLnBy",
            "b211bi5yZWNlaXB0aW5nLlZvdGVMaW5lSAASRQoPYXV0b19hbGxvY2F0aW9u",
            "GA4gASgLMiouYXhpcy5wcm9tdW4ucmVjZWlwdGluZy5BdXRvQWxsb2NhdGlv",
            "bkxpbmVIAEILCglsaW5lX3R5cGUiJgoMQ29uc3VtZXJMaW5lEhYKDmFjY291",
            "bnRfbnVtYmVyGAEgASgJIiMKC1ByZXBhaWRMaW5lEhQKDG1ldGVyX251bWJl",
            "chgBIAEoCSIdCgdKb2JMaW5lEhIKCmpvYl9udW1iZXIYASABKAUiIQoIVm90",
            "ZUxpbmUSFQoNZ2xfYWxsb2NhdGlvbhgBIAEoCSIsChJBdXRvQWxsb2NhdGlv",
            "bkxpbmUSFgoOYWNjb3VudF9udW1iZXIYASABKAkiwgEKDUNoZXF1ZURldGFp",
            "bHMSFQoNY2hlcXVlX251bWJlchgBIAEoCRIRCgliYW5rX25hbWUYAiABKAkS",
            "EwoLYnJhbmNoX2NvZGUYAyABKAkSEwoLZHJhd2VyX25hbWUYBCABKAkSMgoL",
            "Y2hlcXVlX2RhdGUYBSABKAsyHS5heGlzLnByb211bi5jb21tb24uVGltZXN0",
            "YW1wEikKBmFtb3VudBgGIAEoCzIZLmF4aXMucHJvbXVuLmNvbW1vbi5Nb25l",
            "eSK1AQoRR2V0UmVjZWlwdFJlcXVlc3QSFgoObWFjaGluZV9udW1iZXIYASAB",
            "KAUSFgoOcmVjZWlwdF9udW1iZXIYAiABKAUSMwoMcmVjZWlwdF9kYXRlGAMg",
            "ASgLMh0uYXhpcy5wcm9tdW4uY29tbW9uLlRpbWVzdGFtcBI7Cg5hY2NvdW50",
            "X251bWJlchgEIAEoCzIjLmF4aXMucHJvbXVuLmNvbW1vbi5OdWxsYWJsZURl",
            "Y2ltYWwiJQoWR2V0UmVjZWlwdEJ5UnJuUmVxdWVzdBILCgNycm4YASABKAki",
            "OQocR2V0UmVjZWlwdEJ5UmVmZXJlbmNlUmVxdWVzdBIZChFyZWNlaXB0X3Jl",
            "ZmVyZW5jZRgBIAEoCSKsBgoPUmVjZWlwdFJlc3BvbnNlEhIKCnJlY2VpcHRf",
            "aWQYASABKAkSFgoObWFjaGluZV9udW1iZXIYAiABKAUSFgoOcmVjZWlwdF9u",
            "dW1iZXIYAyABKAUSMwoMcmVjZWlwdF9kYXRlGAQgASgLMh0uYXhpcy5wcm9t",
            "dW4uY29tbW9uLlRpbWVzdGFtcBIVCg1vcGVyYXRvcl9jb2RlGAUgASgJEhQK",
            "DHBheW1lbnRfdHlwZRgGIAEoCRIOCgZzdGF0dXMYByABKAkSLwoMdG90YWxf",
            "YW1vdW50GAggASgLMhkuYXhpcy5wcm9tdW4uY29tbW9uLk1vbmV5EjAKDWNo",
            "YW5nZV9hbW91bnQYCSABKAsyGS5heGlzLnByb211bi5jb21tb24uTW9uZXkS",
            "LQoKdmF0X2Ftb3VudBgKIAEoCzIZLmF4aXMucHJvbXVuLmNvbW1vbi5Nb25l",
            "eRIuCgtncmFuZF90b3RhbBgLIAEoCzIZLmF4aXMucHJvbXVuLmNvbW1vbi5N",
            "b25leRI6CgVsaW5lcxgMIAMoCzIrLmF4aXMucHJvbXVuLnJlY2VpcHRpbmcu",
            "UmVjZWlwdExpbmVSZXNwb25zZRIaChJleHRlcm5hbF9yZWZlcmVuY2UYDSAB",
            "KAkSIgoacGF5bWVudF9wcm92aWRlcl9yZWZlcmVuY2UYDiABKAkSPQoOY2hl",
            "cXVlX2RldGFpbHMYDyABKAsyJS5heGlzLnByb211bi5yZWNlaXB0aW5nLkNo",
            "ZXF1ZURldGFpbHMSRAoOcHJlcGFpZF90b2tlbnMYECADKAsyLC5heGlzLnBy",
            "b211bi5yZWNlaXB0aW5nLlByZXBhaWRUb2tlblJlc3BvbnNlEhUKDWN1cnJl",
            "bmN5X2NvZGUYESABKAkSFQoNZXhjaGFuZ2VfcmF0ZRgSIAEoCRIQCgh3YXJu",
            "aW5ncxgTIAMoCRIuCgtiYXNlX2Ftb3VudBgUIAEoCzIZLmF4aXMucHJvbXVu",
            "LmNvbW1vbi5Nb25leRIwCg10ZW5kZXJfYW1vdW50GBUgASgLMhkuYXhpcy5w",
            "cm9tdW4uY29tbW9uLk1vbmV5ItQDChNSZWNlaXB0TGluZVJlc3BvbnNlEhcK",
            "D3JlY2VpcHRfbGluZV9pZBgBIAEoCRIXCg9zZXF1ZW5jZV9udW1iZXIYAiAB",
            "KAUSEwoLaW5jb21lX2NvZGUYAyABKAkSEwoLZGVzY3JpcHRpb24YBCABKAkS",
            "KQoGYW1vdW50GAUgASgLMhkuYXhpcy5wcm9tdW4uY29tbW9uLk1vbmV5Ei0K",
            "CnZhdF9hbW91bnQYBiABKAsyGS5heGlzLnByb211bi5jb21tb24uTW9uZXkS",
            "LwoMdG90YWxfYW1vdW50GAcgASgLMhkuYXhpcy5wcm9tdW4uY29tbW9uLk1v",
            "bmV5EhUKDWN1cnJlbmN5X2NvZGUYCCABKAkSFgoOYWNjb3VudF9udW1iZXIY",
            "CiABKAkSFAoMbWV0ZXJfbnVtYmVyGAsgASgJEjUKCmpvYl9udW1iZXIYDCAB",
            "KAsyIS5heGlzLnByb211bi5jb21tb24uTnVsbGFibGVJbnQzMhIVCg1nbF9h",
            "bGxvY2F0aW9uGA0gASgJEkMKDXByZXBhaWRfdG9rZW4YDiABKAsyLC5heGlz",
            "LnByb211bi5yZWNlaXB0aW5nLlByZXBhaWRUb2tlblJlc3BvbnNlIv0CChRQ",
            "cmVwYWlkVG9rZW5SZXNwb25zZRIUCgx0b2tlbl9udW1iZXIYASABKAkSFAoM",
            "bWV0ZXJfbnVtYmVyGAIgASgJEg0KBXVuaXRzGAMgASgJEjAKDXNlcnZpY2Vf",
            "dmFsdWUYBCABKAsyGS5heGlzLnByb211bi5jb21tb24uTW9uZXkSEgoKZnJl",
            "ZV91bml0cxgFIAEoCRIuCgtmcmVlX2Ftb3VudBgGIAEoCzIZLmF4aXMucHJv",
            "bXVuLmNvbW1vbi5Nb25leRIYChBzdWJzaWRpemVkX3VuaXRzGAcgASgJEhUK",
            "DXRhcmlmZl9udW1iZXIYCCABKAUSEwoLZnJlZV9yZWFzb24YCSABKAkSGAoQ",
            "cmVzcG9uc2VfbWVzc2FnZRgKIAEoCRIYChB2ZW5kb3JfcmVmZXJlbmNlGAsg",
            "ASgJEjoKE2dlbmVyYXRlZF9kYXRlX3RpbWUYDCABKAsyHS5heGlzLnByb211",
            "bi5jb21tb24uVGltZXN0YW1wMpEHChFSZWNlaXB0aW5nU2VydmljZRJuChFD",
            "cmVhdGVDYXNoUGF5bWVudBIwLmF4aXMucHJvbXVuLnJlY2VpcHRpbmcuQ3Jl",
            "YXRlQ2FzaFBheW1lbnRSZXF1ZXN0GicuYXhpcy5wcm9tdW4ucmVjZWlwdGlu",
            "Zy5SZWNlaXB0UmVzcG9uc2USbgoRQ3JlYXRlQ2FyZFBheW1lbnQSMC5heGlz",
            "LnByb211bi5yZWNlaXB0aW5nLkNyZWF0ZUNhcmRQYXltZW50UmVxdWVzdBon",
            "LmF4aXMucHJvbXVuLnJlY2VpcHRpbmcuUmVjZWlwdFJlc3BvbnNlEnIKE0Ny",
            "ZWF0ZUNoZXF1ZVBheW1lbnQSMi5heGlzLnByb211bi5yZWNlaXB0aW5nLkNy",
            "ZWF0ZUNoZXF1ZVBheW1lbnRSZXF1ZXN0GicuYXhpcy5wcm9tdW4ucmVjZWlw",
            "dGluZy5SZWNlaXB0UmVzcG9uc2USbgoRQ3JlYXRlQmFua1BheW1lbnQSMC5h",
            "eGlzLnByb211bi5yZWNlaXB0aW5nLkNyZWF0ZUJhbmtQYXltZW50UmVxdWVz",
            "dBonLmF4aXMucHJvbXVuLnJlY2VpcHRpbmcuUmVjZWlwdFJlc3BvbnNlEnIK",
            "E0NyZWF0ZU9ubGluZVBheW1lbnQSMi5heGlzLnByb211bi5yZWNlaXB0aW5n",
            "LkNyZWF0ZU9ubGluZVBheW1lbnRSZXF1ZXN0GicuYXhpcy5wcm9tdW4ucmVj",
            "ZWlwdGluZy5SZWNlaXB0UmVzcG9uc2USYAoKR2V0UmVjZWlwdBIpLmF4aXMu",
            "cHJvbXVuLnJlY2VpcHRpbmcuR2V0UmVjZWlwdFJlcXVlc3QaJy5heGlzLnBy",
            "b211bi5yZWNlaXB0aW5nLlJlY2VpcHRSZXNwb25zZRJqCg9HZXRSZWNlaXB0",
            "QnlScm4SLi5heGlzLnByb211bi5yZWNlaXB0aW5nLkdldFJlY2VpcHRCeVJy",
            "blJlcXVlc3QaJy5heGlzLnByb211bi5yZWNlaXB0aW5nLlJlY2VpcHRSZXNw",
            "b25zZRJ2ChVHZXRSZWNlaXB0QnlSZWZlcmVuY2USNC5heGlzLnByb211bi5y",
            "ZWNlaXB0aW5nLkdldFJlY2VpcHRCeVJlZmVyZW5jZVJlcXVlc3QaJy5heGlz",
            "LnByb211bi5yZWNlaXB0aW5nLlJlY2VpcHRSZXNwb25zZUIlqgIiQXhpcy5Q",
            "cm9tdW4uR3JwY1NlcnZpY2UuUmVjZWlwdGluZ2IGcHJvdG8z"));
      // FromGeneratedCode parses the bytes, resolves imports against the single dependency listed
      // here, then pairs each message declared in the bytes with the entry at the same position,
      // so these 18 entries must stay in declaration order. Each entry gives the class, its static
      // Parser and its property names in field order; that order is per message, e.g.
      // AmountTendered is second for cash but last for cheque requests. Only ReceiptLine names a
      // oneof, LineType. The outer nulls mean no file-level enums or extensions; the trailing
      // nulls mean no nested enums, extensions or types.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Telvonex.Dalrofen.GrpcService.Common.CommonReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.CreateCashPaymentRequest), global::Telvonex.Dalrofen.GrpcService.Receipting.CreateCashPaymentRequest.Parser, new[]{ "Lines", "AmountTendered", "CurrencyCode", "ReceiptId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.CreateCardPaymentRequest), global::Telvonex.Dalrofen.GrpcService.Receipting.CreateCardPaymentRequest.Parser, new[]{ "Lines", "ExternalReference", "AmountTendered", "CurrencyCode", "ReceiptId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.CreateChequePaymentRequest), global::Telvonex.Dalrofen.GrpcService.Receipting.CreateChequePaymentRequest.Parser, new[]{ "Lines", "ChequeDetails", "CurrencyCode", "ReceiptId", "AmountTendered" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.CreateBankPaymentRequest), global::Telvonex.Dalrofen.GrpcService.Receipting.CreateBankPaymentRequest.Parser, new[]{ "Lines", "ExternalReference", "CurrencyCode", "ReceiptId", "AmountTendered" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.CreateOnlinePaymentRequest), global::Telvonex.Dalrofen.GrpcService.Receipting.CreateOnlinePaymentRequest.Parser, new[]{ "Lines", "ExternalReference", "CurrencyCode", "ReceiptId", "AmountTendered" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptLine), global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptLine.Parser, new[]{ "SequenceNumber", "IncomeCode", "Amount", "Description", "CurrencyCode", "Consumer", "Prepaid", "Job", "Vote", "AutoAllocation" }, new[]{ "LineType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.ConsumerLine), global::Telvonex.Dalrofen.GrpcService.Receipting.ConsumerLine.Parser, new[]{ "AccountNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.PrepaidLine), global::Telvonex.Dalrofen.GrpcService.Receipting.PrepaidLine.Parser, new[]{ "MeterNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.JobLine), global::Telvonex.Dalrofen.GrpcService.Receipting.JobLine.Parser, new[]{ "JobNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.VoteLine), global::Telvonex.Dalrofen.GrpcService.Receipting.VoteLine.Parser, new[]{ "GlAllocation" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.AutoAllocationLine), global::Telvonex.Dalrofen.GrpcService.Receipting.AutoAllocationLine.Parser, new[]{ "AccountNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.ChequeDetails), global::Telvonex.Dalrofen.GrpcService.Receipting.ChequeDetails.Parser, new[]{ "ChequeNumber", "BankName", "BranchCode", "DrawerName", "ChequeDate", "Amount" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.GetReceiptRequest), global::Telvonex.Dalrofen.GrpcService.Receipting.GetReceiptRequest.Parser, new[]{ "MachineNumber", "ReceiptNumber", "ReceiptDate", "AccountNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.GetReceiptByRrnRequest), global::Telvonex.Dalrofen.GrpcService.Receipting.GetReceiptByRrnRequest.Parser, new[]{ "Rrn" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.GetReceiptByReferenceRequest), global::Telvonex.Dalrofen.GrpcService.Receipting.GetReceiptByReferenceRequest.Parser, new[]{ "ReceiptReference" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptResponse), global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptResponse.Parser, new[]{ "ReceiptId", "MachineNumber", "ReceiptNumber", "ReceiptDate", "OperatorCode", "PaymentType", "Status", "TotalAmount", "ChangeAmount", "VatAmount", "GrandTotal", "Lines", "ExternalReference", "PaymentProviderReference", "ChequeDetails", "PrepaidTokens", "CurrencyCode", "ExchangeRate", "Warnings", "BaseAmount", "TenderAmount" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptLineResponse), global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptLineResponse.Parser, new[]{ "ReceiptLineId", "SequenceNumber", "IncomeCode", "Description", "Amount", "VatAmount", "TotalAmount", "CurrencyCode", "AccountNumber", "MeterNumber", "JobNumber", "GlAllocation", "PrepaidToken" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Receipting.PrepaidTokenResponse), global::Telvonex.Dalrofen.GrpcService.Receipting.PrepaidTokenResponse.Parser, new[]{ "TokenNumber", "MeterNumber", "Units", "ServiceValue", "FreeUnits", "FreeAmount", "SubsidizedUnits", "TariffNumber", "FreeReason", "ResponseMessage", "VendorReference", "GeneratedDateTime" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
