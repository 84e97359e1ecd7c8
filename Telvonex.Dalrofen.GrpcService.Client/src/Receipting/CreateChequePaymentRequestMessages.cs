/*
 * Holds two protobuf message types for a payment request. Each carries a list of ReceiptLine
 * entries, a currency code, a receipt id and a Money amount; the first type adds a ChequeDetails
 * message as field 2 and the second an external reference string. Each type writes itself through
 * InternalWriteTo and CalculateSize, reads itself back through InternalMergeFrom, and can be
 * merged from, cloned or compared with another instance of its own type. The protobuf runtime
 * drives these members: WriteTo and MergeFrom(CodedInputStream) hand over to the buffer-based
 * internal methods, and Parser creates a fresh instance before merging bytes into it. Fields left
 * at their defaults (empty string, null message, empty list) are not written, and fields the
 * reader does not recognise are kept in _unknownFields and written back out.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Telvonex.Dalrofen.GrpcService.Receipting {

    /// <summary>
    /// Cheque variant of the request, where field 2 is a nested ChequeDetails message. The debugger
    /// shows an instance through ToString, which is its JSON diagnostic form.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class CreateChequePaymentRequest : pb::IMessage<CreateChequePaymentRequest>
        , pb::IBufferMessage
    {
        /// <summary>
        /// Shared parser whose factory supplies a new empty instance for each parse, so parsing
        /// never alters an existing message.
        /// </summary>
        private static readonly pb::MessageParser<CreateChequePaymentRequest> _parser = new pb::MessageParser<CreateChequePaymentRequest>(() => new CreateChequePaymentRequest());
        /// <summary>
        /// Holds fields read from the wire whose tags this type does not handle. It stays null
        /// until the first such field arrives, which is why the writing, sizing and hashing members
        /// test it for null before use.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<CreateChequePaymentRequest> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
            // Looks up this message's schema by its position in ReceiptingReflection's message
            // list. Reflection and the JSON formatting used by ToString both work from this
            // descriptor.
            get { return global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptingReflection.Descriptor.MessageTypes[2]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CreateChequePaymentRequest() {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CreateChequePaymentRequest(CreateChequePaymentRequest other) : this() {
            // Deep copy: the line list and both nested messages are cloned, so editing the copy
            // does not reach the source. Strings are immutable in .NET and are shared as they are.
            lines_ = other.lines_.Clone();
            chequeDetails_ = other.chequeDetails_ != null ? other.chequeDetails_.Clone() : null;
            currencyCode_ = other.currencyCode_;
            receiptId_ = other.receiptId_;
            amountTendered_ = other.amountTendered_ != null ? other.amountTendered_.Clone() : null;
            // Unknown fields are cloned as well, so the copy keeps and re-emits fields this type
            // cannot interpret.
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CreateChequePaymentRequest Clone() {
            // Goes through the copy constructor, so the result is deep and independent of this
            // instance.
            return new CreateChequePaymentRequest(this);
        }

        public const int LinesFieldNumber = 1;
        /// <summary>
        /// Codec for field 1. Tag 10 is (1 &lt;&lt; 3) | 2, meaning field number 1 with the
        /// length-delimited wire type. Each entry is parsed with ReceiptLine.Parser.
        /// </summary>
        private static readonly pb::FieldCodec<global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptLine> _repeated_lines_codec
            = pb::FieldCodec.ForMessage(10, global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptLine.Parser);
        /// <summary>
        /// Readonly and exposed without a setter. Callers change the list's contents through Lines
        /// and never replace the list, so the copy constructor is the only place that assigns it.
        /// </summary>
        private readonly pbc::RepeatedField<global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptLine> lines_ = new pbc::RepeatedField<global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptLine>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptLine> Lines {
            get { return lines_; }
        }

        public const int ChequeDetailsFieldNumber = 2;
        /// <summary>
        /// Null means the field is absent. It is then skipped when writing, sizing and hashing.
        /// </summary>
        private global::Telvonex.Dalrofen.GrpcService.Receipting.ChequeDetails chequeDetails_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Telvonex.Dalrofen.GrpcService.Receipting.ChequeDetails ChequeDetails {
            get { return chequeDetails_; }
            set {
                // Assigning null clears the field. Unlike the string setters, there is no null
                // check here.
                chequeDetails_ = value;
            }
        }

        public const int CurrencyCodeFieldNumber = 3;
        /// <summary>
        /// Starts empty and never becomes null. In proto3 an empty string counts as unset, so it is
        /// left off the wire.
        /// </summary>
        private string currencyCode_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string CurrencyCode {
            get { return currencyCode_; }
            set {
                // CheckNotNull throws ArgumentNullException on null. That keeps the non-null rule
                // the Length checks further down depend on.
                currencyCode_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        public const int ReceiptIdFieldNumber = 4;
        private string receiptId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string ReceiptId {
            get { return receiptId_; }
            set {
                // Same non-null rule as CurrencyCode. To clear ReceiptId, assign an empty string
                // rather than null.
                receiptId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        public const int AmountTenderedFieldNumber = 5;
        /// <summary>
        /// Optional nested amount, null when absent. The setter stores the reference it is given,
        /// so the caller and this message then share one Money instance.
        /// </summary>
        private global::Telvonex.Dalrofen.GrpcService.Common.Money amountTendered_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Telvonex.Dalrofen.GrpcService.Common.Money AmountTendered {
            get { return amountTendered_; }
            set {
                amountTendered_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            // A null or a different type becomes null through 'as', and the typed overload then
            // returns false.
            return Equals(other as CreateChequePaymentRequest);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(CreateChequePaymentRequest other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // Lines are compared element by element in order. The same lines in a different order
            // make two requests unequal.
            if(!lines_.Equals(other.lines_)) return false;
            // object.Equals treats two nulls as equal and a single null as unequal; otherwise it
            // defers to ChequeDetails.Equals.
            if (!object.Equals(ChequeDetails, other.ChequeDetails)) return false;
            if (CurrencyCode != other.CurrencyCode) return false;
            if (ReceiptId != other.ReceiptId) return false;
            if (!object.Equals(AmountTendered, other.AmountTendered)) return false;
            // Unknown fields take part too. Two messages that differ only in fields this type
            // cannot read still compare unequal.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            // Starts at 1 and XORs in each set field. Empty strings and null messages are skipped,
            // in line with Equals treating two empty or two null values as equal.
            int hash = 1;
            hash ^= lines_.GetHashCode();
            if (chequeDetails_ != null) hash ^= ChequeDetails.GetHashCode();
            if (CurrencyCode.Length != 0) hash ^= CurrencyCode.GetHashCode();
            if (ReceiptId.Length != 0) hash ^= ReceiptId.GetHashCode();
            if (amountTendered_ != null) hash ^= AmountTendered.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            // Produces the JSON diagnostic form, which is also what the DebuggerDisplay attribute
            // shows.
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
            // Passes the stream to the runtime, which calls InternalWriteTo below with a
            // WriteContext.
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            // Fields go out in field-number order. Every tag here is (field << 3) | 2: for
            // example, 18 is (2 << 3) | 2 for ChequeDetails. The list writes one tag-10 record per
            // line and nothing at all when it is empty.
            lines_.WriteTo(ref output, _repeated_lines_codec);
            if (chequeDetails_ != null) {
                output.WriteRawTag(18);
                output.WriteMessage(ChequeDetails);
            }
            if (CurrencyCode.Length != 0) {
                // 26 is (3 << 3) | 2; WriteString writes the UTF-8 byte length followed by the
                // bytes.
                output.WriteRawTag(26);
                output.WriteString(CurrencyCode);
            }
            if (ReceiptId.Length != 0) {
                output.WriteRawTag(34);
                output.WriteString(ReceiptId);
            }
            if (amountTendered_ != null) {
                // 42 is (5 << 3) | 2; WriteMessage puts the nested Money's length in front of its
                // contents.
                output.WriteRawTag(42);
                output.WriteMessage(AmountTendered);
            }
            if (_unknownFields != null) {
                // Unknown fields are appended after all known fields, so they survive a read and
                // write round trip.
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            // Has to match InternalWriteTo byte for byte, because an enclosing message sizes its
            // length prefix from this value. The 1 added for each field is its tag, which fits in
            // one byte for field numbers up to 15.
            int size = 0;
            size += lines_.CalculateSize(_repeated_lines_codec);
            if (chequeDetails_ != null) {
                // ComputeMessageSize counts the nested message's length varint plus the nested
                // message's own size.
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(ChequeDetails);
            }
            if (CurrencyCode.Length != 0) {
                // ComputeStringSize counts the length varint plus the UTF-8 bytes. A
                // three-character ASCII value such as "EUR" adds 1 + 1 + 3 = 5 bytes including the
                // tag.
                size += 1 + pb::CodedOutputStream.ComputeStringSize(CurrencyCode);
            }
            if (ReceiptId.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(ReceiptId);
            }
            if (amountTendered_ != null) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(AmountTendered);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CreateChequePaymentRequest other) {
            // Merging from null changes nothing.
            if (other == null) {
                return;
            }
            // Lines are appended, not replaced. Merging a request with 2 lines into one with 3
            // leaves 5.
            lines_.Add(other.lines_);
            if (other.chequeDetails_ != null) {
                // The nested message is merged field by field into the existing instance, which is
                // created first if absent. The existing instance is not swapped for the source's.
                if (chequeDetails_ == null) {
                    ChequeDetails = new global::Telvonex.Dalrofen.GrpcService.Receipting.ChequeDetails();
                }
                ChequeDetails.MergeFrom(other.ChequeDetails);
            }
            // A string is overwritten only when the source value is non-empty, so merging can
            // never clear a value that is already set.
            if (other.CurrencyCode.Length != 0) {
                CurrencyCode = other.CurrencyCode;
            }
            if (other.ReceiptId.Length != 0) {
                ReceiptId = other.ReceiptId;
            }
            if (other.amountTendered_ != null) {
                if (amountTendered_ == null) {
                    AmountTendered = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
                }
                AmountTendered.MergeFrom(other.AmountTendered);
            }
            // Unknown fields from both messages are combined into this one.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
            // Reads through the runtime, which calls InternalMergeFrom. Existing contents are
            // merged into, not cleared first.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            // ReadTag returns 0 at the end of input, which ends the loop.
            while ((tag = input.ReadTag()) != 0) {
                // Wire type 4 marks the end of a group. Returning here hands control back to the
                // reader of the enclosing group.
                if ((tag & 7) == 4) {
                    return;
                }
                switch(tag) {
                    default:
                        // Any tag not listed is stored in _unknownFields instead of raising an
                        // error. That includes a known field number arriving with another wire
                        // type, such as field 3 sent as a varint with tag 24.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10: {
                        // Each tag-10 record adds one ReceiptLine to the end of the list.
                        lines_.AddEntriesFrom(ref input, _repeated_lines_codec);
                        break;
                    }
                    case 18: {
                        // A second field-2 record merges into the ChequeDetails already read
                        // rather than replacing it, the usual protobuf rule for singular message
                        // fields.
                        if (chequeDetails_ == null) {
                            ChequeDetails = new global::Telvonex.Dalrofen.GrpcService.Receipting.ChequeDetails();
                        }
                        input.ReadMessage(ChequeDetails);
                        break;
                    }
                    case 26: {
                        // For string fields the last occurrence in the input wins.
                        CurrencyCode = input.ReadString();
                        break;
                    }
                    case 34: {
                        ReceiptId = input.ReadString();
                        break;
                    }
                    case 42: {
                        if (amountTendered_ == null) {
                            AmountTendered = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
                        }
                        input.ReadMessage(AmountTendered);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Bank variant with the same layout as the cheque request except field 2, which holds an
    /// ExternalReference string instead of a ChequeDetails message. Field 2 is therefore skipped
    /// when empty rather than when null.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class CreateBankPaymentRequest : pb::IMessage<CreateBankPaymentRequest>
        , pb::IBufferMessage
    {
        private static readonly pb::MessageParser<CreateBankPaymentRequest> _parser = new pb::MessageParser<CreateBankPaymentRequest>(() => new CreateBankPaymentRequest());
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<CreateBankPaymentRequest> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
            // Next position after the cheque request in the same message list.
            get { return global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptingReflection.Descriptor.MessageTypes[3]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CreateBankPaymentRequest() {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CreateBankPaymentRequest(CreateBankPaymentRequest other) : this() {
            // Only the lines and the Money amount need cloning here. Field 2 is a string and is
            // shared as it is.
            lines_ = other.lines_.Clone();
            externalReference_ = other.externalReference_;
            currencyCode_ = other.currencyCode_;
            receiptId_ = other.receiptId_;
            amountTendered_ = other.amountTendered_ != null ? other.amountTendered_.Clone() : null;
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CreateBankPaymentRequest Clone() {
            return new CreateBankPaymentRequest(this);
        }

        public const int LinesFieldNumber = 1;
        private static readonly pb::FieldCodec<global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptLine> _repeated_lines_codec
            = pb::FieldCodec.ForMessage(10, global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptLine.Parser);
        private readonly pbc::RepeatedField<global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptLine> lines_ = new pbc::RepeatedField<global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptLine>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<global::Telvonex.Dalrofen.GrpcService.Receipting.ReceiptLine> Lines {
            get { return lines_; }
        }

        public const int ExternalReferenceFieldNumber = 2;
        /// <summary>
        /// Defaults to empty. Because it is a string, an empty value and an unset one cannot be
        /// told apart.
        /// </summary>
        private string externalReference_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string ExternalReference {
            get { return externalReference_; }
            set {
                // Null is rejected with ArgumentNullException; assign an empty string to clear.
                externalReference_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        public const int CurrencyCodeFieldNumber = 3;
        private string currencyCode_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string CurrencyCode {
            get { return currencyCode_; }
            set {
                currencyCode_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        public const int ReceiptIdFieldNumber = 4;
        private string receiptId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string ReceiptId {
            get { return receiptId_; }
            set {
                receiptId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        public const int AmountTenderedFieldNumber = 5;
        private global::Telvonex.Dalrofen.GrpcService.Common.Money amountTendered_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Telvonex.Dalrofen.GrpcService.Common.Money AmountTendered {
            get { return amountTendered_; }
            set {
                amountTendered_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as CreateBankPaymentRequest);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(CreateBankPaymentRequest other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if(!lines_.Equals(other.lines_)) return false;
            // The == operator on strings compares ordinally, so values that differ only in case
            // make two requests unequal.
            if (ExternalReference != other.ExternalReference) return false;
            if (CurrencyCode != other.CurrencyCode) return false;
            if (ReceiptId != other.ReceiptId) return false;
            if (!object.Equals(AmountTendered, other.AmountTendered)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            hash ^= lines_.GetHashCode();
            // An empty ExternalReference adds nothing to the hash, consistent with two empty
            // values comparing equal.
            if (ExternalReference.Length != 0) hash ^= ExternalReference.GetHashCode();
            if (CurrencyCode.Length != 0) hash ^= CurrencyCode.GetHashCode();
            if (ReceiptId.Length != 0) hash ^= ReceiptId.GetHashCode();
            if (amountTendered_ != null) hash ^= AmountTendered.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            // Same tag scheme as the cheque request, but tag 18 now frames the ExternalReference
            // string rather than a nested message.
            lines_.WriteTo(ref output, _repeated_lines_codec);
            if (ExternalReference.Length != 0) {
                output.WriteRawTag(18);
                output.WriteString(ExternalReference);
            }
            if (CurrencyCode.Length != 0) {
                output.WriteRawTag(26);
                output.WriteString(CurrencyCode);
            }
            if (ReceiptId.Length != 0) {
                output.WriteRawTag(34);
                output.WriteString(ReceiptId);
            }
            if (amountTendered_ != null) {
                output.WriteRawTag(42);
                output.WriteMessage(AmountTendered);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            // Each ReceiptLine costs its tag byte plus its length-prefixed size; the codec adds
            // these up over the list.
            size += lines_.CalculateSize(_repeated_lines_codec);
            if (ExternalReference.Length != 0) {
                // Uses ComputeStringSize rather than ComputeMessageSize because field 2 is a
                // string in this type.
                size += 1 + pb::CodedOutputStream.ComputeStringSize(ExternalReference);
            }
            if (CurrencyCode.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(CurrencyCode);
            }
            if (ReceiptId.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(ReceiptId);
            }
            if (amountTendered_ != null) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(AmountTendered);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CreateBankPaymentRequest other) {
            if (other == null) {
                return;
            }
            lines_.Add(other.lines_);
            // Unlike ChequeDetails in the cheque request, ExternalReference is copied whole rather
            // than merged. A non-empty source replaces the current value.
            if (other.ExternalReference.Length != 0) {
                ExternalReference = other.ExternalReference;
            }
            if (other.CurrencyCode.Length != 0) {
                CurrencyCode = other.CurrencyCode;
            }
            if (other.ReceiptId.Length != 0) {
                ReceiptId = other.ReceiptId;
            }
            if (other.amountTendered_ != null) {
                if (amountTendered_ == null) {
                    AmountTendered = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
                }
                AmountTendered.MergeFrom(other.AmountTendered);
            }
            // Unknown fields from both sides are combined, as in the cheque request.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                // Stops at an end-group tag, so a bank request read inside a group ends there.
                if ((tag & 7) == 4) {
                    return;
                }
                switch(tag) {
                    default:
                        // Unrecognised tags are kept instead of failing the parse, and are written
                        // back out later by InternalWriteTo.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10: {
                        lines_.AddEntriesFrom(ref input, _repeated_lines_codec);
                        break;
                    }
                    case 18: {
                        // If field 2 appears more than once, the later string replaces the earlier
                        // one.
                        ExternalReference = input.ReadString();
                        break;
                    }
                    case 26: {
                        CurrencyCode = input.ReadString();
                        break;
                    }
                    case 34: {
                        ReceiptId = input.ReadString();
                        break;
                    }
                    case 42: {
                        // Several field-5 records merge into one Money instance rather than each
                        // replacing the last.
                        if (amountTendered_ == null) {
                            AmountTendered = new global::Telvonex.Dalrofen.GrpcService.Common.Money();
                        }
                        input.ReadMessage(AmountTendered);
                        break;
                    }
                }
            }
        }
    }
}
