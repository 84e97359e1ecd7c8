/*
 * Defines three protobuf request messages for the creditors service: one carries the fields for
 * creating a batch (date, branch code, bank code, type, manual total, accounting period), and two
 * carry only a batch number, for fetching and for finalizing. The three classes follow one
 * pattern: a shared static parser, a descriptor looked up by position, a deep-copy constructor,
 * and value equality. Serialization runs through paired size, write and read methods over the
 * protobuf wire format. Tags the reader does not recognise go into a per-instance unknown-field
 * set, which is written back out so those fields round-trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Telvonex.Dalrofen.GrpcService.Creditors;

#region Messages
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed partial class CreateBatchRequest : pb::IMessage<CreateBatchRequest>
    , pb::IBufferMessage
{
  /// <summary>
  /// Parser.ParseFrom builds an empty instance with this factory and then merges the input bytes
  /// into it, so the parser produces a new message on each call.
  /// </summary>
  private static readonly pb::MessageParser<CreateBatchRequest> _parser = new pb::MessageParser<CreateBatchRequest>(() => new CreateBatchRequest());
  /// <summary>
  /// Stays null until an unrecognised tag is read or merged in, which is why every write, size,
  /// equality and hash path checks it for null first.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;
  public static pb::MessageParser<CreateBatchRequest> Parser { get { return _parser; } }

  public static pbr::MessageDescriptor Descriptor {
    // Position 0 among the message types of the creditors file descriptor; reflection and JSON
    // formatting depend on this index pointing at the matching message.
    get { return global::Telvonex.Dalrofen.GrpcService.Creditors.CreditorsReflection.Descriptor.MessageTypes[0]; }
  }

  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  public CreateBatchRequest() {
    OnConstruction();
  }

  /// <summary>
  /// A hook for other parts of this partial class; if none implements it, the constructor call does
  /// nothing.
  /// </summary>
  partial void OnConstruction();

  /// <summary>
  /// Nested messages are cloned so the copy shares no mutable state with the source, while ints and
  /// the immutable string are copied directly.
  /// </summary>
  public CreateBatchRequest(CreateBatchRequest other) : this() {
    batchDate_ = other.batchDate_ != null ? other.batchDate_.Clone() : null;
    branchCode_ = other.branchCode_;
    bankCode_ = other.bankCode_;
    batchType_ = other.batchType_;
    manualTotal_ = other.manualTotal_ != null ? other.manualTotal_.Clone() : null;
    accountingPeriod_ = other.accountingPeriod_;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  public CreateBatchRequest Clone() {
    return new CreateBatchRequest(this);
  }

  /// <summary>Field number for the "batch_date" field.</summary>
  public const int BatchDateFieldNumber = 1;
  private global::Telvonex.Dalrofen.GrpcService.Common.Timestamp batchDate_;
  public global::Telvonex.Dalrofen.GrpcService.Common.Timestamp BatchDate {
    get { return batchDate_; }
    set {
      batchDate_ = value;
    }
  }

  /// <summary>Field number for the "branch_code" field.</summary>
  public const int BranchCodeFieldNumber = 2;
  private int branchCode_;
  public int BranchCode {
    get { return branchCode_; }
    set {
      branchCode_ = value;
    }
  }

  /// <summary>Field number for the "bank_code" field.</summary>
  public const int BankCodeFieldNumber = 3;
  private int bankCode_;
  public int BankCode {
    get { return bankCode_; }
    set {
      bankCode_ = value;
    }
  }

  /// <summary>Field number for the "batch_type" field.</summary>
  public const int BatchTypeFieldNumber = 4;
  private string batchType_ = "";
  public string BatchType {
    get { return batchType_; }
    set {
      // Null is rejected with an exception, so BatchType is never null and the Length checks
      // elsewhere cannot throw; the empty string stands for "not set".
      batchType_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "manual_total" field.</summary>
  public const int ManualTotalFieldNumber = 5;
  private global::Telvonex.Dalrofen.GrpcService.Common.Money manualTotal_;
  public global::Telvonex.Dalrofen.GrpcService.Common.Money ManualTotal {
    get { return manualTotal_; }
    set {
      manualTotal_ = value;
    }
  }

  /// <summary>Field number for the "accounting_period" field.</summary>
  public const int AccountingPeriodFieldNumber = 6;
  private int accountingPeriod_;
  public int AccountingPeriod {
    get { return accountingPeriod_; }
    set {
      accountingPeriod_ = value;
    }
  }

  public override bool Equals(object other) {
    return Equals(other as CreateBatchRequest);
  }

  /// <summary>
  /// object.Equals handles a null on either side for the nested messages, so two requests that both
  /// lack a BatchDate compare equal; unknown fields take part in the comparison as well.
  /// </summary>
  public bool Equals(CreateBatchRequest other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (!object.Equals(BatchDate, other.BatchDate)) return false;
    if (BranchCode != other.BranchCode) return false;
    if (BankCode != other.BankCode) return false;
    if (BatchType != other.BatchType) return false;
    if (!object.Equals(ManualTotal, other.ManualTotal)) return false;
    if (AccountingPeriod != other.AccountingPeriod) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  public override int GetHashCode() {
    // Fields at their default value are skipped, which keeps the hash consistent with Equals for
    // requests that differ only in unset fields.
    int hash = 1;
    if (batchDate_ != null) hash ^= BatchDate.GetHashCode();
    if (BranchCode != 0) hash ^= BranchCode.GetHashCode();
    if (BankCode != 0) hash ^= BankCode.GetHashCode();
    if (BatchType.Length != 0) hash ^= BatchType.GetHashCode();
    if (manualTotal_ != null) hash ^= ManualTotal.GetHashCode();
    if (AccountingPeriod != 0) hash ^= AccountingPeriod.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  public void WriteTo(pb::CodedOutputStream output) {
    output.WriteRawMessage(this);
  }
  /// <summary>
  /// Each raw tag is (field number &lt;&lt; 3) | wire type: 10 is field 1 length-delimited, 16 is
  /// field 2 varint, 24 is field 3, 34 is field 4 string, 42 is field 5 message, and 48 is field 6
  /// varint; default values are omitted entirely.
  /// </summary>
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    if (batchDate_ != null) {
      output.WriteRawTag(10);
      output.WriteMessage(BatchDate);
    }
    if (BranchCode != 0) {
      output.WriteRawTag(16);
      output.WriteInt32(BranchCode);
    }
    if (BankCode != 0) {
      output.WriteRawTag(24);
      output.WriteInt32(BankCode);
    }
    if (BatchType.Length != 0) {
      output.WriteRawTag(34);
      output.WriteString(BatchType);
    }
    if (manualTotal_ != null) {
      output.WriteRawTag(42);
      output.WriteMessage(ManualTotal);
    }
    if (AccountingPeriod != 0) {
      output.WriteRawTag(48);
      output.WriteInt32(AccountingPeriod);
    }
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  public int CalculateSize() {
    // The result must equal the bytes InternalWriteTo emits, because the output buffer is sized
    // from it. Every tag here fits in one byte, hence the leading 1; for example, BranchCode 300
    // encodes as a 2-byte varint, giving 3 bytes, and a negative int32 takes 10 bytes.
    int size = 0;
    if (batchDate_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(BatchDate);
    }
    if (BranchCode != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(BranchCode);
    }
    if (BankCode != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(BankCode);
    }
    if (BatchType.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(BatchType);
    }
    if (manualTotal_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(ManualTotal);
    }
    if (AccountingPeriod != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(AccountingPeriod);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  /// <summary>
  /// Non-default scalars and strings in other overwrite this instance, while nested messages are
  /// merged field by field rather than replaced; for example, with BranchCode 5 here and 0 in
  /// other, BranchCode stays 5, so a merge can never clear a field.
  /// </summary>
  public void MergeFrom(CreateBatchRequest other) {
    if (other == null) {
      return;
    }
    if (other.batchDate_ != null) {
      if (batchDate_ == null) {
        BatchDate = new global::Telvonex.Dalrofen.GrpcService.Common.Timestamp();
      }
      BatchDate.MergeFrom(other.BatchDate);
    }
    if (other.BranchCode != 0) {
      BranchCode = other.BranchCode;
    }
    if (other.BankCode != 0) {
      BankCode = other.BankCode;
    }
    if (other.BatchType.Length != 0) {
      BatchType = other.BatchType;
    }
    if (other.manualTotal_ != null) {
      if (manualTotal_ == null) {
        ManualTotal = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
      }
      ManualTotal.MergeFrom(other.ManualTotal);
    }
    if (other.AccountingPeriod != 0) {
      AccountingPeriod = other.AccountingPeriod;
    }
    // Unknown fields from both sides are combined, not replaced, so nothing unrecognised is
    // dropped.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  public void MergeFrom(pb::CodedInputStream input) {
    input.ReadRawMessage(this);
  }
  /// <summary>
  /// Reads tags until the input is exhausted (ReadTag returns 0) and dispatches on the full tag
  /// value, so a known field number arriving with an unexpected wire type falls through to the
  /// unknown-field path.
  /// </summary>
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    while ((tag = input.ReadTag()) != 0) {
    if ((tag & 7) == 4) {
      // Abort on any end group tag.
      return;
    }
    switch(tag) {
        default:
          // Unrecognised tags are kept with their payload so WriteTo can emit them again
          // unchanged.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        // A repeated occurrence of field 1 merges into the existing Timestamp instead of replacing
        // it, which matches how protobuf combines concatenated messages.
        case 10: {
          if (batchDate_ == null) {
            BatchDate = new global::Telvonex.Dalrofen.GrpcService.Common.Timestamp();
          }
          input.ReadMessage(BatchDate);
          break;
        }
        case 16: {
          // For scalar fields the last occurrence on the wire wins.
          BranchCode = input.ReadInt32();
          break;
        }
        case 24: {
          BankCode = input.ReadInt32();
          break;
        }
        case 34: {
          BatchType = input.ReadString();
          break;
        }
        case 42: {
          if (manualTotal_ == null) {
            ManualTotal = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
          }
          input.ReadMessage(ManualTotal);
          break;
        }
        case 48: {
          AccountingPeriod = input.ReadInt32();
          break;
        }
      }
    }
  }
}

[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed partial class GetBatchRequest : pb::IMessage<GetBatchRequest>
    , pb::IBufferMessage
{
  private static readonly pb::MessageParser<GetBatchRequest> _parser = new pb::MessageParser<GetBatchRequest>(() => new GetBatchRequest());
  private pb::UnknownFieldSet _unknownFields;
  public static pb::MessageParser<GetBatchRequest> Parser { get { return _parser; } }

  public static pbr::MessageDescriptor Descriptor {
    // Position 1 among the file's message types.
    get { return global::Telvonex.Dalrofen.GrpcService.Creditors.CreditorsReflection.Descriptor.MessageTypes[1]; }
  }

  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  public GetBatchRequest() {
    OnConstruction();
  }

  partial void OnConstruction();

  /// <summary>
  /// Only one scalar field exists, so copying it and cloning the unknown fields makes a complete
  /// independent copy.
  /// </summary>
  public GetBatchRequest(GetBatchRequest other) : this() {
    batchNumber_ = other.batchNumber_;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  public GetBatchRequest Clone() {
    return new GetBatchRequest(this);
  }

  /// <summary>Field number for the "batch_number" field.</summary>
  public const int BatchNumberFieldNumber = 1;
  private int batchNumber_;
  public int BatchNumber {
    get { return batchNumber_; }
    set {
      batchNumber_ = value;
    }
  }

  public override bool Equals(object other) {
    return Equals(other as GetBatchRequest);
  }

  public bool Equals(GetBatchRequest other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // BatchNumber 0 is indistinguishable from "not set", both here and on the wire.
    if (BatchNumber != other.BatchNumber) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  public override int GetHashCode() {
    int hash = 1;
    if (BatchNumber != 0) hash ^= BatchNumber.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  public void WriteTo(pb::CodedOutputStream output) {
    output.WriteRawMessage(this);
  }
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    // Tag 8 is field 1 with varint wire type; a BatchNumber of 0 writes nothing, so an empty
    // request serializes to zero bytes.
    if (BatchNumber != 0) {
      output.WriteRawTag(8);
      output.WriteInt32(BatchNumber);
    }
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  public int CalculateSize() {
    int size = 0;
    if (BatchNumber != 0) {
      // For example, BatchNumber 1 gives 1 tag byte plus 1 varint byte, 2 in total; 200 needs 2
      // varint bytes, so 3 in total.
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(BatchNumber);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  public void MergeFrom(GetBatchRequest other) {
    if (other == null) {
      return;
    }
    // A zero BatchNumber in other leaves the current value untouched.
    if (other.BatchNumber != 0) {
      BatchNumber = other.BatchNumber;
    }
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  public void MergeFrom(pb::CodedInputStream input) {
    input.ReadRawMessage(this);
  }
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    while ((tag = input.ReadTag()) != 0) {
    if ((tag & 7) == 4) {
      // Abort on any end group tag.
      return;
    }
    switch(tag) {
        default:
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        // Each occurrence of tag 8 overwrites BatchNumber, so the last value on the wire is the
        // one kept.
        case 8: {
          BatchNumber = input.ReadInt32();
          break;
        }
      }
    }
  }
}

[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed partial class FinalizeBatchRequest : pb::IMessage<FinalizeBatchRequest>
    , pb::IBufferMessage
{
  private static readonly pb::MessageParser<FinalizeBatchRequest> _parser = new pb::MessageParser<FinalizeBatchRequest>(() => new FinalizeBatchRequest());
  private pb::UnknownFieldSet _unknownFields;
  public static pb::MessageParser<FinalizeBatchRequest> Parser { get { return _parser; } }

  public static pbr::MessageDescriptor Descriptor {
    // Position 2 among the file's message types; the wire layout is identical to GetBatchRequest,
    // so only this descriptor and the CLR type tell the two apart.
    get { return global::Telvonex.Dalrofen.GrpcService.Creditors.CreditorsReflection.Descriptor.MessageTypes[2]; }
  }

  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  public FinalizeBatchRequest() {
    OnConstruction();
  }

  partial void OnConstruction();

  /// <summary>
  /// Copies the single scalar and clones the unknown fields, giving an independent copy.
  /// </summary>
  public FinalizeBatchRequest(FinalizeBatchRequest other) : this() {
    batchNumber_ = other.batchNumber_;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  public FinalizeBatchRequest Clone() {
    return new FinalizeBatchRequest(this);
  }

  /// <summary>Field number for the "batch_number" field.</summary>
  public const int BatchNumberFieldNumber = 1;
  private int batchNumber_;
  public int BatchNumber {
    get { return batchNumber_; }
    set {
      batchNumber_ = value;
    }
  }

  public override bool Equals(object other) {
    return Equals(other as FinalizeBatchRequest);
  }

  public bool Equals(FinalizeBatchRequest other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // Instances of GetBatchRequest never compare equal to this type, even with the same
    // BatchNumber, because the cast in Equals(object) yields null.
    if (BatchNumber != other.BatchNumber) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  public override int GetHashCode() {
    int hash = 1;
    // Starts from 1 and XORs in only non-default parts, so a default instance hashes to 1 when it
    // has no unknown fields.
    if (BatchNumber != 0) hash ^= BatchNumber.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  public void WriteTo(pb::CodedOutputStream output) {
    output.WriteRawMessage(this);
  }
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    if (BatchNumber != 0) {
      // Field 1 as a varint under tag 8, skipped when zero.
      output.WriteRawTag(8);
      output.WriteInt32(BatchNumber);
    }
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  public int CalculateSize() {
    int size = 0;
    if (BatchNumber != 0) {
      // Sized the same way as in GetBatchRequest: one tag byte plus the varint length of
      // BatchNumber.
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(BatchNumber);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  public void MergeFrom(FinalizeBatchRequest other) {
    if (other == null) {
      return;
    }
    // Merging cannot reset BatchNumber to 0, because a zero in other is treated as absent.
    if (other.BatchNumber != 0) {
      BatchNumber = other.BatchNumber;
    }
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  public void MergeFrom(pb::CodedInputStream input) {
    input.ReadRawMessage(this);
  }
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    while ((tag = input.ReadTag()) != 0) {
    // An end-group wire type ends this message's read loop early instead of being stored as an
    // unknown field.
    if ((tag & 7) == 4) {
      // Abort on any end group tag.
      return;
    }
    switch(tag) {
        default:
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        // BatchNumber is read as a varint int32; if the same tag appears more than once, the later
        // value replaces the earlier one.
        case 8: {
          BatchNumber = input.ReadInt32();
          break;
        }
      }
    }
  }
}

#endregion


#endregion Designer generated code
