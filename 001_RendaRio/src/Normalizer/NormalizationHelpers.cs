/*
 * Shared lookups the normalizers use to pull text, ids, avatars, timestamps and users out of
 * TikTokLiveSharp protobuf objects without null checks at each call site. The string helpers
 * return a trimmed value or string.Empty, never null. The barrage helpers also return a path
 * string naming where a user or text was found, so callers can record its source.
 */
using TikTokLiveSharp.Models.Protobuf.Messages;
using TikTokLiveSharp.Models.Protobuf.Objects;

namespace RendaRio.Normalizer;

internal static class NormalizationHelpers
{
    /// <summary>
    /// Returns the first argument that is neither null nor whitespace, trimmed; for example (null,
    /// "  ", " 42 ") gives "42".
    /// </summary>
    public static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Prefers the first non-blank entry in Urls, then Uri, then OpenWebUrl; a null image gives
    /// empty.
    /// </summary>
    public static string GetImageUrl(Image? image)
    {
        if (image?.Urls is not null)
        {
            foreach (var url in image.Urls)
            {
                if (!string.IsNullOrWhiteSpace(url))
                    return url.Trim();
            }
        }

        return FirstNonEmpty(image?.Uri, image?.OpenWebUrl);
    }

    /// <summary>
    /// Joins the pieces with no separator. For each piece a non-blank string value wins, else the
    /// name of a referenced user, else the pattern key in braces; pieces with none of these are
    /// dropped. Only the joined result is trimmed, so "Hi ", user bob and key x give "Hi bob{x}".
    /// </summary>
    public static string BuildDisplayText(Text? text)
    {
        if (text?.PiecesList is null || text.PiecesList.Count == 0)
            return string.Empty;

        var values = new List<string>();
        foreach (var piece in text.PiecesList)
        {
            if (piece is null)
                continue;

            if (!string.IsNullOrWhiteSpace(piece.StringValue))
            {
                values.Add(piece.StringValue);
                continue;
            }

            var user = piece.UserValue?.User;
            var userName = FirstNonEmpty(user?.NickName, user?.DisplayId, user?.IdStr);
            if (!string.IsNullOrWhiteSpace(userName))
            {
                values.Add(userName);
                continue;
            }

            if (!string.IsNullOrWhiteSpace(piece.PatternRefValue?.Key))
                values.Add("{" + piece.PatternRefValue.Key + "}");
        }

        return string.Concat(values).Trim();
    }

    /// <summary>
    /// True when any of the four identity strings is non-blank or Id is positive.
    /// </summary>
    public static bool HasMeaningfulUser(User? user)
    {
        if (user is null)
            return false;

        return !string.IsNullOrWhiteSpace(user.DisplayId)
            || !string.IsNullOrWhiteSpace(user.IdStr)
            || !string.IsNullOrWhiteSpace(user.NickName)
            || !string.IsNullOrWhiteSpace(user.SecUid)
            || user.Id > 0;
    }

    /// <summary>
    /// IdStr wins over the numeric Id; a blank IdStr together with an Id of 0 or below gives empty.
    /// </summary>
    public static string BuildUserId(User? user)
    {
        return FirstNonEmpty(user?.IdStr, user?.Id is > 0 ? user.Id.ToString() : string.Empty);
    }

    /// <summary>
    /// A missing header yields 0 here and in ResolveRoomId.
    /// </summary>
    public static long ResolveTimestamp(Header? header)
    {
        return header?.CreateTime ?? 0;
    }

    public static long ResolveRoomId(Header? header)
    {
        return header?.RoomId ?? 0;
    }

    /// <summary>
    /// Tries the keys in order and returns the first non-blank value, trimmed. An absent or empty
    /// map, or no match, gives empty.
    /// </summary>
    public static string GetEventParamValue(BarrageEvent? barrageEvent, params string[] keys)
    {
        if (barrageEvent?.ParamsMap is null || barrageEvent.ParamsMap.Count == 0)
            return string.Empty;

        foreach (var key in keys)
        {
            if (barrageEvent.ParamsMap.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Searches in order: the message's own User, users embedded in Content pieces, users in
    /// CommonBarrageContent pieces, then the FansLevelParam and UserGradeParam users. Only users
    /// passing HasMeaningfulUser count. The path records where the match was found, including the
    /// piece index, and is empty when nothing matches.
    /// </summary>
    public static (User? User, string Path) TryResolvePrimaryUser(BarrageMessage? barrageMessage)
    {
        if (HasMeaningfulUser(barrageMessage?.User))
            return (barrageMessage!.User, "BarrageMessage.User");

        if (barrageMessage?.Content?.PiecesList is not null)
        {
            for (var i = 0; i < barrageMessage.Content.PiecesList.Count; i++)
            {
                var user = barrageMessage.Content.PiecesList[i]?.UserValue?.User;
                if (HasMeaningfulUser(user))
                    return (user, $"BarrageMessage.Content.PiecesList[{i}].UserValue.User");
            }
        }

        if (barrageMessage?.CommonBarrageContent?.PiecesList is not null)
        {
            for (var i = 0; i < barrageMessage.CommonBarrageContent.PiecesList.Count; i++)
            {
                var user = barrageMessage.CommonBarrageContent.PiecesList[i]?.UserValue?.User;
                if (HasMeaningfulUser(user))
                    return (user, $"BarrageMessage.CommonBarrageContent.PiecesList[{i}].UserValue.User");
            }
        }

        if (HasMeaningfulUser(barrageMessage?.FansLevelParam?.User))
            return (barrageMessage!.FansLevelParam!.User, "BarrageMessage.FansLevelParam.User");

        if (HasMeaningfulUser(barrageMessage?.UserGradeParam?.User))
            return (barrageMessage!.UserGradeParam!.User, "BarrageMessage.UserGradeParam.User");

        return (null, string.Empty);
    }

    /// <summary>
    /// Content wins whenever it is non-null, even if it has no pieces; CommonBarrageContent is used
    /// only when Content is null.
    /// </summary>
    public static (Text? Text, string Path) ResolvePrimaryText(BarrageMessage? barrageMessage)
    {
        if (barrageMessage?.Content is not null)
            return (barrageMessage.Content, "BarrageMessage.Content");

        if (barrageMessage?.CommonBarrageContent is not null)
            return (barrageMessage.CommonBarrageContent, "BarrageMessage.CommonBarrageContent");

        return (null, string.Empty);
    }
}
