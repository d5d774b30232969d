using ProtoBuf;

namespace TikTokLiveSharp.Models.Protobuf;

/// <summary>
/// Represents an abstract base class for all <c>TikTok</c> protobuf messages/structures.
/// </summary>
public abstract class AProtoBase : IExtensible
{
    /// <summary>
    /// Holds fields that protobuf-net does not map to a member, so they are kept across a read and
    /// write.
    /// </summary>
    public IExtension? _extension;

    /// <summary>
    /// Retrieves the <see cref="IExtension"/> object for this instance.
    /// </summary>
    public IExtension GetExtensionObject(bool createIfMissing)
        => Extensible.GetExtensionObject(ref _extension, createIfMissing);
}
