/*
 * Defines two protocol buffer message classes for a debtors service: a transaction history row
 * holding a timestamp, four text fields and three money amounts, and a request that carries an
 * account number when asking for unposted receipts. Both classes follow the same pattern: a static
 * parser and descriptor, a copy constructor behind Clone, validated property setters, value
 * equality, and matching write, size and merge routines built on Google.Protobuf. Writing flows
 * from WriteTo into InternalWriteTo, and parsing flows from MergeFrom(CodedInputStream) into
 * InternalMergeFrom; the library dispatches both through IBufferMessage. Fields at their default
 * value are left off the wire, and fields whose tags are not recognized are kept in
 * _unknownFields, so they survive a parse and write round trip.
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
  /// Represents a single transaction record in the account's history.
  /// Contains the date, description, reference, movement type, and the amounts
  /// involved in the transaction (debit, credit, balance).
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class TransactionHistoryItem : pb::IMessage<TransactionHistoryItem>
      , pb::IBufferMessage
  {
    /// <summary>
    /// The factory lambda gives the shared parser a fresh empty instance to fill for each message
    /// it parses.
    /// </summary>
    private static readonly pb::MessageParser<TransactionHistoryItem> _parser = new pb::MessageParser<TransactionHistoryItem>(() => new TransactionHistoryItem());
    /// <summary>
    /// Holds fields read from the wire whose tags this class does not recognize. It stays null
    /// until the first such field arrives, which is why every routine below checks it for null
    /// before use.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<TransactionHistoryItem> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 20 picks this message's descriptor out of the file descriptor held by
      // DebtorsReflection. The index must match this message's position in that descriptor's
      // message list, or reflection and JSON formatting will describe the wrong type.
      get { return global::Telvonex.Dalrofen.GrpcService.Debtors.DebtorsReflection.Descriptor.MessageTypes[20]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      // Explicit interface implementation, so code that holds only an IMessage reaches the same
      // static descriptor.
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TransactionHistoryItem() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TransactionHistoryItem(TransactionHistoryItem other) : this() {
      // Message-typed fields are copied through their own Clone, so the copy does not hold the
      // source's sub-objects. A null stays null, which keeps the "not set" state.
      transactionDate_ = other.transactionDate_ != null ? other.transactionDate_.Clone() : null;
      // Strings are immutable in .NET, so copying the reference already gives an independent
      // value.
      description_ = other.description_;
      reference_ = other.reference_;
      transactionType_ = other.transactionType_;
      debit_ = other.debit_ != null ? other.debit_.Clone() : null;
      credit_ = other.credit_ != null ? other.credit_.Clone() : null;
      balance_ = other.balance_ != null ? other.balance_.Clone() : null;
      sourceSystem_ = other.sourceSystem_;
      operatorCode_ = other.operatorCode_;
      // Unknown fields are cloned as well, so data this class cannot interpret is carried into the
      // copy and still written out later.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TransactionHistoryItem Clone() {
      return new TransactionHistoryItem(this);
    }

    /// <summary>Field number for the "TransactionDate" field.</summary>
    public const int TransactionDateFieldNumber = 1;
    /// <summary>
    /// A null reference means the timestamp is absent. The write, size, merge and hash paths test
    /// this field directly to detect that case.
    /// </summary>
    private global::Telvonex.Dalrofen.GrpcService.Common.Timestamp transactionDate_;
    /// <summary>
    /// The date and time when the transaction occurred
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Telvonex.Dalrofen.GrpcService.Common.Timestamp TransactionDate {
      get { return transactionDate_; }
      set {
        // Null is accepted here and clears the field, so it is then skipped on write.
        transactionDate_ = value;
      }
    }

    /// <summary>Field number for the "Description" field.</summary>
    public const int DescriptionFieldNumber = 2;
    /// <summary>
    /// Defaults to the empty string rather than null. Empty is the proto3 default and is never
    /// written, so a receiver cannot tell an unset value from an empty one.
    /// </summary>
    private string description_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Description {
      get { return description_; }
      set {
        // CheckNotNull throws ArgumentNullException on null. This keeps string fields non-null,
        // which the Length checks in GetHashCode, InternalWriteTo, CalculateSize and MergeFrom
        // depend on.
        description_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "Reference" field.</summary>
    public const int ReferenceFieldNumber = 3;
    private string reference_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Reference {
      get { return reference_; }
      set {
        reference_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "TransactionType" field.</summary>
    public const int TransactionTypeFieldNumber = 4;
    private string transactionType_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string TransactionType {
      get { return transactionType_; }
      set {
        transactionType_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "Debit" field.</summary>
    public const int DebitFieldNumber = 10;
    /// <summary>
    /// Field numbers jump from 4 to 10 here. The field number, not the order of declaration, forms
    /// the wire tag, so these numbers must stay fixed to keep messages readable by existing peers.
    /// </summary>
    private global::Telvonex.Dalrofen.GrpcService.Common.Money debit_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Telvonex.Dalrofen.GrpcService.Common.Money Debit {
      get { return debit_; }
      set {
        // Setting null removes the debit amount from the message, so it is left out of equality,
        // hashing and serialization.
        debit_ = value;
      }
    }

    /// <summary>Field number for the "Credit" field.</summary>
    public const int CreditFieldNumber = 11;
    private global::Telvonex.Dalrofen.GrpcService.Common.Money credit_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Telvonex.Dalrofen.GrpcService.Common.Money Credit {
      get { return credit_; }
      set {
        credit_ = value;
      }
    }

    /// <summary>Field number for the "Balance" field.</summary>
    public const int BalanceFieldNumber = 12;
    private global::Telvonex.Dalrofen.GrpcService.Common.Money balance_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Telvonex.Dalrofen.GrpcService.Common.Money Balance {
      get { return balance_; }
      set {
        balance_ = value;
      }
    }

    /// <summary>Field number for the "SourceSystem" field.</summary>
    public const int SourceSystemFieldNumber = 20;
    /// <summary>
    /// Field number 20 is above 15, so its tag takes two bytes on the wire, as InternalWriteTo and
    /// CalculateSize show.
    /// </summary>
    private string sourceSystem_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SourceSystem {
      get { return sourceSystem_; }
      set {
        sourceSystem_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "OperatorCode" field.</summary>
    public const int OperatorCodeFieldNumber = 21;
    private string operatorCode_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string OperatorCode {
      get { return operatorCode_; }
      set {
        operatorCode_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast gives null for null or for a different type, and the typed overload treats
      // null as not equal.
      return Equals(other as TransactionHistoryItem);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(TransactionHistoryItem other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // The same instance is equal to itself, so the field-by-field comparison is skipped.
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals handles null on either side: two unset timestamps compare equal, and a set
      // one against an unset one does not. Otherwise the result comes from the nested type's own
      // Equals.
      if (!object.Equals(TransactionDate, other.TransactionDate)) return false;
      if (Description != other.Description) return false;
      if (Reference != other.Reference) return false;
      if (TransactionType != other.TransactionType) return false;
      if (!object.Equals(Debit, other.Debit)) return false;
      if (!object.Equals(Credit, other.Credit)) return false;
      if (!object.Equals(Balance, other.Balance)) return false;
      if (SourceSystem != other.SourceSystem) return false;
      if (OperatorCode != other.OperatorCode) return false;
      // This resolves to the static object.Equals, so unknown fields take part in equality. Two
      // messages that match on every known field but carry different unrecognized data are
      // unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each field that differs from its default, so the hash
      // follows the same fields that Equals compares. Because XOR ignores order, the order of the
      // fields does not affect the result.
      int hash = 1;
      if (transactionDate_ != null) hash ^= TransactionDate.GetHashCode();
      if (Description.Length != 0) hash ^= Description.GetHashCode();
      if (Reference.Length != 0) hash ^= Reference.GetHashCode();
      if (TransactionType.Length != 0) hash ^= TransactionType.GetHashCode();
      if (debit_ != null) hash ^= Debit.GetHashCode();
      if (credit_ != null) hash ^= Credit.GetHashCode();
      if (balance_ != null) hash ^= Balance.GetHashCode();
      if (SourceSystem.Length != 0) hash ^= SourceSystem.GetHashCode();
      if (OperatorCode.Length != 0) hash ^= OperatorCode.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // ToDiagnosticString renders the message as JSON for debugging; the DebuggerDisplay
      // attribute on the class shows this same text.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage calls back into InternalWriteTo through IBufferMessage.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in ascending field-number order, each preceded by a precomputed tag.
      // For example, 10 is field 1 shifted left three bits (8) plus wire type 2, which marks
      // length-delimited data.
      if (transactionDate_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(TransactionDate);
      }
      if (Description.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Description);
      }
      if (Reference.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Reference);
      }
      if (TransactionType.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(TransactionType);
      }
      if (debit_ != null) {
        // 82 is 10 << 3 | 2: field 10 (Debit) as a length-delimited nested message. Credit uses 90
        // and Balance uses 98 on the same rule.
        output.WriteRawTag(82);
        output.WriteMessage(Debit);
      }
      if (credit_ != null) {
        output.WriteRawTag(90);
        output.WriteMessage(Credit);
      }
      if (balance_ != null) {
        output.WriteRawTag(98);
        output.WriteMessage(Balance);
      }
      if (SourceSystem.Length != 0) {
        // Field 20 gives 20 << 3 | 2 = 162. That exceeds 127, so it is written as the two varint
        // bytes 162 and 1: the low seven bits with the continuation bit set, then the remaining
        // bit.
        output.WriteRawTag(162, 1);
        output.WriteString(SourceSystem);
      }
      if (OperatorCode.Length != 0) {
        // Field 21 follows the same rule: 21 << 3 | 2 = 170, emitted as bytes 170 and 1.
        output.WriteRawTag(170, 1);
        output.WriteString(OperatorCode);
      }
      if (_unknownFields != null) {
        // Unknown fields are written after all known ones, whatever their position in the input.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // The result must match exactly what InternalWriteTo emits, because the library uses it for
      // the length prefixes of nested messages and to size buffers. Changing one routine without
      // the other produces corrupt output.
      int size = 0;
      if (transactionDate_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(TransactionDate);
      }
      if (Description.Length != 0) {
        // Example: Description "abc" adds 1 tag byte plus ComputeStringSize's 4 (one length byte
        // and three UTF-8 bytes), 5 bytes in all.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Description);
      }
      if (Reference.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Reference);
      }
      if (TransactionType.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(TransactionType);
      }
      if (debit_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Debit);
      }
      if (credit_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Credit);
      }
      if (balance_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Balance);
      }
      if (SourceSystem.Length != 0) {
        // The constant is 2 here because the tags for fields 20 and 21 are two-byte varints.
        size += 2 + pb::CodedOutputStream.ComputeStringSize(SourceSystem);
      }
      if (OperatorCode.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(OperatorCode);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(TransactionHistoryItem other) {
      // A null source is treated as having nothing to merge.
      if (other == null) {
        return;
      }
      // Nested messages are merged recursively into the existing instance, which is created first
      // if absent. Values already set here that other leaves unset are kept.
      if (other.transactionDate_ != null) {
        if (transactionDate_ == null) {
          TransactionDate = new global::Telvonex.Dalrofen.GrpcService.Common.Timestamp();
        }
        TransactionDate.MergeFrom(other.TransactionDate);
      }
      // Only non-empty strings overwrite. An empty string in other cannot clear a value set here,
      // which matches proto3 merge rules.
      if (other.Description.Length != 0) {
        Description = other.Description;
      }
      if (other.Reference.Length != 0) {
        Reference = other.Reference;
      }
      if (other.TransactionType.Length != 0) {
        TransactionType = other.TransactionType;
      }
      if (other.debit_ != null) {
        if (debit_ == null) {
          Debit = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
        }
        Debit.MergeFrom(other.Debit);
      }
      if (other.credit_ != null) {
        if (credit_ == null) {
          Credit = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
        }
        Credit.MergeFrom(other.Credit);
      }
      if (other.balance_ != null) {
        if (balance_ == null) {
          Balance = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
        }
        Balance.MergeFrom(other.Balance);
      }
      if (other.SourceSystem.Length != 0) {
        SourceSystem = other.SourceSystem;
      }
      if (other.OperatorCode.Length != 0) {
        OperatorCode = other.OperatorCode;
      }
      // Unknown fields from both messages are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage routes to InternalMergeFrom. Reading into an instance that already holds
      // data merges into it instead of resetting it.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current length-limited message, which
      // ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // The low three bits of a tag are its wire type, and 4 marks the end of a group. Parsing
      // stops here and returns control to whoever opened that group.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      // Tags are matched as whole values, field number and wire type together. A known field
      // number arriving with a different wire type falls to default and is stored as an unknown
      // field.
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // If this field occurs more than once, ReadMessage fills the same instance each time, so
          // later occurrences combine with earlier ones.
          case 10: {
            if (transactionDate_ == null) {
              TransactionDate = new global::Telvonex.Dalrofen.GrpcService.Common.Timestamp();
            }
            input.ReadMessage(TransactionDate);
            break;
          }
          case 18: {
            // A repeated string occurrence simply overwrites the earlier one, so the last value
            // read wins.
            Description = input.ReadString();
            break;
          }
          case 26: {
            Reference = input.ReadString();
            break;
          }
          case 34: {
            TransactionType = input.ReadString();
            break;
          }
          case 82: {
            if (debit_ == null) {
              Debit = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
            }
            input.ReadMessage(Debit);
            break;
          }
          case 90: {
            if (credit_ == null) {
              Credit = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
            }
            input.ReadMessage(Credit);
            break;
          }
          case 98: {
            if (balance_ == null) {
              Balance = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
            }
            input.ReadMessage(Balance);
            break;
          }
          // 162 is the decoded tag value for field 20, not a single raw byte; ReadTag has already
          // joined the two varint bytes.
          case 162: {
            SourceSystem = input.ReadString();
            break;
          }
          case 170: {
            OperatorCode = input.ReadString();
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Request message for retrieving receipts in unposted status
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class GetUnpostedReceiptsRequest : pb::IMessage<GetUnpostedReceiptsRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Follows the same parser, clone, equality and serialization pattern as
    /// TransactionHistoryItem, with a single field.
    /// </summary>
    private static readonly pb::MessageParser<GetUnpostedReceiptsRequest> _parser = new pb::MessageParser<GetUnpostedReceiptsRequest>(() => new GetUnpostedReceiptsRequest());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GetUnpostedReceiptsRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 21 is the entry right after TransactionHistoryItem's in DebtorsReflection's message
      // list, and it must stay aligned with it.
      get { return global::Telvonex.Dalrofen.GrpcService.Debtors.DebtorsReflection.Descriptor.MessageTypes[21]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GetUnpostedReceiptsRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GetUnpostedReceiptsRequest(GetUnpostedReceiptsRequest other) : this() {
      // The account number is a message, so it is copied through its Clone; a null source leaves
      // it absent.
      accountNumber_ = other.accountNumber_ != null ? other.accountNumber_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GetUnpostedReceiptsRequest Clone() {
      return new GetUnpostedReceiptsRequest(this);
    }

    /// <summary>Field number for the "AccountNumber" field.</summary>
    public const int AccountNumberFieldNumber = 1;
    /// <summary>
    /// Because this is a message type, the field can be absent (null) as distinct from any value it
    /// carries.
    /// </summary>
    private global::Telvonex.Dalrofen.GrpcService.Common.NullableDecimal accountNumber_;
    /// <summary>
    /// The account number to search for unposted receipts
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Telvonex.Dalrofen.GrpcService.Common.NullableDecimal AccountNumber {
      get { return accountNumber_; }
      set {
        accountNumber_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as GetUnpostedReceiptsRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GetUnpostedReceiptsRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals treats two unset account numbers as equal.
      if (!object.Equals(AccountNumber, other.AccountNumber)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Only a set account number and any unknown fields contribute to the hash; an empty request
      // hashes to 1.
      if (accountNumber_ != null) hash ^= AccountNumber.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // When the reference is set, the field is written under tag 10 even if its contents are all
      // defaults, because presence is tracked by the reference rather than by the value.
      if (accountNumber_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(AccountNumber);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (accountNumber_ != null) {
        // Counts one tag byte plus the nested message's size, including its length prefix.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AccountNumber);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GetUnpostedReceiptsRequest other) {
      if (other == null) {
        return;
      }
      // Merges into the existing account number instead of replacing it, so parts it already has
      // and other lacks are kept.
      if (other.accountNumber_ != null) {
        if (accountNumber_ == null) {
          AccountNumber = new global::Telvonex.Dalrofen.GrpcService.Common.NullableDecimal();
        }
        AccountNumber.MergeFrom(other.AccountNumber);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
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
          // Repeated occurrences of field 1 merge into the same NullableDecimal instance instead
          // of replacing it.
          case 10: {
            if (accountNumber_ == null) {
              AccountNumber = new global::Telvonex.Dalrofen.GrpcService.Common.NullableDecimal();
            }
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
