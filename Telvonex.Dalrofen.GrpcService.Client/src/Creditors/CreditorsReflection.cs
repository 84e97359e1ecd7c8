#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using pbr = global::Google.Protobuf.Reflection;

namespace Telvonex.Dalrofen.GrpcService.Creditors {
  /// <summary>Holder for reflection information generated from creditors/creditors.proto</summary>
  public static class CreditorsReflection {
    #region Descriptor
    /// <summary>File descriptor for creditors/creditors.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Just hands back the field. The class has an explicit static constructor, so the runtime
      // runs that constructor before this getter first executes, and the getter never sees the
      // field before it is assigned. If the constructor throws, for example on bad base64 or a
      // missing dependency, this and every later access throws TypeInitializationException instead
      // of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Written only by the static constructor and read only by the Descriptor getter. After type
    /// initialization it holds one FileDescriptor shared by every caller, and nothing in this class
    /// replaces it.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// An explicit static constructor keeps the type from being marked beforefieldinit. The CLR
    /// therefore runs it exactly once, lazily, at the first touch of a static member, and blocks
    /// other threads until it finishes. The steps inside must stay in this order, because
    /// FromGeneratedCode needs the decoded bytes. Reading CommonReflection.Descriptor and each
    /// message's Parser while the arguments are built can start those classes' own type
    /// initialization first.
    /// </summary>
    static CreditorsReflection() {
      // The fragments are joined into one base64 text before decoding, so the fragment boundaries
      // have no meaning and only the full joined string has to be valid base64.
      // Convert.FromBase64String throws FormatException on invalid characters or a bad length.
      // Because that happens inside a static constructor, it surfaces to callers as
      // TypeInitializationException.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChljcmVkaXRvcnMvY3JlZGl0b3JzLnByb3RvEhVheGlzLnByb211bi5jcmVk",
            "aXRvcnMaE2NvbW1vbi9jb21tb24ucHJvdG8izwEKEkNyZWF0ZUJhdGNoUmVx",
            "dWVzdBIxCgpiYXRjaF9kYXRlGAEgASgLMh0uYXhpcy5wcm9tdW4uY29tbW9u",
            "LlRpbWVzdGFtcBITCgticmFuY2hfY29kZRgCIAEoBRIRCgliYW5rX2NvZGUY",
            "AyABKAUSEgoKYmF0Y2hfdHlwZRgEIAEoCRIvCgxtYW51YWxfdG90YWwYBSAB",
            "KAsyGS5heGlzLnByb211bi5jb21tb24uTW9uZXkSGQoRYWNjb3VudGluZ19w",
            "ZXJpb2QYBiABKAUiJwoPR2V0QmF0Y2hSZXF1ZXN0EhQKDGJhdGNoX251bWJl",
            "chgBIAEoBSIsChRGaW5hbGl6ZUJhdGNoUmVxdWVzdBIUCgxiYXRjaF9udW1i",
            "ZXIYASABKAUiggEKFFNlYXJjaEJhdGNoZXNSZXF1ZXN0EjEKCmJhdGNoX2Rh",
            "dGUYASABKAsyHS5heGlzLnByb211bi5jb21tb24uVGltZXN0YW1wEhMKC2Jy",
            "YW5jaF9jb2RlGAIgASgFEhIKCmJhdGNoX3R5cGUYAyABKAkSDgoGc3RhdHVz",
            "GAQgASgJIuUCCg1CYXRjaFJlc3BvbnNlEhQKDGJhdGNoX251bWJlchgBIAEo",
            "BRIxCgpiYXRjaF9kYXRlGAIgASgLMh0uYXhpcy5wcm9tdW4uY29tbW9uLlRp",
            "bWVzdGFtcBITCgticmFuY2hfY29kZRgDIAEoBRIRCgliYW5rX2NvZGUYBCAB",
            "KAUSGQoRYWNjb3VudGluZ19wZXJpb2QYBSABKAUSEgoKYmF0Y2hfdHlwZRgG",
            "IAEoCRIvCgxtYW51YWxfdG90YWwYByABKAsyGS5heGlzLnByb211bi5jb21t",
            "b24uTW9uZXkSMQoOY29tcHV0ZXJfdG90YWwYCCABKAsyGS5heGlzLnByb211",
            "bi5jb21tb24uTW9uZXkSDgoGc3RhdHVzGAkgASgJEhMKC2lzX2JhbGFuY2Vk",
            "GAogASgIEisKCHZhcmlhbmNlGAsgASgLMhkuYXhpcy5wcm9tdW4uY29tbW9u",
            "Lk1vbmV5IoEBChVGaW5hbGl6ZUJhdGNoUmVzcG9uc2USFAoMYmF0Y2hfbnVt",
            "YmVyGAEgASgFEg4KBnN0YXR1cxgCIAEoCRItCgpkaWZmZXJlbmNlGAMgASgL",
            "MhkuYXhpcy5wcm9tdW4uY29tbW9uLk1vbmV5EhMKC2lzX2JhbGFuY2VkGAQg",
            "ASgIIk0KFVNlYXJjaEJhdGNoZXNSZXNwb25zZRI0CgdiYXRjaGVzGAEgAygL",
            "MiMuYXhpcy5wcm9tdW4uY3JlZGl0b3JzLkJhdGNoU3VtbWFyeSKJAgoMQmF0",
            "Y2hTdW1tYXJ5EhQKDGJhdGNoX251bWJlchgBIAEoBRIxCgpiYXRjaF9kYXRl",
            "GAIgASgLMh0uYXhpcy5wcm9tdW4uY29tbW9uLlRpbWVzdGFtcBITCgticmFu",
            "Y2hfY29kZRgDIAEoBRISCgpiYXRjaF90eXBlGAQgASgJEi8KDG1hbnVhbF90",
            "b3RhbBgFIAEoCzIZLmF4aXMucHJvbXVuLmNvbW1vbi5Nb25leRIxCg5jb21w",
            "dXRlcl90b3RhbBgGIAEoCzIZLmF4aXMucHJvbXVuLmNvbW1vbi5Nb25leRIO",
            "CgZzdGF0dXMYByABKAkSEwoLaXNfYmFsYW5jZWQYCCABKAgihgQKFUFkZFRy",
            "YW5zYWN0aW9uUmVxdWVzdBIUCgxiYXRjaF9udW1iZXIYASABKAUSGAoQY3Jl",
            "ZGl0b3JfYWNjb3VudBgCIAEoCRIWCg5pbnZvaWNlX251bWJlchgDIAEoCRIz",
            "CgxpbnZvaWNlX2RhdGUYBCABKAsyHS5heGlzLnByb211bi5jb21tb24uVGlt",
            "ZXN0YW1wEjQKDWRhdGVfcmVjZWl2ZWQYBSABKAsyHS5heGlzLnByb211bi5j",
            "b21tb24uVGltZXN0YW1wEikKBmFtb3VudBgGIAEoCzIZLmF4aXMucHJvbXVu",
            "LmNvbW1vbi5Nb25leRISCgpvcmRlcl90eXBlGAogASgJEhQKDG9yZGVyX251",
            "bWJlchgLIAEoBRIVCg1wYXltZW50X3Rlcm1zGAwgASgFEhsKE2Rpc2NvdW50",
            "X3BlcmNlbnRhZ2UYDSABKAkSMgoPZGlzY291bnRfYW1vdW50GA4gASgLMhku",
            "YXhpcy5wcm9tdW4uY29tbW9uLk1vbmV5EhIKCmlzX29uX2hvbGQYDyABKAgS",
            "EQoJcmVmZXJlbmNlGBAgASgJEhMKC2Rlc2NyaXB0aW9uGBEgASgJEhUKDWlz",
            "X2F1dGhvcmlzZWQYEiABKAgSKgoiYXV0aG9yaXNhdGlvbl9vdmVycmlkZV9k",
            "ZXNjcmlwdGlvbhgTIAEoCSJoChNUcmFuc2FjdGlvblJlc3BvbnNlEhQKDGJh",
            "dGNoX251bWJlchgBIAEoBRIaChJ0cmFuc2FjdGlvbl9udW1iZXIYAiABKAUS",
            "DgoGc3RhdHVzGAMgASgJEg8KB21lc3NhZ2UYBCABKAkiVwoWU2VhcmNoQ3Jl",
            "ZGl0b3JzUmVxdWVzdBITCgtzZWFyY2hfdGVybRgBIAEoCRITCgticmFuY2hf",
            "Y29kZRgCIAEoBRITCgthY3RpdmVfb25seRgDIAEoCCJUChdTZWFyY2hDcmVk",
            "aXRvcnNSZXNwb25zZRI5CgljcmVkaXRvcnMYASADKAsyJi5heGlzLnByb211",
            "bi5jcmVkaXRvcnMuQ3JlZGl0b3JTdW1tYXJ5IvwBCg9DcmVkaXRvclN1bW1h",
            "cnkSFgoOYWNjb3VudF9udW1iZXIYASABKAkSDAoEbmFtZRgCIAEoCRITCgti",
            "cmFuY2hfY29kZRgDIAEoBRIQCghhZGRyZXNzMRgEIAEoCRIQCghhZGRyZXNz",
            "MhgFIAEoCRIQCghhZGRyZXNzMxgGIAEoCRITCgtwb3N0YWxfY29kZRgHIAEo",
            "CRINCgVwaG9uZRgIIAEoCRINCgVlbWFpbBgJIAEoCRIyCg9jdXJyZW50X2Jh",
            "bGFuY2UYCiABKAsyGS5heGlzLnByb211bi5jb21tb24uTW9uZXkSEQoJaXNf",
            "YWN0aXZlGAsgASgIIhEKD0dldEJhbmtzUmVxdWVzdCJFChBHZXRCYW5rc1Jl",
            "c3BvbnNlEjEKBWJhbmtzGAEgAygLMiIuYXhpcy5wcm9tdW4uY3JlZGl0b3Jz",
            "LkJhbmtTdW1tYXJ5ImAKC0JhbmtTdW1tYXJ5EhEKCWJhbmtfY29kZRgBIAEo",
            "BRIRCgliYW5rX25hbWUYAiABKAkSEwoLYnJhbmNoX25hbWUYAyABKAkSFgoO",
            "YWNjb3VudF9udW1iZXIYBCABKAkiFAoSR2V0QnJhbmNoZXNSZXF1ZXN0Ik0K",
            "E0dldEJyYW5jaGVzUmVzcG9uc2USNgoIYnJhbmNoZXMYASADKAsyJC5heGlz",
            "LnByb211bi5jcmVkaXRvcnMuQnJhbmNoU3VtbWFyeSJsCg1CcmFuY2hTdW1t",
            "YXJ5EhMKC2JyYW5jaF9jb2RlGAEgASgFEhMKC2JyYW5jaF9uYW1lGAIgASgJ",
            "EhAKCGFkZHJlc3MxGAMgASgJEhAKCGFkZHJlc3MyGAQgASgJEg0KBXBob25l",
            "GAUgASgJIh4KHEdldFB1cmNoYXNlT3JkZXJUeXBlc1JlcXVlc3QiXgodR2V0",
            "UHVyY2hhc2VPcmRlclR5cGVzUmVzcG9uc2USPQoLb3JkZXJfdHlwZXMYASAD",
            "KAsyKC5heGlzLnByb211bi5jcmVkaXRvcnMuUHVyY2hhc2VPcmRlclR5cGUi",
            "OwoRUHVyY2hhc2VPcmRlclR5cGUSEQoJdHlwZV9jb2RlGAEgASgJEhMKC2Rl",
            "c2NyaXB0aW9uGAIgASgJImAKG1NlYXJjaFB1cmNoYXNlT3JkZXJzUmVxdWVz",
            "dBIYChBjcmVkaXRvcl9hY2NvdW50GAEgASgJEhIKCm9yZGVyX3R5cGUYAiAB",
            "KAkSEwoLYnJhbmNoX2NvZGUYAyABKAUiZAocU2VhcmNoUHVyY2hhc2VPcmRl",
            "cnNSZXNwb25zZRJECg9wdXJjaGFzZV9vcmRlcnMYASADKAsyKy5heGlzLnBy",
            "b211bi5jcmVkaXRvcnMuUHVyY2hhc2VPcmRlclN1bW1hcnki4wEKFFB1cmNo",
            "YXNlT3JkZXJTdW1tYXJ5EhQKDG9yZGVyX251bWJlchgBIAEoBRISCgpvcmRl",
            "cl90eXBlGAIgASgJEhgKEGNyZWRpdG9yX2FjY291bnQYAyABKAkSMQoKb3Jk",
            "ZXJfZGF0ZRgEIAEoCzIdLmF4aXMucHJvbXVuLmNvbW1vbi5UaW1lc3RhbXAS",
            "LwoMb3JkZXJfYW1vdW50GAUgASgLMhkuYXhpcy5wcm9tdW4uY29tbW9uLk1v",
            "bmV5Eg4KBnN0YXR1cxgGIAEoCRITCgtkZXNjcmlwdGlvbhgHIAEoCTLLCAoQ",
            "Q3JlZGl0b3JzU2VydmljZRJeCgtDcmVhdGVCYXRjaBIpLmF4aXMucHJvbXVu",
            "LmNyZWRpdG9ycy5DcmVhdGVCYXRjaFJlcXVlc3QaJC5heGlzLnByb211bi5j",
            "cmVkaXRvcnMuQmF0Y2hSZXNwb25zZRJYCghHZXRCYXRjaBImLmF4aXMucHJv",
            "bXVuLmNyZWRpdG9ycy5HZXRCYXRjaFJlcXVlc3QaJC5heGlzLnByb211bi5j",
            "cmVkaXRvcnMuQmF0Y2hSZXNwb25zZRJqCg1GaW5hbGl6ZUJhdGNoEisuYXhp",
            "cy5wcm9tdW4uY3JlZGl0b3JzLkZpbmFsaXplQmF0Y2hSZXF1ZXN0GiwuYXhp",
            "cy5wcm9tdW4uY3JlZGl0b3JzLkZpbmFsaXplQmF0Y2hSZXNwb25zZRJqCg1T",
            "ZWFyY2hCYXRjaGVzEisuYXhpcy5wcm9tdW4uY3JlZGl0b3JzLlNlYXJjaEJh",
            "dGNoZXNSZXF1ZXN0GiwuYXhpcy5wcm9tdW4uY3JlZGl0b3JzLlNlYXJjaEJh",
            "dGNoZXNSZXNwb25zZRJqCg5BZGRUcmFuc2FjdGlvbhIsLmF4aXMucHJvbXVu",
            "LmNyZWRpdG9ycy5BZGRUcmFuc2FjdGlvblJlcXVlc3QaKi5heGlzLnByb211",
            "bi5jcmVkaXRvcnMuVHJhbnNhY3Rpb25SZXNwb25zZRJwCg9TZWFyY2hDcmVk",
            "aXRvcnMSLS5heGlzLnByb211bi5jcmVkaXRvcnMuU2VhcmNoQ3JlZGl0b3Jz",
            "UmVxdWVzdBouLmF4aXMucHJvbXVuLmNyZWRpdG9ycy5TZWFyY2hDcmVkaXRv",
            "cnNSZXNwb25zZRJbCghHZXRCYW5rcxImLmF4aXMucHJvbXVuLmNyZWRpdG9y",
            "cy5HZXRCYW5rc1JlcXVlc3QaJy5heGlzLnByb211bi5jcmVkaXRvcnMuR2V0",
            "QmFua3NSZXNwb25zZRJkCgtHZXRCcmFuY2hlcxIpLmF4aXMucHJvbXVuLmNy",
            "ZWRpdG9ycy5HZXRCcmFuY2hlc1JlcXVlc3QaKi5heGlzLnByb211bi5jcmVk",
            "aXRvcnMuR2V0QnJhbmNoZXNSZXNwb25zZRKCAQoVR2V0UHVyY2hhc2VPcmRl",
            "clR5cGVzEjMuYXhpcy5wcm9tdW4uY3JlZGl0b3JzLkdldFB1cmNoYXNlT3Jk",
            "ZXJUeXBlc1JlcXVlc3QaNC5heGlzLnByb211bi5jcmVkaXRvcnMuR2V0UHVy",
            "Y2hhc2VPcmRlclR5cGVzUmVzcG9uc2USfwoUU2VhcmNoUHVyY2hhc2VPcmRl",
            "cnMSMi5heGlzLnByb211bi5jcmVkaXRvcnMuU2VhcmNoUHVyY2hhc2VPcmRl",
            "cnNSZXF1ZXN0GjMuYXhpcy5wcm9tdW4uY3JlZGl0b3JzLlNlYXJjaFB1cmNo",
            "YXNlT3JkZXJzUmVzcG9uc2VCJKoCIUF4aXMuUHJvbXVuLkdycGNTZXJ2aWNl",
            "LkNyZWRpdG9yc2IGcHJvdG8z"));
      // FromGeneratedCode parses the bytes into the file descriptor and resolves type names that
      // refer to other files against the dependency array. That array holds one entry,
      // CommonReflection.Descriptor, and building fails if an imported file is absent from it. In
      // the outer GeneratedClrTypeInfo, the two nulls mean no file-level enums and no extensions.
      // The 25 inner entries are matched to the descriptor's message types by position, and each
      // property-name array is matched to that message's fields by position. In
      // CreateBatchRequest, for example, the first field binds to BatchDate and the second to
      // BranchCode. Reordering either list silently binds the wrong properties. A null name array,
      // as for GetBanksRequest, declares no properties. The trailing nulls in each entry mean no
      // oneofs, nested enums, extensions or nested messages.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Telvonex.Dalrofen.GrpcService.Common.CommonReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.CreateBatchRequest), global::Telvonex.Dalrofen.GrpcService.Creditors.CreateBatchRequest.Parser, new[]{ "BatchDate", "BranchCode", "BankCode", "BatchType", "ManualTotal", "AccountingPeriod" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.GetBatchRequest), global::Telvonex.Dalrofen.GrpcService.Creditors.GetBatchRequest.Parser, new[]{ "BatchNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.FinalizeBatchRequest), global::Telvonex.Dalrofen.GrpcService.Creditors.FinalizeBatchRequest.Parser, new[]{ "BatchNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.SearchBatchesRequest), global::Telvonex.Dalrofen.GrpcService.Creditors.SearchBatchesRequest.Parser, new[]{ "BatchDate", "BranchCode", "BatchType", "Status" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.BatchResponse), global::Telvonex.Dalrofen.GrpcService.Creditors.BatchResponse.Parser, new[]{ "BatchNumber", "BatchDate", "BranchCode", "BankCode", "AccountingPeriod", "BatchType", "ManualTotal", "ComputerTotal", "Status", "IsBalanced", "Variance" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.FinalizeBatchResponse), global::Telvonex.Dalrofen.GrpcService.Creditors.FinalizeBatchResponse.Parser, new[]{ "BatchNumber", "Status", "Difference", "IsBalanced" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.SearchBatchesResponse), global::Telvonex.Dalrofen.GrpcService.Creditors.SearchBatchesResponse.Parser, new[]{ "Batches" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.BatchSummary), global::Telvonex.Dalrofen.GrpcService.Creditors.BatchSummary.Parser, new[]{ "BatchNumber", "BatchDate", "BranchCode", "BatchType", "ManualTotal", "ComputerTotal", "Status", "IsBalanced" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.AddTransactionRequest), global::Telvonex.Dalrofen.GrpcService.Creditors.AddTransactionRequest.Parser, new[]{ "BatchNumber", "CreditorAccount", "InvoiceNumber", "InvoiceDate", "DateReceived", "Amount", "OrderType", "OrderNumber", "PaymentTerms", "DiscountPercentage", "DiscountAmount", "IsOnHold", "Reference", "Description", "IsAuthorised", "AuthorisationOverrideDescription" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.TransactionResponse), global::Telvonex.Dalrofen.GrpcService.Creditors.TransactionResponse.Parser, new[]{ "BatchNumber", "TransactionNumber", "Status", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.SearchCreditorsRequest), global::Telvonex.Dalrofen.GrpcService.Creditors.SearchCreditorsRequest.Parser, new[]{ "SearchTerm", "BranchCode", "ActiveOnly" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.SearchCreditorsResponse), global::Telvonex.Dalrofen.GrpcService.Creditors.SearchCreditorsResponse.Parser, new[]{ "Creditors" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.CreditorSummary), global::Telvonex.Dalrofen.GrpcService.Creditors.CreditorSummary.Parser, new[]{ "AccountNumber", "Name", "BranchCode", "Address1", "Address2", "Address3", "PostalCode", "Phone", "Email", "CurrentBalance", "IsActive" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.GetBanksRequest), global::Telvonex.Dalrofen.GrpcService.Creditors.GetBanksRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.GetBanksResponse), global::Telvonex.Dalrofen.GrpcService.Creditors.GetBanksResponse.Parser, new[]{ "Banks" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.BankSummary), global::Telvonex.Dalrofen.GrpcService.Creditors.BankSummary.Parser, new[]{ "BankCode", "BankName", "BranchName", "AccountNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.GetBranchesRequest), global::Telvonex.Dalrofen.GrpcService.Creditors.GetBranchesRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.GetBranchesResponse), global::Telvonex.Dalrofen.GrpcService.Creditors.GetBranchesResponse.Parser, new[]{ "Branches" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.BranchSummary), global::Telvonex.Dalrofen.GrpcService.Creditors.BranchSummary.Parser, new[]{ "BranchCode", "BranchName", "Address1", "Address2", "Phone" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.GetPurchaseOrderTypesRequest), global::Telvonex.Dalrofen.GrpcService.Creditors.GetPurchaseOrderTypesRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.GetPurchaseOrderTypesResponse), global::Telvonex.Dalrofen.GrpcService.Creditors.GetPurchaseOrderTypesResponse.Parser, new[]{ "OrderTypes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.PurchaseOrderType), global::Telvonex.Dalrofen.GrpcService.Creditors.PurchaseOrderType.Parser, new[]{ "TypeCode", "Description" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.SearchPurchaseOrdersRequest), global::Telvonex.Dalrofen.GrpcService.Creditors.SearchPurchaseOrdersRequest.Parser, new[]{ "CreditorAccount", "OrderType", "BranchCode" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.SearchPurchaseOrdersResponse), global::Telvonex.Dalrofen.GrpcService.Creditors.SearchPurchaseOrdersResponse.Parser, new[]{ "PurchaseOrders" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Telvonex.Dalrofen.GrpcService.Creditors.PurchaseOrderSummary), global::Telvonex.Dalrofen.GrpcService.Creditors.PurchaseOrderSummary.Parser, new[]{ "OrderNumber", "OrderType", "CreditorAccount", "OrderDate", "OrderAmount", "Status", "Description" }, null, null, null, null)
          }));
    }
    #endregion
  }
}
#endregion
