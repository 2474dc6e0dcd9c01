/*
 * Defines four protocol buffer message classes that can be built, copied, compared, sized, written
 * to and parsed from the protobuf binary wire format: a delete request carrying an id, a scan key
 * pairing an id with an integer mode, a scan request nesting that key with a scan type and an
 * indexing mode, and a file-system storage creation input with three strings. Each class keeps its
 * values in private backing fields and treats an empty string or zero as the unset default, which
 * is left off the wire. Fields with tags the class does not recognise go into an unknown-field
 * set, so they survive a parse and a rewrite. Writing relies on CalculateSize and InternalWriteTo
 * agreeing field by field, and parsing runs through InternalMergeFrom, which dispatches on each
 * wire tag. ScanStorageProto holds a ScanStorageKeyProto, so cloning, merging and parsing recurse
 * into that nested message.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace ixvoTra.Sync.Contracts;

/// <summary>
/// Request message with one string field, Id, field number 1; the debugger shows its diagnostic
/// JSON form through ToString.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class DeleteStorageProto : IMessage<DeleteStorageProto>, IEquatable<DeleteStorageProto>,
    IDeepCloneable<DeleteStorageProto>, IBufferMessage
{
    /// <summary>
    /// Field number in the schema; combined with the wire type it gives the tag 10 used when
    /// writing and parsing.
    /// </summary>
    public const int IdFieldNumber = 1;

    /// <summary>
    /// Shared parser whose factory returns a fresh empty instance for each message it parses.
    /// </summary>
    private static readonly MessageParser<DeleteStorageProto> _parser = new(() => new DeleteStorageProto());

    /// <summary>
    /// Holds fields read from the wire whose tags this class does not match; null until such a
    /// field appears, which is why its uses are null-checked or go through UnknownFieldSet helpers.
    /// </summary>
    private UnknownFieldSet _unknownFields;
    /// <summary>
    /// Starts as the empty string rather than null, so Id.Length can be read without a null check;
    /// the setter keeps it non-null.
    /// </summary>
    private string id_ = "";

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public DeleteStorageProto()
    {
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public DeleteStorageProto(DeleteStorageProto other) : this()
    {
        // Strings are immutable, so sharing the reference is enough for an independent copy; the
        // unknown fields are mutable and are cloned.
        id_ = other.id_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<DeleteStorageProto> Parser => _parser;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => ConfiguratorReflection.Descriptor.MessageTypes[4];

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Id
    {
        get => id_;
        // Null is rejected with ArgumentNullException; to clear the field assign the empty string,
        // which is also what leaves it off the wire.
        set => id_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public DeleteStorageProto Clone() => new(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object other) => Equals(other as DeleteStorageProto);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(DeleteStorageProto other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        // String inequality here is an ordinal value comparison; the unknown-field sets are then
        // compared through the static object.Equals, which treats two nulls as equal.
        if (Id != other.Id) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        // Starts at 1 and XORs in each field that differs from its default, so an instance with an
        // empty Id and no unknown fields hashes to 1; skipping defaults is consistent with Equals
        // because skipped fields are equal on both sides.
        var hash = 1;
        if (Id.Length != 0) hash ^= Id.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    /// <summary>
    /// Hands the stream to the buffer-based writer, which calls InternalWriteTo.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Id.Length != 0)
        {
            // Tag 10 is field 1 shifted left three bits with wire type 2 (length-delimited): (1 <<
            // 3) | 2.
            output.WriteRawTag(10);
            output.WriteString(Id);
        }
        // Unknown fields are appended after the known ones, so data carried for field numbers this
        // class lacks is passed on unchanged.
        _unknownFields?.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        var size = 0;
        // One byte for tag 10 plus the length prefix and the UTF-8 bytes; e.g. Id "abc" costs 1 +
        // 1 + 3 = 5 bytes. This sum must stay in step with InternalWriteTo, which writes exactly
        // these bytes.
        if (Id.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Id);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(DeleteStorageProto other)
    {
        if (other == null) return;
        // Only a non-empty Id overwrites the current one, so merging cannot clear a field back to
        // empty; unknown fields from both sides are combined.
        if (other.Id.Length != 0) Id = other.Id;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        // ReadTag returns 0 at the end of the input or of the current length-limited message,
        // which ends the loop.
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 marks the end of a group; returning here lets the enclosing reader
            // consume it when this message is nested inside a group.
            if ((tag & 7) == 4) return;
            switch (tag)
            {
                case 10:
                    // A repeated tag 10 replaces the earlier value, so the last Id on the wire
                    // wins.
                    Id = input.ReadString();
                    break;
                default:
                    // Any other tag, including field 1 arriving with an unexpected wire type, is
                    // stored in the unknown-field set rather than rejected.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Pairs a string Id (field 1) with an integer ScanMode (field 2); ScanStorageProto embeds it as
/// its scan key.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class ScanStorageKeyProto : IMessage<ScanStorageKeyProto>, IEquatable<ScanStorageKeyProto>,
    IDeepCloneable<ScanStorageKeyProto>, IBufferMessage
{
    public const int IdFieldNumber = 1;
    public const int ScanModeFieldNumber = 2;

    private static readonly MessageParser<ScanStorageKeyProto> _parser = new(() => new ScanStorageKeyProto());

    private UnknownFieldSet _unknownFields;
    private string id_ = "";
    /// <summary>
    /// ScanMode is a plain int with 0 as its default; a value of 0 is skipped on write.
    /// </summary>
    private int scanMode_;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ScanStorageKeyProto()
    {
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ScanStorageKeyProto(ScanStorageKeyProto other) : this()
    {
        id_ = other.id_;
        scanMode_ = other.scanMode_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<ScanStorageKeyProto> Parser => _parser;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => ConfiguratorReflection.Descriptor.MessageTypes[5];

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Id
    {
        get => id_;
        set => id_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int ScanMode
    {
        get => scanMode_;
        // Any int is accepted; no range check is made here.
        set => scanMode_ = value;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ScanStorageKeyProto Clone() => new(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object other) => Equals(other as ScanStorageKeyProto);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(ScanStorageKeyProto other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        if (Id != other.Id) return false;
        if (ScanMode != other.ScanMode) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        var hash = 1;
        if (Id.Length != 0) hash ^= Id.GetHashCode();
        // A ScanMode of 0 adds nothing to the hash, matching its omission from the wire.
        if (ScanMode != 0) hash ^= ScanMode.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Id.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(Id);
        }
        if (ScanMode != 0)
        {
            // Tag 16 is (2 << 3) | 0: field 2 as a varint.
            output.WriteRawTag(16);
            output.WriteInt32(ScanMode);
        }
        _unknownFields?.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        var size = 0;
        if (Id.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Id);
        // ComputeInt32Size gives the varint length, so ScanMode 1 costs 1 + 1 = 2 bytes and 300
        // costs 1 + 2 = 3. A negative value costs 1 + 10 = 11, because negative int32 values are
        // sign-extended to 64 bits on the wire.
        if (ScanMode != 0) size += 1 + CodedOutputStream.ComputeInt32Size(ScanMode);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(ScanStorageKeyProto other)
    {
        if (other == null) return;
        if (other.Id.Length != 0) Id = other.Id;
        // A zero in other counts as unset and leaves the current ScanMode in place.
        if (other.ScanMode != 0) ScanMode = other.ScanMode;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4) return;
            switch (tag)
            {
                case 10:
                    Id = input.ReadString();
                    break;
                case 16:
                    ScanMode = input.ReadInt32();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Scan request that nests a ScanStorageKeyProto as field 1 alongside integer ScanType and
/// IndexingMode fields; unlike the string fields, the nested key can be null, and null means
/// absent.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class ScanStorageProto : IMessage<ScanStorageProto>, IEquatable<ScanStorageProto>,
    IDeepCloneable<ScanStorageProto>, IBufferMessage
{
    public const int ScanKeyFieldNumber = 1;
    public const int ScanTypeFieldNumber = 2;
    public const int IndexingModeFieldNumber = 3;

    private static readonly MessageParser<ScanStorageProto> _parser = new(() => new ScanStorageProto());

    private UnknownFieldSet _unknownFields;
    /// <summary>
    /// Null until set or parsed; presence is tested by null rather than by emptiness, so an empty
    /// but non-null key is still written.
    /// </summary>
    private ScanStorageKeyProto scanKey_;
    private int scanType_;
    private int indexingMode_;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ScanStorageProto()
    {
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ScanStorageProto(ScanStorageProto other) : this()
    {
        // The nested key is cloned, not shared, so changes to the copy's key do not reach the
        // original; a null key stays null.
        scanKey_ = other.scanKey_?.Clone();
        scanType_ = other.scanType_;
        indexingMode_ = other.indexingMode_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<ScanStorageProto> Parser => _parser;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => ConfiguratorReflection.Descriptor.MessageTypes[6];

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ScanStorageKeyProto ScanKey
    {
        get => scanKey_;
        // Accepts null, which removes the key from the message and from its encoded form.
        set => scanKey_ = value;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int ScanType
    {
        get => scanType_;
        set => scanType_ = value;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int IndexingMode
    {
        get => indexingMode_;
        set => indexingMode_ = value;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ScanStorageProto Clone() => new(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object other) => Equals(other as ScanStorageProto);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(ScanStorageProto other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        // Compares nested keys by value through ScanStorageKeyProto.Equals; two null keys count as
        // equal.
        if (!Equals(ScanKey, other.ScanKey)) return false;
        if (ScanType != other.ScanType) return false;
        if (IndexingMode != other.IndexingMode) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        var hash = 1;
        // Uses the nested key's value-based hash, so two scans with equal keys hash alike.
        if (scanKey_ != null) hash ^= ScanKey.GetHashCode();
        if (ScanType != 0) hash ^= ScanType.GetHashCode();
        if (IndexingMode != 0) hash ^= IndexingMode.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (scanKey_ != null)
        {
            output.WriteRawTag(10);
            // WriteMessage writes the key's size as a length prefix followed by its bytes, after
            // tag 10 = (1 << 3) | 2; an empty non-null key still produces the two bytes 10 and 0.
            output.WriteMessage(ScanKey);
        }
        if (ScanType != 0)
        {
            output.WriteRawTag(16);
            output.WriteInt32(ScanType);
        }
        if (IndexingMode != 0)
        {
            // Tag 24 is (3 << 3) | 0: field 3 as a varint.
            output.WriteRawTag(24);
            output.WriteInt32(IndexingMode);
        }
        _unknownFields?.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        var size = 0;
        // ComputeMessageSize counts the nested key's bytes plus their length prefix; a key with Id
        // "ab" and ScanMode 0 is 4 bytes, so this adds 1 + 1 + 4 = 6.
        if (scanKey_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(ScanKey);
        if (ScanType != 0) size += 1 + CodedOutputStream.ComputeInt32Size(ScanType);
        if (IndexingMode != 0) size += 1 + CodedOutputStream.ComputeInt32Size(IndexingMode);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(ScanStorageProto other)
    {
        if (other == null) return;
        // A key present in other is merged field by field into this key, which is created empty
        // first if needed, instead of replacing it; this key keeps its Id when other's key sets
        // only ScanMode.
        if (other.scanKey_ != null)
        {
            if (scanKey_ == null) ScanKey = new ScanStorageKeyProto();
            ScanKey.MergeFrom(other.ScanKey);
        }
        if (other.ScanType != 0) ScanType = other.ScanType;
        if (other.IndexingMode != 0) IndexingMode = other.IndexingMode;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4) return;
            switch (tag)
            {
                case 10:
                    // A second occurrence of field 1 merges into the existing key instead of
                    // replacing it; ReadMessage limits reading to the length prefix, so the nested
                    // loop stops at the key's end.
                    if (scanKey_ == null) ScanKey = new ScanStorageKeyProto();
                    input.ReadMessage(ScanKey);
                    break;
                case 16:
                    ScanType = input.ReadInt32();
                    break;
                case 24:
                    IndexingMode = input.ReadInt32();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Input message with three string fields, ComputerName, Path and SyncInstanceId, numbered 1 to 3.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class CreateFileSystemStorageInputProto : IMessage<CreateFileSystemStorageInputProto>,
    IEquatable<CreateFileSystemStorageInputProto>, IDeepCloneable<CreateFileSystemStorageInputProto>, IBufferMessage
{
    public const int ComputerNameFieldNumber = 1;
    public const int PathFieldNumber = 2;
    public const int SyncInstanceIdFieldNumber = 3;

    private static readonly MessageParser<CreateFileSystemStorageInputProto> _parser =
        new(() => new CreateFileSystemStorageInputProto());

    private UnknownFieldSet _unknownFields;
    private string computerName_ = "";
    private string path_ = "";
    /// <summary>
    /// All three strings start empty and the setters keep them non-null, so the Length checks below
    /// cannot throw.
    /// </summary>
    private string syncInstanceId_ = "";

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public CreateFileSystemStorageInputProto()
    {
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public CreateFileSystemStorageInputProto(CreateFileSystemStorageInputProto other) : this()
    {
        computerName_ = other.computerName_;
        path_ = other.path_;
        syncInstanceId_ = other.syncInstanceId_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<CreateFileSystemStorageInputProto> Parser => _parser;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => ConfiguratorReflection.Descriptor.MessageTypes[7];

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string ComputerName
    {
        get => computerName_;
        set => computerName_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Path
    {
        get => path_;
        set => path_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string SyncInstanceId
    {
        get => syncInstanceId_;
        set => syncInstanceId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public CreateFileSystemStorageInputProto Clone() => new(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object other) => Equals(other as CreateFileSystemStorageInputProto);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(CreateFileSystemStorageInputProto other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        // Each string is compared ordinally, and the comparison stops at the first field that
        // differs.
        if (ComputerName != other.ComputerName) return false;
        if (Path != other.Path) return false;
        if (SyncInstanceId != other.SyncInstanceId) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        var hash = 1;
        if (ComputerName.Length != 0) hash ^= ComputerName.GetHashCode();
        if (Path.Length != 0) hash ^= Path.GetHashCode();
        if (SyncInstanceId.Length != 0) hash ^= SyncInstanceId.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (ComputerName.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(ComputerName);
        }
        if (Path.Length != 0)
        {
            // Tags 10, 18 and 26 are fields 1, 2 and 3 with wire type 2, each computed as (n << 3)
            // | 2.
            output.WriteRawTag(18);
            output.WriteString(Path);
        }
        if (SyncInstanceId.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(SyncInstanceId);
        }
        _unknownFields?.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        var size = 0;
        if (ComputerName.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ComputerName);
        // Path is counted in UTF-8 bytes, so non-ASCII characters take more than one byte; e.g. a
        // 4-character path with one two-byte character costs 1 + 1 + 5 = 7.
        if (Path.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Path);
        if (SyncInstanceId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(SyncInstanceId);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CreateFileSystemStorageInputProto other)
    {
        if (other == null) return;
        // Each non-empty string in other overwrites the current one independently, so merging an
        // input that sets only Path keeps ComputerName and SyncInstanceId.
        if (other.ComputerName.Length != 0) ComputerName = other.ComputerName;
        if (other.Path.Length != 0) Path = other.Path;
        if (other.SyncInstanceId.Length != 0) SyncInstanceId = other.SyncInstanceId;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // A group end stops this message's parsing, as in the other classes, before the tag is
            // matched.
            if ((tag & 7) == 4) return;
            switch (tag)
            {
                case 10:
                    ComputerName = input.ReadString();
                    break;
                case 18:
                    Path = input.ReadString();
                    break;
                case 26:
                    SyncInstanceId = input.ReadString();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
