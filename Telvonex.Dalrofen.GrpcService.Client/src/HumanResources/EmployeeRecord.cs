/*
 * Holds one employee's record as a protobuf message and converts it to and from the protobuf wire
 * format for the HumanResources service. Numbers, booleans and strings sit in private backing
 * fields whose defaults are 0, false or the empty string. The date fields and Post are nested
 * messages that stay null until set. InternalWriteTo, CalculateSize, GetHashCode and both
 * MergeFrom overloads treat a field equal to its default as absent, so such a field is never
 * written, sized, hashed or merged. Tags the reader does not recognize are kept in _unknownFields
 * and written back out, so those fields survive a read-then-write round trip.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

using Telvonex.Dalrofen.GrpcService.Common;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Telvonex.Dalrofen.GrpcService.HumanResources;

/// <summary>
/// Employee master data exchanged with the HumanResources service.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class EmployeeRecord : IMessage<EmployeeRecord>, IEquatable<EmployeeRecord>, IDeepCloneable<EmployeeRecord>, IBufferMessage
{
    /// <summary>
    /// Shared parser. Its factory builds a fresh EmployeeRecord for each message it parses, so
    /// separate parse results do not share an instance.
    /// </summary>
    private static readonly MessageParser<EmployeeRecord> _parser = new MessageParser<EmployeeRecord>(() => new EmployeeRecord());
    /// <summary>
    /// Holds wire fields whose tags InternalMergeFrom has no case for. It stays null until the
    /// first such field arrives, and GetHashCode, InternalWriteTo and CalculateSize each check it
    /// for null before using it.
    /// </summary>
    private UnknownFieldSet _unknownFields;

    /// <summary>
    /// Entry point for turning bytes into a record, such as EmployeeRecord.Parser.ParseFrom(bytes);
    /// parsing ends up in InternalMergeFrom on a new instance.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<EmployeeRecord> Parser
    {
        get { return _parser; }
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor
    {
        // Picks entry 26 of the HumanResources file descriptor's message list. The index is a
        // position in that list, so it only stays right while this message keeps the same place in
        // the list.
        get { return HumanresourcesReflection.Descriptor.MessageTypes[26]; }
    }

    /// <summary>
    /// Explicit IMessage member, so callers holding only the interface get the same static
    /// descriptor as EmployeeRecord.Descriptor.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor
    {
        get { return Descriptor; }
    }

    /// <summary>
    /// Leaves every field at its default: 0 for the ints, false for the flags, the empty string for
    /// text, and null for the nested dates and Post.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public EmployeeRecord()
    {
    }

    /// <summary>
    /// Copies every field from other, which must not be null because its fields are read directly.
    /// Strings and numbers are assigned as they are, since .NET strings are immutable and sharing
    /// them is harmless.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public EmployeeRecord(EmployeeRecord other) : this()
    {
        empCode_ = other.empCode_;
        surname_ = other.surname_;
        firstNames_ = other.firstNames_;
        initials_ = other.initials_;
        title_ = other.title_;
        idNumber_ = other.idNumber_;
        taxNumber_ = other.taxNumber_;
        passportNumber_ = other.passportNumber_;
        fullName_ = other.fullName_;
        displayName_ = other.displayName_;
        status_ = other.status_;
        // With ?., a null date stays null in the copy rather than turning into an empty message. A
        // present date goes through its own Clone, so the two records do not hold the same nested
        // instance.
        startDate_ = other.startDate_?.Clone();
        leaveDate_ = other.leaveDate_?.Clone();
        appointmentDate_ = other.appointmentDate_?.Clone();
        incrementDate_ = other.incrementDate_?.Clone();
        contractEndDate_ = other.contractEndDate_?.Clone();
        isActive_ = other.isActive_;
        isTerminated_ = other.isTerminated_;
        payrollSystem_ = other.payrollSystem_;
        departmentCode_ = other.departmentCode_;
        departmentName_ = other.departmentName_;
        postGrade_ = other.postGrade_;
        occupation_ = other.occupation_;
        salaryScale_ = other.salaryScale_;
        notch_ = other.notch_;
        employeeType_ = other.employeeType_;
        employeeTypeDescription_ = other.employeeTypeDescription_;
        birthDate_ = other.birthDate_?.Clone();
        gender_ = other.gender_;
        maritalStatus_ = other.maritalStatus_;
        language_ = other.language_;
        paymentMethod_ = other.paymentMethod_;
        payFrequency_ = other.payFrequency_;
        payPoint_ = other.payPoint_;
        payPointName_ = other.payPointName_;
        standardHoursPerPeriod_ = other.standardHoursPerPeriod_;
        bankCode_ = other.bankCode_;
        bankName_ = other.bankName_;
        bankAccountNumber_ = other.bankAccountNumber_;
        accountType_ = other.accountType_;
        disabilityCode_ = other.disabilityCode_;
        disabilityDescription_ = other.disabilityDescription_;
        // Post follows the same rule as the dates: it stays null if absent and is otherwise cloned
        // rather than shared by reference.
        post_ = other.post_?.Clone();
        email_ = other.email_;
        cellPhone_ = other.cellPhone_;
        workPhone_ = other.workPhone_;
        address1_ = other.address1_;
        address2_ = other.address2_;
        address3_ = other.address3_;
        postalCode_ = other.postalCode_;
        // Unknown fields are copied as well, so the new record writes them out just as the source
        // would.
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public EmployeeRecord Clone()
    {
        // Clone is the IDeepCloneable member and simply runs the copy constructor, so both paths
        // copy the same way.
        return new EmployeeRecord(this);
    }

    /// <summary>
    /// Each FieldNumber constant is the protobuf field number. The wire tags used in
    /// InternalWriteTo and InternalMergeFrom are derived from it as (number &lt;&lt; 3) | wire
    /// type; for this varint field, 1 &lt;&lt; 3 | 0 = 8.
    /// </summary>
    public const int EmpCodeFieldNumber = 1;
    private int empCode_;
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int EmpCode
    {
        get { return empCode_; }
        // Any int is accepted. A value of 0 cannot be told apart from unset and is never sent. A
        // negative value is legal but takes ten bytes on the wire, because int32 varints are
        // sign-extended.
        set { empCode_ = value; }
    }

    public const int SurnameFieldNumber = 2;
    /// <summary>
    /// Starts as the empty string rather than null. That is what lets the Length checks throughout
    /// the class run without separate null checks.
    /// </summary>
    private string surname_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Surname
    {
        get { return surname_; }
        // ProtoPreconditions.CheckNotNull throws ArgumentNullException on null, so the field can
        // never become null. To clear the value, assign the empty string, which also keeps the
        // field off the wire.
        set { surname_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int FirstNamesFieldNumber = 3;
    private string firstNames_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string FirstNames
    {
        get { return firstNames_; }
        set { firstNames_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int InitialsFieldNumber = 4;
    private string initials_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Initials
    {
        get { return initials_; }
        set { initials_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int TitleFieldNumber = 5;
    private string title_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Title
    {
        get { return title_; }
        set { title_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int IdNumberFieldNumber = 6;
    private string idNumber_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string IdNumber
    {
        get { return idNumber_; }
        set { idNumber_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int TaxNumberFieldNumber = 7;
    private string taxNumber_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string TaxNumber
    {
        get { return taxNumber_; }
        set { taxNumber_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int PassportNumberFieldNumber = 8;
    private string passportNumber_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string PassportNumber
    {
        get { return passportNumber_; }
        set { passportNumber_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    /// <summary>
    /// FullName and DisplayName are stored as received. Nothing in this class builds them from
    /// Surname, FirstNames, Initials or Title.
    /// </summary>
    public const int FullNameFieldNumber = 9;
    private string fullName_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string FullName
    {
        get { return fullName_; }
        set { fullName_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int DisplayNameFieldNumber = 10;
    private string displayName_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string DisplayName
    {
        get { return displayName_; }
        set { displayName_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    /// <summary>
    /// Field numbers jump from 10 to 20 here. From field 16 upward a tag needs two varint bytes,
    /// which is why CalculateSize adds 2 instead of 1 from this field on.
    /// </summary>
    public const int StatusFieldNumber = 20;
    private string status_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Status
    {
        get { return status_; }
        set { status_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int StartDateFieldNumber = 21;
    /// <summary>
    /// Null means the date is absent: it is left out of the wire data and the hash. Any instance
    /// that is present is written, even one holding only default values.
    /// </summary>
    private Timestamp startDate_;
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public Timestamp StartDate
    {
        get { return startDate_; }
        // Unlike the string setters, this setter accepts null, and assigning null removes the
        // date.
        set { startDate_ = value; }
    }

    public const int LeaveDateFieldNumber = 22;
    private Timestamp leaveDate_;
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public Timestamp LeaveDate
    {
        get { return leaveDate_; }
        set { leaveDate_ = value; }
    }

    public const int AppointmentDateFieldNumber = 23;
    private Timestamp appointmentDate_;
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public Timestamp AppointmentDate
    {
        get { return appointmentDate_; }
        set { appointmentDate_ = value; }
    }

    public const int IncrementDateFieldNumber = 24;
    private Timestamp incrementDate_;
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public Timestamp IncrementDate
    {
        get { return incrementDate_; }
        set { incrementDate_ = value; }
    }

    public const int ContractEndDateFieldNumber = 25;
    private Timestamp contractEndDate_;
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public Timestamp ContractEndDate
    {
        get { return contractEndDate_; }
        set { contractEndDate_ = value; }
    }

    /// <summary>
    /// Booleans follow the same default rule. False is never written, so a reader cannot tell false
    /// from missing.
    /// </summary>
    public const int IsActiveFieldNumber = 26;
    private bool isActive_;
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool IsActive
    {
        get { return isActive_; }
        set { isActive_ = value; }
    }

    /// <summary>
    /// Stored independently of IsActive. No code in this class ties the two flags together, so
    /// callers see whatever combination was set or received.
    /// </summary>
    public const int IsTerminatedFieldNumber = 27;
    private bool isTerminated_;
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool IsTerminated
    {
        get { return isTerminated_; }
        set { isTerminated_ = value; }
    }

    /// <summary>
    /// Field 30 gives tag 30 &lt;&lt; 3 | 2 = 242. That value exceeds 127, so it goes out as the
    /// two bytes 242, 1.
    /// </summary>
    public const int PayrollSystemFieldNumber = 30;
    private string payrollSystem_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string PayrollSystem
    {
        get { return payrollSystem_; }
        set { payrollSystem_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int DepartmentCodeFieldNumber = 31;
    private int departmentCode_;
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int DepartmentCode
    {
        get { return departmentCode_; }
        set { departmentCode_ = value; }
    }

    public const int DepartmentNameFieldNumber = 32;
    private string departmentName_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string DepartmentName
    {
        get { return departmentName_; }
        set { departmentName_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int PostGradeFieldNumber = 33;
    private string postGrade_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string PostGrade
    {
        get { return postGrade_; }
        set { postGrade_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int OccupationFieldNumber = 34;
    private string occupation_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Occupation
    {
        get { return occupation_; }
        set { occupation_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int SalaryScaleFieldNumber = 35;
    private string salaryScale_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string SalaryScale
    {
        get { return salaryScale_; }
        set { salaryScale_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    /// <summary>
    /// Notch, SalaryScale and PostGrade are free text. The class does no parsing or range checking
    /// on them.
    /// </summary>
    public const int NotchFieldNumber = 36;
    private string notch_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Notch
    {
        get { return notch_; }
        set { notch_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int EmployeeTypeFieldNumber = 37;
    private string employeeType_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string EmployeeType
    {
        get { return employeeType_; }
        set { employeeType_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int EmployeeTypeDescriptionFieldNumber = 38;
    private string employeeTypeDescription_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string EmployeeTypeDescription
    {
        get { return employeeTypeDescription_; }
        set { employeeTypeDescription_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    /// <summary>
    /// Field 40 gives decoded tag 322, which InternalWriteTo emits as the bytes 194, 2: 322 - 2 *
    /// 128 = 66, plus the continuation bit 128 = 194.
    /// </summary>
    public const int BirthDateFieldNumber = 40;
    private Timestamp birthDate_;
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public Timestamp BirthDate
    {
        get { return birthDate_; }
        set { birthDate_ = value; }
    }

    public const int GenderFieldNumber = 41;
    private string gender_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Gender
    {
        get { return gender_; }
        set { gender_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int MaritalStatusFieldNumber = 42;
    private string maritalStatus_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string MaritalStatus
    {
        get { return maritalStatus_; }
        set { maritalStatus_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int LanguageFieldNumber = 43;
    private string language_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Language
    {
        get { return language_; }
        set { language_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int PaymentMethodFieldNumber = 50;
    private string paymentMethod_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string PaymentMethod
    {
        get { return paymentMethod_; }
        set { paymentMethod_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int PayFrequencyFieldNumber = 51;
    private string payFrequency_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string PayFrequency
    {
        get { return payFrequency_; }
        set { payFrequency_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    /// <summary>
    /// PayPoint is a number, while PayPointName travels separately as text. Neither is checked
    /// against the other here.
    /// </summary>
    public const int PayPointFieldNumber = 52;
    private int payPoint_;
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int PayPoint
    {
        get { return payPoint_; }
        set { payPoint_ = value; }
    }

    public const int PayPointNameFieldNumber = 53;
    private string payPointName_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string PayPointName
    {
        get { return payPointName_; }
        set { payPointName_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int StandardHoursPerPeriodFieldNumber = 54;
    /// <summary>
    /// Hours are carried as a string. Nothing here converts them to a number, so any text,
    /// including an empty string, is accepted as is.
    /// </summary>
    private string standardHoursPerPeriod_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string StandardHoursPerPeriod
    {
        get { return standardHoursPerPeriod_; }
        set { standardHoursPerPeriod_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    /// <summary>
    /// BankCode is a varint, so a code of 0 counts as unset and is dropped from the wire, the hash
    /// and merges.
    /// </summary>
    public const int BankCodeFieldNumber = 55;
    private int bankCode_;
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int BankCode
    {
        get { return bankCode_; }
        set { bankCode_ = value; }
    }

    public const int BankNameFieldNumber = 56;
    private string bankName_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string BankName
    {
        get { return bankName_; }
        set { bankName_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int BankAccountNumberFieldNumber = 57;
    private string bankAccountNumber_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string BankAccountNumber
    {
        get { return bankAccountNumber_; }
        set { bankAccountNumber_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int AccountTypeFieldNumber = 58;
    private string accountType_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string AccountType
    {
        get { return accountType_; }
        set { accountType_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    /// <summary>
    /// Field 60 gives decoded tag 482, written as 226, 3: 482 - 3 * 128 = 98, plus 128 = 226.
    /// </summary>
    public const int DisabilityCodeFieldNumber = 60;
    private string disabilityCode_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string DisabilityCode
    {
        get { return disabilityCode_; }
        set { disabilityCode_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int DisabilityDescriptionFieldNumber = 61;
    private string disabilityDescription_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string DisabilityDescription
    {
        get { return disabilityDescription_; }
        set { disabilityDescription_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int PostFieldNumber = 70;
    /// <summary>
    /// Nested PostRecord. Null means no post is attached, and the reader creates one only when
    /// field 70 appears in the input.
    /// </summary>
    private PostRecord post_;
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public PostRecord Post
    {
        get { return post_; }
        // Accepts null, which detaches the post. An assigned instance is stored by reference, not
        // copied.
        set { post_ = value; }
    }

    public const int EmailFieldNumber = 80;
    private string email_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Email
    {
        get { return email_; }
        set { email_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int CellPhoneFieldNumber = 81;
    private string cellPhone_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string CellPhone
    {
        get { return cellPhone_; }
        set { cellPhone_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int WorkPhoneFieldNumber = 82;
    private string workPhone_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string WorkPhone
    {
        get { return workPhone_; }
        set { workPhone_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int Address1FieldNumber = 83;
    private string address1_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Address1
    {
        get { return address1_; }
        set { address1_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int Address2FieldNumber = 84;
    private string address2_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Address2
    {
        get { return address2_; }
        set { address2_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int Address3FieldNumber = 85;
    private string address3_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Address3
    {
        get { return address3_; }
        set { address3_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int PostalCodeFieldNumber = 86;
    /// <summary>
    /// Postal codes are strings, so leading zeros and letters survive unchanged.
    /// </summary>
    private string postalCode_ = "";
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string PostalCode
    {
        get { return postalCode_; }
        set { postalCode_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object other)
    {
        // Passes through to the typed overload. The as cast turns any non-EmployeeRecord argument,
        // and null, into null, which then compares unequal.
        return Equals(other as EmployeeRecord);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(EmployeeRecord other)
    {
        // A null argument is never equal, even though this instance exists.
        if (other == null) return false;
        // Same instance short-cuts the field-by-field walk below.
        if (ReferenceEquals(other, this)) return true;
        if (EmpCode != other.EmpCode) return false;
        // C# string != compares content ordinally. Two distinct string instances with the same
        // characters therefore count as equal.
        if (Surname != other.Surname) return false;
        if (FirstNames != other.FirstNames) return false;
        if (Initials != other.Initials) return false;
        if (Title != other.Title) return false;
        if (IdNumber != other.IdNumber) return false;
        if (TaxNumber != other.TaxNumber) return false;
        if (PassportNumber != other.PassportNumber) return false;
        if (FullName != other.FullName) return false;
        if (DisplayName != other.DisplayName) return false;
        if (Status != other.Status) return false;
        // The static object.Equals treats two nulls as equal and otherwise calls the nested
        // message's Equals. An absent date therefore never matches a present one, even a present
        // one holding only defaults.
        if (!Equals(StartDate, other.StartDate)) return false;
        if (!Equals(LeaveDate, other.LeaveDate)) return false;
        if (!Equals(AppointmentDate, other.AppointmentDate)) return false;
        if (!Equals(IncrementDate, other.IncrementDate)) return false;
        if (!Equals(ContractEndDate, other.ContractEndDate)) return false;
        if (IsActive != other.IsActive) return false;
        if (IsTerminated != other.IsTerminated) return false;
        if (PayrollSystem != other.PayrollSystem) return false;
        if (DepartmentCode != other.DepartmentCode) return false;
        if (DepartmentName != other.DepartmentName) return false;
        if (PostGrade != other.PostGrade) return false;
        if (Occupation != other.Occupation) return false;
        if (SalaryScale != other.SalaryScale) return false;
        if (Notch != other.Notch) return false;
        if (EmployeeType != other.EmployeeType) return false;
        if (EmployeeTypeDescription != other.EmployeeTypeDescription) return false;
        if (!Equals(BirthDate, other.BirthDate)) return false;
        if (Gender != other.Gender) return false;
        if (MaritalStatus != other.MaritalStatus) return false;
        if (Language != other.Language) return false;
        if (PaymentMethod != other.PaymentMethod) return false;
        if (PayFrequency != other.PayFrequency) return false;
        if (PayPoint != other.PayPoint) return false;
        if (PayPointName != other.PayPointName) return false;
        if (StandardHoursPerPeriod != other.StandardHoursPerPeriod) return false;
        if (BankCode != other.BankCode) return false;
        if (BankName != other.BankName) return false;
        if (BankAccountNumber != other.BankAccountNumber) return false;
        if (AccountType != other.AccountType) return false;
        if (DisabilityCode != other.DisabilityCode) return false;
        if (DisabilityDescription != other.DisabilityDescription) return false;
        // Post is compared the same way: both null, or both present with equal contents.
        if (!Equals(Post, other.Post)) return false;
        if (Email != other.Email) return false;
        if (CellPhone != other.CellPhone) return false;
        if (WorkPhone != other.WorkPhone) return false;
        if (Address1 != other.Address1) return false;
        if (Address2 != other.Address2) return false;
        if (Address3 != other.Address3) return false;
        if (PostalCode != other.PostalCode) return false;
        // Unknown fields take part in equality. Two records with identical known fields but
        // different unrecognized data compare unequal.
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        // Starts at 1 and XORs in the hash of each non-default field. Fields at their default
        // contribute nothing, which keeps the result consistent with Equals, where default fields
        // on both sides match anyway.
        int hash = 1;
        if (EmpCode != 0) hash ^= EmpCode.GetHashCode();
        if (Surname.Length != 0) hash ^= Surname.GetHashCode();
        if (FirstNames.Length != 0) hash ^= FirstNames.GetHashCode();
        if (Initials.Length != 0) hash ^= Initials.GetHashCode();
        if (Title.Length != 0) hash ^= Title.GetHashCode();
        if (IdNumber.Length != 0) hash ^= IdNumber.GetHashCode();
        if (TaxNumber.Length != 0) hash ^= TaxNumber.GetHashCode();
        if (PassportNumber.Length != 0) hash ^= PassportNumber.GetHashCode();
        if (FullName.Length != 0) hash ^= FullName.GetHashCode();
        if (DisplayName.Length != 0) hash ^= DisplayName.GetHashCode();
        if (Status.Length != 0) hash ^= Status.GetHashCode();
        if (startDate_ != null) hash ^= StartDate.GetHashCode();
        if (leaveDate_ != null) hash ^= LeaveDate.GetHashCode();
        if (appointmentDate_ != null) hash ^= AppointmentDate.GetHashCode();
        if (incrementDate_ != null) hash ^= IncrementDate.GetHashCode();
        if (contractEndDate_ != null) hash ^= ContractEndDate.GetHashCode();
        // true.GetHashCode() is 1. A record whose only non-default field is IsActive = true
        // therefore hashes to 1 ^ 1 = 0.
        if (IsActive) hash ^= IsActive.GetHashCode();
        if (IsTerminated) hash ^= IsTerminated.GetHashCode();
        if (PayrollSystem.Length != 0) hash ^= PayrollSystem.GetHashCode();
        if (DepartmentCode != 0) hash ^= DepartmentCode.GetHashCode();
        if (DepartmentName.Length != 0) hash ^= DepartmentName.GetHashCode();
        if (PostGrade.Length != 0) hash ^= PostGrade.GetHashCode();
        if (Occupation.Length != 0) hash ^= Occupation.GetHashCode();
        if (SalaryScale.Length != 0) hash ^= SalaryScale.GetHashCode();
        if (Notch.Length != 0) hash ^= Notch.GetHashCode();
        if (EmployeeType.Length != 0) hash ^= EmployeeType.GetHashCode();
        if (EmployeeTypeDescription.Length != 0) hash ^= EmployeeTypeDescription.GetHashCode();
        if (birthDate_ != null) hash ^= BirthDate.GetHashCode();
        if (Gender.Length != 0) hash ^= Gender.GetHashCode();
        if (MaritalStatus.Length != 0) hash ^= MaritalStatus.GetHashCode();
        if (Language.Length != 0) hash ^= Language.GetHashCode();
        if (PaymentMethod.Length != 0) hash ^= PaymentMethod.GetHashCode();
        if (PayFrequency.Length != 0) hash ^= PayFrequency.GetHashCode();
        if (PayPoint != 0) hash ^= PayPoint.GetHashCode();
        if (PayPointName.Length != 0) hash ^= PayPointName.GetHashCode();
        if (StandardHoursPerPeriod.Length != 0) hash ^= StandardHoursPerPeriod.GetHashCode();
        if (BankCode != 0) hash ^= BankCode.GetHashCode();
        if (BankName.Length != 0) hash ^= BankName.GetHashCode();
        if (BankAccountNumber.Length != 0) hash ^= BankAccountNumber.GetHashCode();
        if (AccountType.Length != 0) hash ^= AccountType.GetHashCode();
        if (DisabilityCode.Length != 0) hash ^= DisabilityCode.GetHashCode();
        if (DisabilityDescription.Length != 0) hash ^= DisabilityDescription.GetHashCode();
        if (post_ != null) hash ^= Post.GetHashCode();
        if (Email.Length != 0) hash ^= Email.GetHashCode();
        if (CellPhone.Length != 0) hash ^= CellPhone.GetHashCode();
        if (WorkPhone.Length != 0) hash ^= WorkPhone.GetHashCode();
        if (Address1.Length != 0) hash ^= Address1.GetHashCode();
        if (Address2.Length != 0) hash ^= Address2.GetHashCode();
        if (Address3.Length != 0) hash ^= Address3.GetHashCode();
        if (PostalCode.Length != 0) hash ^= PostalCode.GetHashCode();
        // Unknown fields join the hash, matching their part in Equals.
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString()
    {
        // Produces JSON text meant for diagnostics. The DebuggerDisplay attribute on the class
        // shows this same text in the debugger.
        return JsonFormatter.ToDiagnosticString(this);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output)
    {
        // WriteRawMessage routes into InternalWriteTo below, so all field writing lives in one
        // place.
        output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // Writes each non-default field as its tag bytes followed by its value, in ascending
        // field-number order. The presence checks must match CalculateSize exactly, because that
        // size is used as the length prefix when this record is nested in another message.
        if (EmpCode != 0)
        {
            // Tag byte 8 is field 1 with wire type 0, a varint: 1 << 3 | 0.
            output.WriteRawTag(8);
            output.WriteInt32(EmpCode);
        }
        if (Surname.Length != 0)
        {
            // Tag 18 is 2 << 3 | 2. Wire type 2 marks a length-prefixed value, and WriteString
            // adds the UTF-8 length before the bytes.
            output.WriteRawTag(18);
            output.WriteString(Surname);
        }
        if (FirstNames.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(FirstNames);
        }
        if (Initials.Length != 0)
        {
            output.WriteRawTag(34);
            output.WriteString(Initials);
        }
        if (Title.Length != 0)
        {
            output.WriteRawTag(42);
            output.WriteString(Title);
        }
        if (IdNumber.Length != 0)
        {
            output.WriteRawTag(50);
            output.WriteString(IdNumber);
        }
        if (TaxNumber.Length != 0)
        {
            output.WriteRawTag(58);
            output.WriteString(TaxNumber);
        }
        if (PassportNumber.Length != 0)
        {
            output.WriteRawTag(66);
            output.WriteString(PassportNumber);
        }
        if (FullName.Length != 0)
        {
            output.WriteRawTag(74);
            output.WriteString(FullName);
        }
        if (DisplayName.Length != 0)
        {
            output.WriteRawTag(82);
            output.WriteString(DisplayName);
        }
        if (Status.Length != 0)
        {
            // Field 20 gives tag 20 << 3 | 2 = 162, which needs two varint bytes. The low seven
            // bits are 34, plus the continuation bit makes 162; then 162 >> 7 = 1.
            output.WriteRawTag(162, 1);
            output.WriteString(Status);
        }
        if (startDate_ != null)
        {
            output.WriteRawTag(170, 1);
            // WriteMessage writes the nested message's length and then its bytes. A nested message
            // of size 0 still costs two tag bytes plus a one-byte zero length.
            output.WriteMessage(StartDate);
        }
        if (leaveDate_ != null)
        {
            output.WriteRawTag(178, 1);
            output.WriteMessage(LeaveDate);
        }
        if (appointmentDate_ != null)
        {
            output.WriteRawTag(186, 1);
            output.WriteMessage(AppointmentDate);
        }
        if (incrementDate_ != null)
        {
            output.WriteRawTag(194, 1);
            output.WriteMessage(IncrementDate);
        }
        if (contractEndDate_ != null)
        {
            output.WriteRawTag(202, 1);
            output.WriteMessage(ContractEndDate);
        }
        if (IsActive)
        {
            // The bytes 208, 1 are the varint form of 26 << 3 | 0 = 208. The bool value follows as
            // a single byte.
            output.WriteRawTag(208, 1);
            output.WriteBool(IsActive);
        }
        if (IsTerminated)
        {
            output.WriteRawTag(216, 1);
            output.WriteBool(IsTerminated);
        }
        if (PayrollSystem.Length != 0)
        {
            output.WriteRawTag(242, 1);
            output.WriteString(PayrollSystem);
        }
        if (DepartmentCode != 0)
        {
            output.WriteRawTag(248, 1);
            output.WriteInt32(DepartmentCode);
        }
        if (DepartmentName.Length != 0)
        {
            // Field 32 gives 32 << 3 | 2 = 258, written as 258 & 127 = 2 plus the continuation bit
            // = 130, then 258 >> 7 = 2. InternalMergeFrom's case 258 is the same tag after
            // decoding.
            output.WriteRawTag(130, 2);
            output.WriteString(DepartmentName);
        }
        if (PostGrade.Length != 0)
        {
            output.WriteRawTag(138, 2);
            output.WriteString(PostGrade);
        }
        if (Occupation.Length != 0)
        {
            output.WriteRawTag(146, 2);
            output.WriteString(Occupation);
        }
        if (SalaryScale.Length != 0)
        {
            output.WriteRawTag(154, 2);
            output.WriteString(SalaryScale);
        }
        if (Notch.Length != 0)
        {
            output.WriteRawTag(162, 2);
            output.WriteString(Notch);
        }
        if (EmployeeType.Length != 0)
        {
            output.WriteRawTag(170, 2);
            output.WriteString(EmployeeType);
        }
        if (EmployeeTypeDescription.Length != 0)
        {
            output.WriteRawTag(178, 2);
            output.WriteString(EmployeeTypeDescription);
        }
        if (birthDate_ != null)
        {
            output.WriteRawTag(194, 2);
            output.WriteMessage(BirthDate);
        }
        if (Gender.Length != 0)
        {
            output.WriteRawTag(202, 2);
            output.WriteString(Gender);
        }
        if (MaritalStatus.Length != 0)
        {
            output.WriteRawTag(210, 2);
            output.WriteString(MaritalStatus);
        }
        if (Language.Length != 0)
        {
            output.WriteRawTag(218, 2);
            output.WriteString(Language);
        }
        if (PaymentMethod.Length != 0)
        {
            // Field 50 gives decoded tag 402, which goes out as 146, 3: 402 - 3 * 128 = 18, plus
            // 128 = 146.
            output.WriteRawTag(146, 3);
            output.WriteString(PaymentMethod);
        }
        if (PayFrequency.Length != 0)
        {
            output.WriteRawTag(154, 3);
            output.WriteString(PayFrequency);
        }
        if (PayPoint != 0)
        {
            output.WriteRawTag(160, 3);
            output.WriteInt32(PayPoint);
        }
        if (PayPointName.Length != 0)
        {
            output.WriteRawTag(170, 3);
            output.WriteString(PayPointName);
        }
        if (StandardHoursPerPeriod.Length != 0)
        {
            output.WriteRawTag(178, 3);
            output.WriteString(StandardHoursPerPeriod);
        }
        if (BankCode != 0)
        {
            output.WriteRawTag(184, 3);
            output.WriteInt32(BankCode);
        }
        if (BankName.Length != 0)
        {
            output.WriteRawTag(194, 3);
            output.WriteString(BankName);
        }
        if (BankAccountNumber.Length != 0)
        {
            output.WriteRawTag(202, 3);
            output.WriteString(BankAccountNumber);
        }
        if (AccountType.Length != 0)
        {
            output.WriteRawTag(210, 3);
            output.WriteString(AccountType);
        }
        if (DisabilityCode.Length != 0)
        {
            output.WriteRawTag(226, 3);
            output.WriteString(DisabilityCode);
        }
        if (DisabilityDescription.Length != 0)
        {
            output.WriteRawTag(234, 3);
            output.WriteString(DisabilityDescription);
        }
        if (post_ != null)
        {
            // Post is field 70: 70 << 3 | 2 = 562, written as 178, 4 because 562 - 4 * 128 = 50,
            // plus 128 = 178.
            output.WriteRawTag(178, 4);
            output.WriteMessage(Post);
        }
        if (Email.Length != 0)
        {
            // Email is field 80: 80 << 3 | 2 = 642, written as 130, 5 because 642 - 5 * 128 = 2,
            // plus 128 = 130.
            output.WriteRawTag(130, 5);
            output.WriteString(Email);
        }
        if (CellPhone.Length != 0)
        {
            output.WriteRawTag(138, 5);
            output.WriteString(CellPhone);
        }
        if (WorkPhone.Length != 0)
        {
            output.WriteRawTag(146, 5);
            output.WriteString(WorkPhone);
        }
        if (Address1.Length != 0)
        {
            output.WriteRawTag(154, 5);
            output.WriteString(Address1);
        }
        if (Address2.Length != 0)
        {
            output.WriteRawTag(162, 5);
            output.WriteString(Address2);
        }
        if (Address3.Length != 0)
        {
            output.WriteRawTag(170, 5);
            output.WriteString(Address3);
        }
        if (PostalCode.Length != 0)
        {
            output.WriteRawTag(178, 5);
            output.WriteString(PostalCode);
        }
        if (_unknownFields != null)
        {
            // Fields kept from parsing go out after the known ones. Data this class cannot
            // interpret therefore reaches the next reader unchanged.
            _unknownFields.WriteTo(ref output);
        }
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        // Adds, for each non-default field, the tag length plus the encoded value size. Each
        // branch mirrors one in InternalWriteTo, so a field added or removed there must change
        // here too.
        int size = 0;
        // Fields 1 to 15 need a one-byte tag. For example, EmpCode = 300 adds 1 + 2, since 300
        // needs two varint bytes.
        if (EmpCode != 0) size += 1 + CodedOutputStream.ComputeInt32Size(EmpCode);
        // ComputeStringSize covers the length prefix and the UTF-8 bytes. Surname "Abe" therefore
        // adds 1 + (1 + 3) = 5.
        if (Surname.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Surname);
        if (FirstNames.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(FirstNames);
        if (Initials.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Initials);
        if (Title.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Title);
        if (IdNumber.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(IdNumber);
        if (TaxNumber.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(TaxNumber);
        if (PassportNumber.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(PassportNumber);
        if (FullName.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(FullName);
        if (DisplayName.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(DisplayName);
        // From field 16 on the tag takes two bytes, hence 2 instead of 1 here and for every later
        // field.
        if (Status.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(Status);
        // ComputeMessageSize includes the nested message's own length prefix. A nested message of
        // size 0 yields 1, so the branch adds 3.
        if (startDate_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(StartDate);
        if (leaveDate_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(LeaveDate);
        if (appointmentDate_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(AppointmentDate);
        if (incrementDate_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(IncrementDate);
        if (contractEndDate_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(ContractEndDate);
        // Two tag bytes plus one byte for the bool; only true reaches this branch.
        if (IsActive) size += 2 + 1;
        if (IsTerminated) size += 2 + 1;
        if (PayrollSystem.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(PayrollSystem);
        if (DepartmentCode != 0) size += 2 + CodedOutputStream.ComputeInt32Size(DepartmentCode);
        if (DepartmentName.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(DepartmentName);
        if (PostGrade.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(PostGrade);
        if (Occupation.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(Occupation);
        if (SalaryScale.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(SalaryScale);
        if (Notch.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(Notch);
        if (EmployeeType.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(EmployeeType);
        if (EmployeeTypeDescription.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(EmployeeTypeDescription);
        if (birthDate_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(BirthDate);
        if (Gender.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(Gender);
        if (MaritalStatus.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(MaritalStatus);
        if (Language.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(Language);
        if (PaymentMethod.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(PaymentMethod);
        if (PayFrequency.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(PayFrequency);
        if (PayPoint != 0) size += 2 + CodedOutputStream.ComputeInt32Size(PayPoint);
        if (PayPointName.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(PayPointName);
        if (StandardHoursPerPeriod.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(StandardHoursPerPeriod);
        if (BankCode != 0) size += 2 + CodedOutputStream.ComputeInt32Size(BankCode);
        if (BankName.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(BankName);
        if (BankAccountNumber.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(BankAccountNumber);
        if (AccountType.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(AccountType);
        if (DisabilityCode.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(DisabilityCode);
        if (DisabilityDescription.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(DisabilityDescription);
        // Post is sized through its own CalculateSize, wrapped in a length prefix, plus the two
        // bytes of tag 562.
        if (post_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(Post);
        if (Email.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(Email);
        if (CellPhone.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(CellPhone);
        if (WorkPhone.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(WorkPhone);
        if (Address1.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(Address1);
        if (Address2.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(Address2);
        if (Address3.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(Address3);
        if (PostalCode.Length != 0) size += 2 + CodedOutputStream.ComputeStringSize(PostalCode);
        // Unknown fields report their own size, tags included, so no tag bytes are added here.
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    /// <summary>
    /// Folds other into this record with protobuf merge rules. Each non-default number or string in
    /// other overwrites the value here, while defaults in other change nothing, so merging can set
    /// a field but never clear it.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(EmployeeRecord other)
    {
        // A null source is a no-op rather than an error.
        if (other == null)
        {
            return;
        }
        if (other.EmpCode != 0) EmpCode = other.EmpCode;
        if (other.Surname.Length != 0) Surname = other.Surname;
        if (other.FirstNames.Length != 0) FirstNames = other.FirstNames;
        if (other.Initials.Length != 0) Initials = other.Initials;
        if (other.Title.Length != 0) Title = other.Title;
        if (other.IdNumber.Length != 0) IdNumber = other.IdNumber;
        if (other.TaxNumber.Length != 0) TaxNumber = other.TaxNumber;
        if (other.PassportNumber.Length != 0) PassportNumber = other.PassportNumber;
        if (other.FullName.Length != 0) FullName = other.FullName;
        if (other.DisplayName.Length != 0) DisplayName = other.DisplayName;
        // Status "" in other leaves this record's Status as it was. Status "Active" replaces it.
        if (other.Status.Length != 0) Status = other.Status;
        // Nested dates are merged, not replaced. An empty Timestamp is created when this record
        // has none, and the source's fields are merged into it, so this record never holds the
        // source's instance.
        if (other.startDate_ != null)
        {
            if (startDate_ == null) StartDate = new Timestamp();
            StartDate.MergeFrom(other.StartDate);
        }
        if (other.leaveDate_ != null)
        {
            if (leaveDate_ == null) LeaveDate = new Timestamp();
            LeaveDate.MergeFrom(other.LeaveDate);
        }
        if (other.appointmentDate_ != null)
        {
            if (appointmentDate_ == null) AppointmentDate = new Timestamp();
            AppointmentDate.MergeFrom(other.AppointmentDate);
        }
        if (other.incrementDate_ != null)
        {
            if (incrementDate_ == null) IncrementDate = new Timestamp();
            IncrementDate.MergeFrom(other.IncrementDate);
        }
        if (other.contractEndDate_ != null)
        {
            if (contractEndDate_ == null) ContractEndDate = new Timestamp();
            ContractEndDate.MergeFrom(other.ContractEndDate);
        }
        // Only a true in other has any effect. Merging IsActive false into a record with IsActive
        // true leaves it true.
        if (other.IsActive) IsActive = other.IsActive;
        if (other.IsTerminated) IsTerminated = other.IsTerminated;
        if (other.PayrollSystem.Length != 0) PayrollSystem = other.PayrollSystem;
        if (other.DepartmentCode != 0) DepartmentCode = other.DepartmentCode;
        if (other.DepartmentName.Length != 0) DepartmentName = other.DepartmentName;
        if (other.PostGrade.Length != 0) PostGrade = other.PostGrade;
        if (other.Occupation.Length != 0) Occupation = other.Occupation;
        if (other.SalaryScale.Length != 0) SalaryScale = other.SalaryScale;
        if (other.Notch.Length != 0) Notch = other.Notch;
        if (other.EmployeeType.Length != 0) EmployeeType = other.EmployeeType;
        if (other.EmployeeTypeDescription.Length != 0) EmployeeTypeDescription = other.EmployeeTypeDescription;
        if (other.birthDate_ != null)
        {
            if (birthDate_ == null) BirthDate = new Timestamp();
            BirthDate.MergeFrom(other.BirthDate);
        }
        if (other.Gender.Length != 0) Gender = other.Gender;
        if (other.MaritalStatus.Length != 0) MaritalStatus = other.MaritalStatus;
        if (other.Language.Length != 0) Language = other.Language;
        if (other.PaymentMethod.Length != 0) PaymentMethod = other.PaymentMethod;
        if (other.PayFrequency.Length != 0) PayFrequency = other.PayFrequency;
        if (other.PayPoint != 0) PayPoint = other.PayPoint;
        if (other.PayPointName.Length != 0) PayPointName = other.PayPointName;
        if (other.StandardHoursPerPeriod.Length != 0) StandardHoursPerPeriod = other.StandardHoursPerPeriod;
        if (other.BankCode != 0) BankCode = other.BankCode;
        if (other.BankName.Length != 0) BankName = other.BankName;
        if (other.BankAccountNumber.Length != 0) BankAccountNumber = other.BankAccountNumber;
        if (other.AccountType.Length != 0) AccountType = other.AccountType;
        if (other.DisabilityCode.Length != 0) DisabilityCode = other.DisabilityCode;
        if (other.DisabilityDescription.Length != 0) DisabilityDescription = other.DisabilityDescription;
        if (other.post_ != null)
        {
            // Post is merged the same way as the dates, so an existing Post here keeps any fields
            // the source leaves at their defaults.
            if (post_ == null) Post = new PostRecord();
            Post.MergeFrom(other.Post);
        }
        if (other.Email.Length != 0) Email = other.Email;
        if (other.CellPhone.Length != 0) CellPhone = other.CellPhone;
        if (other.WorkPhone.Length != 0) WorkPhone = other.WorkPhone;
        if (other.Address1.Length != 0) Address1 = other.Address1;
        if (other.Address2.Length != 0) Address2 = other.Address2;
        if (other.Address3.Length != 0) Address3 = other.Address3;
        if (other.PostalCode.Length != 0) PostalCode = other.PostalCode;
        // Unknown fields from both records are combined rather than replaced.
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input)
    {
        // ReadRawMessage routes into InternalMergeFrom. Values already set stay unless the input
        // carries a field that overwrites them.
        input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        // Reads tags until ReadTag returns 0 at the end of the input. The switch tests the full
        // decoded tag, which is why its cases read 162 or 258 while InternalWriteTo emits the byte
        // pairs 162, 1 and 130, 2.
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 ends a group. When this record is read as a group, reaching that end tag
            // hands control back to the caller instead of treating it as a field.
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                case 8:
                    // A field that occurs more than once keeps the last value read. An empty
                    // string read from the wire overwrites an earlier value, unlike
                    // MergeFrom(EmployeeRecord).
                    EmpCode = input.ReadInt32();
                    break;
                case 18:
                    Surname = input.ReadString();
                    break;
                case 26:
                    FirstNames = input.ReadString();
                    break;
                case 34:
                    Initials = input.ReadString();
                    break;
                case 42:
                    Title = input.ReadString();
                    break;
                case 50:
                    IdNumber = input.ReadString();
                    break;
                case 58:
                    TaxNumber = input.ReadString();
                    break;
                case 66:
                    PassportNumber = input.ReadString();
                    break;
                case 74:
                    FullName = input.ReadString();
                    break;
                case 82:
                    DisplayName = input.ReadString();
                    break;
                // Decoded tag 162 is field 20 with wire type 2.
                case 162:
                    Status = input.ReadString();
                    break;
                case 170:
                    // The Timestamp is created only on first sight. A second occurrence of field
                    // 21 merges into the same instance instead of replacing it.
                    if (startDate_ == null) StartDate = new Timestamp();
                    // ReadMessage reads the length prefix and then parses that many bytes into the
                    // nested message.
                    input.ReadMessage(StartDate);
                    break;
                case 178:
                    if (leaveDate_ == null) LeaveDate = new Timestamp();
                    input.ReadMessage(LeaveDate);
                    break;
                case 186:
                    if (appointmentDate_ == null) AppointmentDate = new Timestamp();
                    input.ReadMessage(AppointmentDate);
                    break;
                case 194:
                    if (incrementDate_ == null) IncrementDate = new Timestamp();
                    input.ReadMessage(IncrementDate);
                    break;
                case 202:
                    if (contractEndDate_ == null) ContractEndDate = new Timestamp();
                    input.ReadMessage(ContractEndDate);
                    break;
                // Tag 208 is field 26 read as a varint. ReadBool turns any nonzero value into
                // true.
                case 208:
                    IsActive = input.ReadBool();
                    break;
                case 216:
                    IsTerminated = input.ReadBool();
                    break;
                case 242:
                    PayrollSystem = input.ReadString();
                    break;
                case 248:
                    DepartmentCode = input.ReadInt32();
                    break;
                case 258:
                    DepartmentName = input.ReadString();
                    break;
                case 266:
                    PostGrade = input.ReadString();
                    break;
                case 274:
                    Occupation = input.ReadString();
                    break;
                case 282:
                    SalaryScale = input.ReadString();
                    break;
                case 290:
                    Notch = input.ReadString();
                    break;
                case 298:
                    EmployeeType = input.ReadString();
                    break;
                case 306:
                    EmployeeTypeDescription = input.ReadString();
                    break;
                case 322:
                    if (birthDate_ == null) BirthDate = new Timestamp();
                    input.ReadMessage(BirthDate);
                    break;
                case 330:
                    Gender = input.ReadString();
                    break;
                case 338:
                    MaritalStatus = input.ReadString();
                    break;
                case 346:
                    Language = input.ReadString();
                    break;
                case 402:
                    PaymentMethod = input.ReadString();
                    break;
                case 410:
                    PayFrequency = input.ReadString();
                    break;
                case 416:
                    PayPoint = input.ReadInt32();
                    break;
                case 426:
                    PayPointName = input.ReadString();
                    break;
                case 434:
                    StandardHoursPerPeriod = input.ReadString();
                    break;
                case 440:
                    BankCode = input.ReadInt32();
                    break;
                case 450:
                    BankName = input.ReadString();
                    break;
                case 458:
                    BankAccountNumber = input.ReadString();
                    break;
                case 466:
                    AccountType = input.ReadString();
                    break;
                case 482:
                    DisabilityCode = input.ReadString();
                    break;
                case 490:
                    DisabilityDescription = input.ReadString();
                    break;
                case 562:
                    // Tag 562 is field 70. As with the dates, Post is created once and later
                    // occurrences merge into it.
                    if (post_ == null) Post = new PostRecord();
                    input.ReadMessage(Post);
                    break;
                case 642:
                    Email = input.ReadString();
                    break;
                case 650:
                    CellPhone = input.ReadString();
                    break;
                case 658:
                    WorkPhone = input.ReadString();
                    break;
                case 666:
                    Address1 = input.ReadString();
                    break;
                case 674:
                    Address2 = input.ReadString();
                    break;
                case 682:
                    Address3 = input.ReadString();
                    break;
                case 690:
                    PostalCode = input.ReadString();
                    break;
                // Any other tag lands in _unknownFields rather than being rejected. That includes
                // a known field number arriving with an unexpected wire type: field 1 sent as a
                // string arrives as tag 10, not 8.
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
