/*
 * Defines two protocol buffer message classes for the debtors gRPC client. One is an invoice
 * header with identifiers, two dates, three money amounts and a status. The other is a request
 * that carries only an account number. Field values sit in private backing fields that default to
 * an empty string or null. The Google.Protobuf runtime serializes through WriteTo and
 * MergeFrom(CodedInputStream), which pass control to InternalWriteTo and InternalMergeFrom.
 * CalculateSize must test exactly the same conditions as InternalWriteTo, or the length prefixes
 * written for enclosing messages will not match the bytes that follow. Fields the class does not
 * recognise are kept in _unknownFields and written back out unchanged.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Telvonex.Dalrofen.GrpcService.Debtors {

  #region Messages
  /// <summary>
  /// Invoice header record with financial totals
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class InvoiceResponse : pb::IMessage<InvoiceResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One shared parser for all callers; its factory lambda builds a fresh, empty InvoiceResponse
    /// for each parse, so parsed instances never share state.
    /// </summary>
    private static readonly pb::MessageParser<InvoiceResponse> _parser = new pb::MessageParser<InvoiceResponse>(() => new InvoiceResponse());
    /// <summary>
    /// Holds wire fields whose tags match no known case in InternalMergeFrom; stays null until the
    /// first such field arrives, and every method that touches it tests for null first.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public static pb::MessageParser<InvoiceResponse> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public static pbr::MessageDescriptor Descriptor {
      // Links this class to entry 15 (zero-based) in the message list of the Debtors file
      // descriptor, so the index must follow the order of messages in that descriptor.
      get { return global::Telvonex.Dalrofen.GrpcService.Debtors.DebtorsReflection.Descriptor.MessageTypes[15]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public InvoiceResponse() {
      OnConstruction();
    }

    /// <summary>
    /// Optional hook that the parameterless constructor calls, and through it the copy constructor;
    /// if no other part of the partial class implements it, the call is removed.
    /// </summary>
    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public InvoiceResponse(InvoiceResponse other) : this() {
      // Strings are immutable, so sharing the reference is enough here; the nested message fields
      // below are cloned instead, so later edits to the copy cannot reach the original.
      invoiceId_ = other.invoiceId_;
      // A null field in the source stays null in the copy, which keeps "absent" distinct from
      // "present but empty".
      accountNumber_ = other.accountNumber_ != null ? other.accountNumber_.Clone() : null;
      accountName_ = other.accountName_;
      invoiceDate_ = other.invoiceDate_ != null ? other.invoiceDate_.Clone() : null;
      dueDate_ = other.dueDate_ != null ? other.dueDate_.Clone() : null;
      invoiceReference_ = other.invoiceReference_;
      totalAmount_ = other.totalAmount_ != null ? other.totalAmount_.Clone() : null;
      vatAmount_ = other.vatAmount_ != null ? other.vatAmount_.Clone() : null;
      grandTotal_ = other.grandTotal_ != null ? other.grandTotal_.Clone() : null;
      status_ = other.status_;
      // Copies the unrecognised fields as well, so a clone writes out the same bytes as its
      // source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public InvoiceResponse Clone() {
      return new InvoiceResponse(this);
    }

    /// <summary>Field number for the "InvoiceId" field.</summary>
    public const int InvoiceIdFieldNumber = 1;
    /// <summary>
    /// Empty string is the proto3 default and means "not set": InternalWriteTo and CalculateSize
    /// skip the field whenever it is empty.
    /// </summary>
    private string invoiceId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public string InvoiceId {
      get { return invoiceId_; }
      set {
        // The string setters reject null, so the getters never return null; to clear a string
        // field, assign "" instead.
        invoiceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "AccountNumber" field.</summary>
    public const int AccountNumberFieldNumber = 2;
    /// <summary>
    /// For message-typed fields, null means the field is absent; a non-null but empty instance is
    /// still written as a tag with a zero length.
    /// </summary>
    private global::Telvonex.Dalrofen.GrpcService.Common.NullableDecimal accountNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public global::Telvonex.Dalrofen.GrpcService.Common.NullableDecimal AccountNumber {
      get { return accountNumber_; }
      set {
        // Message setters accept null with no check, so assigning null is how such a field is
        // cleared.
        accountNumber_ = value;
      }
    }

    /// <summary>Field number for the "AccountName" field.</summary>
    public const int AccountNameFieldNumber = 3;
    private string accountName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public string AccountName {
      get { return accountName_; }
      set {
        accountName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "InvoiceDate" field.</summary>
    public const int InvoiceDateFieldNumber = 4;
    private global::Telvonex.Dalrofen.GrpcService.Common.Timestamp invoiceDate_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public global::Telvonex.Dalrofen.GrpcService.Common.Timestamp InvoiceDate {
      get { return invoiceDate_; }
      set {
        invoiceDate_ = value;
      }
    }

    /// <summary>Field number for the "DueDate" field.</summary>
    public const int DueDateFieldNumber = 5;
    private global::Telvonex.Dalrofen.GrpcService.Common.Timestamp dueDate_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public global::Telvonex.Dalrofen.GrpcService.Common.Timestamp DueDate {
      get { return dueDate_; }
      set {
        dueDate_ = value;
      }
    }

    /// <summary>Field number for the "InvoiceReference" field.</summary>
    public const int InvoiceReferenceFieldNumber = 6;
    private string invoiceReference_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public string InvoiceReference {
      get { return invoiceReference_; }
      set {
        invoiceReference_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "TotalAmount" field.</summary>
    public const int TotalAmountFieldNumber = 10;
    /// <summary>
    /// The three Money fields use field numbers 10, 11 and 12, so each tag is (number &lt;&lt; 3) |
    /// 2, giving 82, 90 and 98, which InternalWriteTo and InternalMergeFrom hard-code.
    /// </summary>
    private global::Telvonex.Dalrofen.GrpcService.Common.Money totalAmount_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public global::Telvonex.Dalrofen.GrpcService.Common.Money TotalAmount {
      get { return totalAmount_; }
      set {
        totalAmount_ = value;
      }
    }

    /// <summary>Field number for the "VatAmount" field.</summary>
    public const int VatAmountFieldNumber = 11;
    private global::Telvonex.Dalrofen.GrpcService.Common.Money vatAmount_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public global::Telvonex.Dalrofen.GrpcService.Common.Money VatAmount {
      get { return vatAmount_; }
      set {
        vatAmount_ = value;
      }
    }

    /// <summary>Field number for the "GrandTotal" field.</summary>
    public const int GrandTotalFieldNumber = 12;
    private global::Telvonex.Dalrofen.GrpcService.Common.Money grandTotal_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public global::Telvonex.Dalrofen.GrpcService.Common.Money GrandTotal {
      get { return grandTotal_; }
      set {
        grandTotal_ = value;
      }
    }

    /// <summary>Field number for the "Status" field.</summary>
    public const int StatusFieldNumber = 20;
    /// <summary>
    /// Field number 20 gives tag 20 &lt;&lt; 3 | 2 = 162. That value is above 127, so it takes two
    /// varint bytes on the wire, and the Status branches below write and count a two-byte tag.
    /// </summary>
    private string status_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public string Status {
      get { return status_; }
      set {
        status_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public override bool Equals(object other) {
      return Equals(other as InvoiceResponse);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public bool Equals(InvoiceResponse other) {
      // A null argument never matches, and the next check lets an instance match itself without
      // walking its fields.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (InvoiceId != other.InvoiceId) return false;
      // object.Equals treats two nulls as equal and a null against a non-null as unequal before it
      // calls the nested message's own Equals.
      if (!object.Equals(AccountNumber, other.AccountNumber)) return false;
      if (AccountName != other.AccountName) return false;
      if (!object.Equals(InvoiceDate, other.InvoiceDate)) return false;
      if (!object.Equals(DueDate, other.DueDate)) return false;
      if (InvoiceReference != other.InvoiceReference) return false;
      if (!object.Equals(TotalAmount, other.TotalAmount)) return false;
      if (!object.Equals(VatAmount, other.VatAmount)) return false;
      if (!object.Equals(GrandTotal, other.GrandTotal)) return false;
      if (Status != other.Status) return false;
      // Unknown fields take part in equality, so two invoices with the same known values but
      // different extra wire data compare unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public override int GetHashCode() {
      // Starts from 1 and XORs in the hash of each field that holds a non-default value; fields at
      // their default add nothing, so unset and default values hash the same, as Equals requires.
      int hash = 1;
      // Each check here mirrors the presence test in InternalWriteTo: empty strings and null
      // messages are skipped.
      if (InvoiceId.Length != 0) hash ^= InvoiceId.GetHashCode();
      if (accountNumber_ != null) hash ^= AccountNumber.GetHashCode();
      if (AccountName.Length != 0) hash ^= AccountName.GetHashCode();
      if (invoiceDate_ != null) hash ^= InvoiceDate.GetHashCode();
      if (dueDate_ != null) hash ^= DueDate.GetHashCode();
      if (InvoiceReference.Length != 0) hash ^= InvoiceReference.GetHashCode();
      if (totalAmount_ != null) hash ^= TotalAmount.GetHashCode();
      if (vatAmount_ != null) hash ^= VatAmount.GetHashCode();
      if (grandTotal_ != null) hash ^= GrandTotal.GetHashCode();
      if (Status.Length != 0) hash ^= Status.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands the message to the runtime, which calls back into InternalWriteTo below.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in ascending field-number order. A field is written only if it is a
      // non-empty string or a non-null message, so an empty InvoiceId and an unset one produce the
      // same bytes.
      if (InvoiceId.Length != 0) {
        // Tag 10 is field 1 shifted left by three bits with wire type 2 (length-delimited): 1 << 3
        // | 2 = 10.
        output.WriteRawTag(10);
        output.WriteString(InvoiceId);
      }
      if (accountNumber_ != null) {
        // Writes a length prefix and then the nested message's bytes; the runtime gets that length
        // from the nested message's CalculateSize.
        output.WriteRawTag(18);
        output.WriteMessage(AccountNumber);
      }
      if (AccountName.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(AccountName);
      }
      if (invoiceDate_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(InvoiceDate);
      }
      if (dueDate_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(DueDate);
      }
      if (InvoiceReference.Length != 0) {
        output.WriteRawTag(50);
        output.WriteString(InvoiceReference);
      }
      if (totalAmount_ != null) {
        // 82 = 10 << 3 | 2, the tag for TotalAmount, field 10.
        output.WriteRawTag(82);
        output.WriteMessage(TotalAmount);
      }
      if (vatAmount_ != null) {
        output.WriteRawTag(90);
        output.WriteMessage(VatAmount);
      }
      if (grandTotal_ != null) {
        output.WriteRawTag(98);
        output.WriteMessage(GrandTotal);
      }
      if (Status.Length != 0) {
        // Writes 162 as a varint: low seven bits 34 with the continuation bit set gives byte 162,
        // then byte 1 for the next 128. That is 34 + 1 × 128 = 162.
        output.WriteRawTag(162, 1);
        output.WriteString(Status);
      }
      // Unknown fields go last, after all known fields, in the order they were read.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public int CalculateSize() {
      // Adds tag bytes plus each field's encoded size, using the same presence tests as
      // InternalWriteTo.
      int size = 0;
      if (InvoiceId.Length != 0) {
        // One byte for tag 10 plus the string size, which includes its own length prefix. For
        // example, "INV1" gives 1 + (1 + 4) = 6 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(InvoiceId);
      }
      if (accountNumber_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AccountNumber);
      }
      if (AccountName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(AccountName);
      }
      if (invoiceDate_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(InvoiceDate);
      }
      if (dueDate_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(DueDate);
      }
      if (InvoiceReference.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(InvoiceReference);
      }
      if (totalAmount_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(TotalAmount);
      }
      if (vatAmount_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(VatAmount);
      }
      if (grandTotal_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(GrandTotal);
      }
      if (Status.Length != 0) {
        // Counts 2 rather than 1 because the Status tag, 162, takes two varint bytes.
        size += 2 + pb::CodedOutputStream.ComputeStringSize(Status);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public void MergeFrom(InvoiceResponse other) {
      // Merging from null does nothing and does not throw.
      if (other == null) {
        return;
      }
      // A string is copied only when the source's value is non-empty, so merging cannot reset a
      // string field to "" here; a non-empty source value overwrites the current one.
      if (other.InvoiceId.Length != 0) {
        InvoiceId = other.InvoiceId;
      }
      // A nested message is merged field by field rather than replaced. An empty instance is
      // created first when this side has none, so values already set here survive unless the
      // source overrides them.
      if (other.accountNumber_ != null) {
        if (accountNumber_ == null) {
          AccountNumber = new global::Telvonex.Dalrofen.GrpcService.Common.NullableDecimal();
        }
        // This recursive MergeFrom follows the same rules for the nested type's own fields.
        AccountNumber.MergeFrom(other.AccountNumber);
      }
      if (other.AccountName.Length != 0) {
        AccountName = other.AccountName;
      }
      if (other.invoiceDate_ != null) {
        if (invoiceDate_ == null) {
          InvoiceDate = new global::Telvonex.Dalrofen.GrpcService.Common.Timestamp();
        }
        InvoiceDate.MergeFrom(other.InvoiceDate);
      }
      if (other.dueDate_ != null) {
        if (dueDate_ == null) {
          DueDate = new global::Telvonex.Dalrofen.GrpcService.Common.Timestamp();
        }
        DueDate.MergeFrom(other.DueDate);
      }
      if (other.InvoiceReference.Length != 0) {
        InvoiceReference = other.InvoiceReference;
      }
      if (other.totalAmount_ != null) {
        if (totalAmount_ == null) {
          TotalAmount = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
        }
        TotalAmount.MergeFrom(other.TotalAmount);
      }
      if (other.vatAmount_ != null) {
        if (vatAmount_ == null) {
          VatAmount = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
        }
        VatAmount.MergeFrom(other.VatAmount);
      }
      if (other.grandTotal_ != null) {
        if (grandTotal_ == null) {
          GrandTotal = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
        }
        GrandTotal.MergeFrom(other.GrandTotal);
      }
      if (other.Status.Length != 0) {
        Status = other.Status;
      }
      // Combines both sets of unrecognised fields, so extra data from either message is kept.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public void MergeFrom(pb::CodedInputStream input) {
      // The runtime sets up a parse context and calls back into InternalMergeFrom below; fields
      // already set on this instance are merged into rather than cleared.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, or at the end of the current nested message's
      // length, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch (tag) {
          default:
            // Any tag not listed below, including a known field number with an unexpected wire
            // type, is stored in _unknownFields and not dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // When a string field appears more than once, the last value read wins.
          case 10: {
            InvoiceId = input.ReadString();
            break;
          }
          case 18: {
            // When a message field appears more than once, later copies merge into the same
            // instance instead of replacing it, matching MergeFrom(InvoiceResponse).
            if (accountNumber_ == null) {
              AccountNumber = new global::Telvonex.Dalrofen.GrpcService.Common.NullableDecimal();
            }
            // Reads a length prefix and then parses that many bytes into the nested message.
            input.ReadMessage(AccountNumber);
            break;
          }
          case 26: {
            AccountName = input.ReadString();
            break;
          }
          case 34: {
            if (invoiceDate_ == null) {
              InvoiceDate = new global::Telvonex.Dalrofen.GrpcService.Common.Timestamp();
            }
            input.ReadMessage(InvoiceDate);
            break;
          }
          case 42: {
            if (dueDate_ == null) {
              DueDate = new global::Telvonex.Dalrofen.GrpcService.Common.Timestamp();
            }
            input.ReadMessage(DueDate);
            break;
          }
          case 50: {
            InvoiceReference = input.ReadString();
            break;
          }
          case 82: {
            if (totalAmount_ == null) {
              TotalAmount = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
            }
            input.ReadMessage(TotalAmount);
            break;
          }
          case 90: {
            if (vatAmount_ == null) {
              VatAmount = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
            }
            input.ReadMessage(VatAmount);
            break;
          }
          case 98: {
            if (grandTotal_ == null) {
              GrandTotal = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
            }
            input.ReadMessage(GrandTotal);
            break;
          }
          // The switch compares the decoded tag value, so the two wire bytes 162 and 1 arrive here
          // as the single number 162.
          case 162: {
            Status = input.ReadString();
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Request for consumer/account details
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class GetConsumerRequest : pb::IMessage<GetConsumerRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory builds a fresh, empty GetConsumerRequest for each parse.
    /// </summary>
    private static readonly pb::MessageParser<GetConsumerRequest> _parser = new pb::MessageParser<GetConsumerRequest>(() => new GetConsumerRequest());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public static pb::MessageParser<GetConsumerRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public static pbr::MessageDescriptor Descriptor {
      // Links this class to entry 16 (zero-based) of the Debtors file descriptor's message list,
      // the entry after InvoiceResponse.
      get { return global::Telvonex.Dalrofen.GrpcService.Debtors.DebtorsReflection.Descriptor.MessageTypes[16]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public GetConsumerRequest() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public GetConsumerRequest(GetConsumerRequest other) : this() {
      // A deep copy of the single nested field plus any unrecognised fields; a null account number
      // stays null.
      accountNumber_ = other.accountNumber_ != null ? other.accountNumber_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public GetConsumerRequest Clone() {
      return new GetConsumerRequest(this);
    }

    /// <summary>Field number for the "AccountNumber" field.</summary>
    public const int AccountNumberFieldNumber = 1;
    /// <summary>
    /// The only field of this request, using field number 1. A null value means no account number
    /// was given, and nothing but unknown fields is then written.
    /// </summary>
    private global::Telvonex.Dalrofen.GrpcService.Common.NullableDecimal accountNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public global::Telvonex.Dalrofen.GrpcService.Common.NullableDecimal AccountNumber {
      get { return accountNumber_; }
      set {
        accountNumber_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public override bool Equals(object other) {
      return Equals(other as GetConsumerRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public bool Equals(GetConsumerRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The request's identity is the account number together with any unknown fields; two
      // requests that both lack an account number are equal.
      if (!object.Equals(AccountNumber, other.AccountNumber)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public override int GetHashCode() {
      int hash = 1;
      // A request with no account number and no unknown fields hashes to 1.
      if (accountNumber_ != null) hash ^= AccountNumber.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 10 here is field 1 with wire type 2, the same value InvoiceResponse uses for its
      // InvoiceId, because tags depend only on field number and wire type.
      if (accountNumber_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(AccountNumber);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public int CalculateSize() {
      int size = 0;
      // Must use the same null test as InternalWriteTo so a caller's length prefix matches what is
      // written: 1 tag byte plus the nested message's length-prefixed size.
      if (accountNumber_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AccountNumber);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public void MergeFrom(GetConsumerRequest other) {
      if (other == null) {
        return;
      }
      // Merges the source account number into the existing one, creating an empty instance first
      // if needed, rather than swapping references.
      if (other.accountNumber_ != null) {
        if (accountNumber_ == null) {
          AccountNumber = new global::Telvonex.Dalrofen.GrpcService.Common.NullableDecimal();
        }
        AccountNumber.MergeFrom(other.AccountNumber);
      }
      // Keeps unrecognised fields from both requests.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Reads tags until the end of input; any end-group tag returns early.
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch (tag) {
          default:
            // Any tag other than 10 is kept as an unknown field.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // Tag 10 is field 1, length-delimited, which is the encoded NullableDecimal account
          // number.
          case 10: {
            if (accountNumber_ == null) {
              AccountNumber = new global::Telvonex.Dalrofen.GrpcService.Common.NullableDecimal();
            }
            // Parses the nested bytes into the account number; a repeated field 1 merges into the
            // same instance.
            input.ReadMessage(AccountNumber);
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
