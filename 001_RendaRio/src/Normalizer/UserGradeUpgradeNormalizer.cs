/*
 * Delegates directly to BarrageMessageNormalizer.Normalize with the same four arguments and
 * returns that result as it is.
 */
using RendaRio.Events;
using TikTokLiveSharp.Models.Protobuf.Messages;

namespace RendaRio.Normalizer;

public static class UserGradeUpgradeNormalizer
{
    public static NormalizedBarrageEvent Normalize(
        string method,
        long messageId,
        int rawMsgType,
        BarrageMessage barrageMessage)
    {
        return BarrageMessageNormalizer.Normalize(
            method,
            messageId,
            rawMsgType,
            barrageMessage);
    }
}
