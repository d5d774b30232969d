/*
 * Protobuf contracts for display text: a key and pattern, plus pieces that each hold a string, a
 * user or a pattern reference. In the tests a user piece reads as its nickname and a pattern
 * reference with key lv reads as {lv}, so the pieces join to "Ann reached member Lv{lv}".
 */
using ProtoBuf;

namespace TikTokLiveSharp.Models.Protobuf.Objects;

/// <summary>
/// A display text: a pattern with its key, and the pieces that fill it.
/// </summary>
[ProtoContract]
public class Text : AProtoBase
{
    [ProtoMember(1)] public string? Key { get; set; }
    [ProtoMember(2)] public string? DefaultPattern { get; set; }
    [ProtoMember(4)] public List<TextPiece> PiecesList { get; set; } = new();
}

[ProtoContract]
public class TextPiece : AProtoBase
{
    [ProtoMember(11)] public string? StringValue { get; set; }
    [ProtoMember(21)] public TextPieceUser? UserValue { get; set; }
    [ProtoMember(24)] public TextPiecePatternRef? PatternRefValue { get; set; }
}

[ProtoContract]
public class TextPieceUser : AProtoBase
{
    [ProtoMember(1)] public User? User { get; set; }
}

[ProtoContract]
public class TextPiecePatternRef : AProtoBase
{
    [ProtoMember(1)] public string? Key { get; set; }
    [ProtoMember(2)] public string? DefaultPattern { get; set; }
}
