/*
 * Static lists of the implemented V3 schema message names and common type names, plus a one-line
 * summary of their counts and a fixed source path.
 */
namespace RendaRio.Schema.V3;

public static class V3SchemaCoverageReport
{
    public static IReadOnlyList<string> ImplementedMessages { get; } =
    [
        "WebcastResponse",
        "WebcastMessage",
        "WebcastGiftMessage",
        "WebcastChatMessage",
        "WebcastMemberMessage",
        "WebcastLikeMessage",
        "WebcastRoomUserSeqMessage",
        "WebcastBarrageMessage",
        "Header"
    ];

    public static IReadOnlyList<string> ImplementedCommonTypes { get; } =
    [
        "CommonMessageData",
        "PublicAreaMessageCommon",
        "CommonBarrageContent",
        "User",
        "Picture",
        "Text",
        "TextPiece",
        "UserValue",
        "FansLevelParam",
        "UserGradeParam",
        "Gift",
        "Badge",
        "MatchInfo",
        "Image"
    ];

    /// <summary>
    /// With the lists as shown, this reads "Messages=9, CommonTypes=14, Source=" followed by the
    /// path. The counts come from the lists, so editing a list updates the summary.
    /// </summary>
    public static string Summary =>
        $"Messages={ImplementedMessages.Count}, CommonTypes={ImplementedCommonTypes.Count}, Source=libs/TikTokLiveConnectorRefs_clone/node_modules/tiktok-live-proto/dist/node/v3.js";
}
