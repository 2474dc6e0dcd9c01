/*
 * Holds one search request and converts it to and from the protobuf wire format. The request has a
 * list of storage ids, a single text string, five further string lists and one flag. Parsing
 * starts from an empty instance made by the parser, and `MergeFrom(CodedInputStream)` reaches
 * `InternalMergeFrom`, which fills fields tag by tag. Writing goes from `WriteTo` to
 * `InternalWriteTo`, and `CalculateSize` must predict exactly the bytes that method emits.
 * Equality, hashing, cloning, merging and serialization all read the same private fields plus
 * `_unknownFields`. Default values (empty text, false flag, empty lists) are left out on the wire
 * and in the hash.
 */
using ixvoTra.Sync.Shared;
using Google.Protobuf.Collections;

namespace ixvoTra.Sync.Contracts;

/// <summary>
/// The DebuggerDisplay attribute makes the debugger show the `ToString` JSON form. The interfaces
/// let generic protobuf code parse, write, clone and compare this type without knowing it.
/// </summary>
[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class MessageSearchQueryRequestProto : global::Google.Protobuf.IMessage<MessageSearchQueryRequestProto>,
    global::Google.Protobuf.IMessage, global::System.IEquatable<MessageSearchQueryRequestProto>,
    global::Google.Protobuf.IDeepCloneable<MessageSearchQueryRequestProto>, global::Google.Protobuf.IBufferMessage
{
    /// <summary>
    /// Stays null until parsing or merging meets a tag this class does not recognize. It keeps such
    /// fields so that writing the message back does not drop them.
    /// </summary>
    private global::Google.Protobuf.UnknownFieldSet _unknownFields;

    /// <summary>
    ///     Field number for the "StorageIdList" field.
    /// </summary>
    public const int StorageIdListFieldNumber = 1;

    /// <summary>Gets the parser.</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.MessageParser<MessageSearchQueryRequestProto> Parser => _parser;

    /// <summary>Gets the descriptor.</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor =>
        global::ixvoTra.Sync.Contracts.ConfiguratorReflection.Descriptor.MessageTypes[33];

    /// <summary>
    /// The explicit interface member forwards to the static descriptor, so code holding an
    /// `IMessage` sees the same descriptor as code that names the type.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    global::Google.Protobuf.Reflection.MessageDescriptor global::Google.Protobuf.IMessage.Descriptor => Descriptor;

    /// <summary>
    /// Does nothing itself: the field initializers already give empty lists, an empty `Text` and a
    /// false `WideNarrow`.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MessageSearchQueryRequestProto()
    {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MessageSearchQueryRequestProto(MessageSearchQueryRequestProto other) : this()
    {
        // Each list is cloned so that later adds or removes on the copy leave the source
        // untouched. Strings are immutable, so `text_` can be shared.
        storageIdList_ = other.storageIdList_.Clone();
        text_ = other.text_;
        content_ = other.content_.Clone();
        subject_ = other.subject_.Clone();
        sender_ = other.sender_.Clone();
        recipients_ = other.recipients_.Clone();
        attachments_ = other.attachments_.Clone();
        wideNarrow_ = other.wideNarrow_;
        _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MessageSearchQueryRequestProto Clone()
    {
        // Deep copy through the copy constructor, including the unknown fields.
        return new MessageSearchQueryRequestProto(this);
    }

    /// <summary>Field number for the "Text" field.</summary>
    public const int TextFieldNumber = 2;

    /// <summary>
    /// Has no setter, and the backing field is readonly, so every caller edits the same list
    /// instance in place and it can never be replaced or set to null.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.Collections.RepeatedField<string> StorageIdList => storageIdList_;

    /// <summary>
    ///     Field number for the "Content" field.
    /// </summary>
    public const int ContentFieldNumber = 3;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Text
    {
        get => text_;
        // Rejects null with an exception, so `Text` is never null. `GetHashCode`,
        // `InternalWriteTo` and `CalculateSize` read `Text.Length` without a null check and rely
        // on this.
        set => text_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
    }

    /// <summary>
    ///     Field number for the "Subject" field.
    /// </summary>
    public const int SubjectFieldNumber = 4;

    /// <summary>
    ///     Field number for the "Sender" field.
    /// </summary>
    public const int SenderFieldNumber = 5;

    /// <summary>
    ///     Field number for the "Recipients" field.
    /// </summary>
    public const int RecipientsFieldNumber = 6;

    /// <summary>
    ///     Field number for the "Attachments" field.
    /// </summary>
    public const int AttachmentsFieldNumber = 7;

    /// <summary>
    /// Uses the same get-only list pattern as `StorageIdList`, and so do `Subject`, `Sender`,
    /// `Recipients` and `Attachments` below.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.Collections.RepeatedField<string> Content => content_;

    /// <summary>
    ///     Field number for the "WideNarrow" field.
    /// </summary>
    public const int WideNarrowFieldNumber = 8;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.Collections.RepeatedField<string> Subject => subject_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.Collections.RepeatedField<string> Sender => sender_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.Collections.RepeatedField<string> Recipients => recipients_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.Collections.RepeatedField<string> Attachments => attachments_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool WideNarrow
    {
        get => wideNarrow_;
        set => wideNarrow_ = value;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other)
    {
        // The `as` cast yields null for any other type, which the typed overload turns into false.
        return Equals(other as MessageSearchQueryRequestProto);
    }

    /// <summary>
    /// Checks null and reference identity first, then compares fields in field-number order and
    /// returns at the first difference. List equality is element by element in order, so ["a","b"]
    /// and ["b","a"] are not equal.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(MessageSearchQueryRequestProto other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(other, this))
        {
            return true;
        }

        if (!storageIdList_.Equals(other.storageIdList_))
        {
            return false;
        }

        if (Text != other.Text)
        {
            return false;
        }

        if (!content_.Equals(other.content_))
        {
            return false;
        }

        if (!subject_.Equals(other.subject_))
        {
            return false;
        }

        if (!sender_.Equals(other.sender_))
        {
            return false;
        }

        if (!recipients_.Equals(other.recipients_))
        {
            return false;
        }

        if (!attachments_.Equals(other.attachments_))
        {
            return false;
        }

        if (WideNarrow != other.WideNarrow)
        {
            return false;
        }

        // The static `object.Equals` treats two null unknown-field sets as equal.
        return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        // Combines field hashes by XOR, starting from 1. Empty text and a false flag are skipped,
        // so a fresh instance and one whose text was set to "" hash alike, matching `Equals`.
        var hash = 1;
        hash ^= storageIdList_.GetHashCode();
        if (Text.Length != 0)
        {
            hash ^= Text.GetHashCode();
        }

        hash ^= content_.GetHashCode();
        hash ^= subject_.GetHashCode();
        hash ^= sender_.GetHashCode();
        hash ^= recipients_.GetHashCode();
        hash ^= attachments_.GetHashCode();
        if (WideNarrow)
        {
            hash ^= WideNarrow.GetHashCode();
        }

        if (_unknownFields is not null)
        {
            hash ^= _unknownFields.GetHashCode();
        }

        return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString()
    {
        // Produces the JSON diagnostic form that the DebuggerDisplay attribute shows.
        return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(global::Google.Protobuf.CodedOutputStream output)
    {
        // Hands the stream to the buffer-based path, which ends in `InternalWriteTo`.
        output.WriteRawMessage(this);
    }

    /// <summary>
    /// The factory gives each parse a fresh empty instance to merge into.
    /// </summary>
    private static readonly global::Google.Protobuf.MessageParser<MessageSearchQueryRequestProto> _parser =
        new(() => new MessageSearchQueryRequestProto());

    /// <summary>
    /// Tag 10 is (1 &lt;&lt; 3) | 2, meaning field 1 with the length-delimited wire type. Each list
    /// element is written with its own tag and length.
    /// </summary>
    private static readonly global::Google.Protobuf.FieldCodec<string> _repeated_storageIdList_codec
        = global::Google.Protobuf.FieldCodec.ForString(10);

    private readonly global::Google.Protobuf.Collections.RepeatedField<string> storageIdList_ = new();

    private string text_ = "";

    /// <summary>
    /// Tags follow the same formula for fields 3 to 7: 26, 34, 42, 50 and 58.
    /// </summary>
    private static readonly global::Google.Protobuf.FieldCodec<string> _repeated_content_codec
        = global::Google.Protobuf.FieldCodec.ForString(26);

    private readonly global::Google.Protobuf.Collections.RepeatedField<string> content_ = new();

    private static readonly global::Google.Protobuf.FieldCodec<string> _repeated_subject_codec
        = global::Google.Protobuf.FieldCodec.ForString(34);

    private readonly global::Google.Protobuf.Collections.RepeatedField<string> subject_ = new();

    private static readonly global::Google.Protobuf.FieldCodec<string> _repeated_sender_codec
        = global::Google.Protobuf.FieldCodec.ForString(42);

    private readonly global::Google.Protobuf.Collections.RepeatedField<string> sender_ = new();

    private static readonly global::Google.Protobuf.FieldCodec<string> _repeated_recipients_codec
        = global::Google.Protobuf.FieldCodec.ForString(50);

    private readonly global::Google.Protobuf.Collections.RepeatedField<string> recipients_ = new();

    private static readonly global::Google.Protobuf.FieldCodec<string> _repeated_attachments_codec
        = global::Google.Protobuf.FieldCodec.ForString(58);

    private readonly global::Google.Protobuf.Collections.RepeatedField<string> attachments_ = new();

    private bool wideNarrow_;

    /// <summary>
    /// Writes fields in ascending field-number order and omits empty text and a false flag, then
    /// appends any unknown fields.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void global::Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output)
    {
        storageIdList_.WriteTo(ref output, _repeated_storageIdList_codec);
        if (Text.Length != 0)
        {
            // Tag 18 is (2 << 3) | 2, meaning field 2, length-delimited.
            output.WriteRawTag(18);
            output.WriteString(Text);
        }

        content_.WriteTo(ref output, _repeated_content_codec);
        subject_.WriteTo(ref output, _repeated_subject_codec);
        sender_.WriteTo(ref output, _repeated_sender_codec);
        recipients_.WriteTo(ref output, _repeated_recipients_codec);
        attachments_.WriteTo(ref output, _repeated_attachments_codec);
        if (WideNarrow)
        {
            // Tag 64 is (8 << 3) | 0, meaning field 8 with the varint wire type.
            output.WriteRawTag(64);
            output.WriteBool(WideNarrow);
        }

        if (_unknownFields != null)
        {
            // Written last, so that unrecognized fields read earlier round-trip unchanged.
            _unknownFields.WriteTo(ref output);
        }
    }

    /// <summary>
    /// Must apply the same conditions as `InternalWriteTo`, field by field. If the two disagree, a
    /// buffer sized from this result will not match what is written.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        var size = 0;
        size += storageIdList_.CalculateSize(_repeated_storageIdList_codec);
        if (Text.Length != 0)
        {
            // One byte for tag 18, since it is below 128, plus the length prefix and the UTF-8
            // bytes. For "ab" that is 1 + 1 + 2 = 4.
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(Text);
        }

        size += content_.CalculateSize(_repeated_content_codec);
        size += subject_.CalculateSize(_repeated_subject_codec);
        size += sender_.CalculateSize(_repeated_sender_codec);
        size += recipients_.CalculateSize(_repeated_recipients_codec);
        size += attachments_.CalculateSize(_repeated_attachments_codec);
        if (WideNarrow)
        {
            // One tag byte plus one varint byte for true.
            size += 1 + 1;
        }

        if (_unknownFields is not null)
        {
            size += _unknownFields.CalculateSize();
        }

        return size;
    }

    /// <summary>
    /// Lists from `other` are appended, not replaced, while scalars are copied only when they are
    /// not the default. If this has Text "x" and `other` has "", Text stays "x". A false
    /// `WideNarrow` in `other` never clears a true one here.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(MessageSearchQueryRequestProto other)
    {
        if (other == null)
        {
            return;
        }

        storageIdList_.Add(other.storageIdList_);
        if (other.Text.Length != 0)
        {
            Text = other.Text;
        }

        content_.Add(other.content_);
        subject_.Add(other.subject_);
        sender_.Add(other.sender_);
        recipients_.Add(other.recipients_);
        attachments_.Add(other.attachments_);
        if (other.WideNarrow)
        {
            WideNarrow = other.WideNarrow;
        }

        // Combines both unknown-field sets so that neither side's unrecognized data is lost.
        _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(global::Google.Protobuf.CodedInputStream input)
    {
        // Routes through `ReadRawMessage` into `InternalMergeFrom`. Because lists are appended,
        // parsing into an instance that already has entries adds to them.
        input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void global::Google.Protobuf.IBufferMessage.InternalMergeFrom(ref global::Google.Protobuf.ParseContext input)
    {
        // The loop stops when `ReadTag` returns 0, which marks the end of the input.
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // The low three bits of a tag are the wire type, and 4 is the end-group type.
            if ((tag & 7) == 4)
            {
                // Abort on any end group tag.
                return;
            }

            switch (tag)
            {
                default:
                {
                    // Any tag not listed below is kept rather than rejected. This includes a known
                    // field number with an unexpected wire type: field 8 sent length-delimited
                    // arrives as tag 66 and lands here.
                    _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                }
                case 10:
                {
                    // Entries are appended, so if field 1 occurs several times in the input, all
                    // of its values accumulate in order.
                    storageIdList_.AddEntriesFrom(ref input, _repeated_storageIdList_codec);
                    break;
                }
                case 18:
                {
                    // If field 2 appears more than once, the last value read wins.
                    Text = input.ReadString();
                    break;
                }
                case 26:
                {
                    content_.AddEntriesFrom(ref input, _repeated_content_codec);
                    break;
                }
                case 34:
                {
                    subject_.AddEntriesFrom(ref input, _repeated_subject_codec);
                    break;
                }
                case 42:
                {
                    sender_.AddEntriesFrom(ref input, _repeated_sender_codec);
                    break;
                }
                case 50:
                {
                    recipients_.AddEntriesFrom(ref input, _repeated_recipients_codec);
                    break;
                }
                case 58:
                {
                    attachments_.AddEntriesFrom(ref input, _repeated_attachments_codec);
                    break;
                }
                case 64:
                {
                    // If field 8 repeats, the last value read wins.
                    WideNarrow = input.ReadBool();
                    break;
                }
            }
        }
    }
}
