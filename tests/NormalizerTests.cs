/*
 * Tests of the event normalizers. Most cases build a message model and either serialize and
 * dispatch it through the Normalize helper, or hand it straight to one normalizer, then check the
 * normalized fields. Together they pin the precedence rules. These cover where a user's ids, name
 * and level come from, which source decides the chat flags, how a barrage key and pattern pick its
 * type, and how a gift's name, count and streak end are chosen.
 */
using RendaRio.Events;
using RendaRio.Normalizer;
using RendaRio.Protocol;
using RendaRio.Schema.V3;
using TikTokLiveSharp.Events.V3;
using TikTokLiveSharp.Models.Protobuf.Messages;
using TikTokLiveSharp.Models.Protobuf.Objects;
using static Backend.Tests.FrameTests;

namespace Backend.Tests;

public sealed class NormalizerTests
{
    /// <summary>
    /// Ann exercises the user mapping: IdStr u9 becomes UserId and DisplayId ann the unique id. The
    /// blank first avatar URL is passed over for large.webp.
    /// </summary>
    private static readonly User Ann = new() { Id = 9, IdStr = "u9", NickName = "Ann", DisplayId = "ann", AvatarLarge = new Image { Urls = { " ", "large.webp" } } };

    /// <summary>
    /// Serializes the message, then dispatches and normalizes it as the transport does.
    /// </summary>
    private static NormalizedWebcastEvent Normalize(string method, object message) =>
        WebcastEventNormalizer.Normalize(WebcastMessageDispatcher.Dispatch(method, 77, 1, Bytes(message)));

    private static Text Pieces(string key, string pattern, params TextPiece[] pieces)
    {
        var text = new Text { Key = key, DefaultPattern = pattern };
        text.PiecesList.AddRange(pieces);
        return text;
    }

    [Fact]
    public void Gift_IsNormalized()
    {
        var gift = Assert.IsType<NormalizedGiftEvent>(Normalize("WebcastGiftMessage", new GiftMessage
        {
            Header = new Header { RoomId = 5, CreateTime = 100 },
            RepeatCount = 2,
            User = Ann,
            Gift = new Gift { Id = 11, Name = "Rose", DiamondCount = 5, IsStreakable = true },
        }));

        // MessageId 77 is the id the Normalize helper passes to Dispatch, while room id 5 and
        // timestamp 100 come from the Header.
        Assert.Equal((NormalizedWebcastEventType.Gift, 77L, 5L, 100L), (gift.EventType, gift.MessageId, gift.RoomId, gift.Timestamp));
        Assert.Equal(("u9", "ann", "Ann", "large.webp"), (gift.UserId, gift.UserUniqueId, gift.Nickname, gift.ProfilePictureUrl));
        // GiftCount is RepeatCount 2 because ComboCount is left at 0. A streakable gift with
        // RepeatEnd 0 is not finished.
        Assert.Equal(("Ann sent Rose", 11L, 2L, 5L, false), (gift.Message, gift.GiftId, gift.GiftCount, gift.DiamondCount, gift.StreakFinished));
    }

    [Fact]
    public void Chat_IsNormalized()
    {
        var chat = Assert.IsType<NormalizedChatEvent>(Normalize("WebcastChatMessage", new ChatMessage
        {
            User = new User { NickName = "Ann", TopVipNo = 2, Pay_Grade = new User.PayGrade { Level = 30 } },
            Content = "hi",
            UserIdentity = new UserIdentity { IsAnchor = true, IsModeratorOfAnchor = true },
        }));

        Assert.Equal(("hi", "hi", "Ann"), (chat.Content, chat.Message, chat.Nickname));
        // Host and moderator come from UserIdentity; because an identity is present, follower and
        // subscriber are false rather than read from User.
        Assert.Equal((true, false, true, false), (chat.IsHost, chat.IsFollower, chat.IsModerator, chat.IsSubscriber));
        // The fan level 30 is Pay_Grade.Level, as this user has no fans club data.
        Assert.Equal((true, 2, 30), (chat.IsTopDonator, chat.TopDonatorRank, chat.FanLevel));
        Assert.Equal("True", chat.RawMeta["ishost"]);
    }

    [Fact]
    public void MemberLikeAndRoomUser_AreNormalized()
    {
        var member = Assert.IsType<NormalizedMemberEvent>(Normalize("WebcastMemberMessage", new MemberMessage { User = Ann, UserId = 42, MemberCount = 8, Action = 1, ActionDescription = "joined" }));
        var like = Assert.IsType<NormalizedLikeEvent>(Normalize("WebcastLikeMessage", new LikeMessage { User = Ann, Count = 3, Total = 30 }));
        var room = new RoomUserSeqMessage { Total = 12, TotalUser = 40, Popularity = 7 };
        // One of six contributors has an empty nickname; the expected list shows nameless entries
        // skipped and only the first three named ones kept.
        foreach (var name in new[] { "a", "", "b", "c", "d", "e" })
            room.RanksList.Add(new RoomUserSeqMessage.Contributor { User = new User { NickName = name } });
        var viewers = Assert.IsType<NormalizedRoomUserEvent>(Normalize("WebcastRoomUserSeqMessage", room));

        // The member UserId is field 12 as text, 42, not Ann's IdStr u9, while the like event
        // below does use IdStr.
        Assert.Equal(("42", "joined", 8L, 1L), (member.UserId, member.Message, member.MemberCount, member.Action));
        Assert.Equal(("3 likes", 3L, 30L, "u9"), (like.Message, like.Count, like.Total, like.UserId));
        Assert.Equal(("12 viewers", 12L, 40L, 7L), (viewers.Message, viewers.ViewerCount, viewers.TotalUser, viewers.Popularity));
        Assert.Equal(["a", "b", "c"], viewers.TopContributors);
    }

    [Fact]
    public void Barrage_IsNormalized()
    {
        var barrage = Assert.IsType<NormalizedBarrageEvent>(Normalize("WebcastBarrageMessage", new BarrageMessage
        {
            MsgType = BarrageMsgType.FansLevelUpgrade,
            Content = Pieces("pm_mt_fan_live_upgrade_bullet", "{0:user} reached member Lv{1:string}",
                new TextPiece { UserValue = new TextPieceUser { User = Ann } }, new TextPiece { StringValue = " reached member Lv" }, new TextPiece { PatternRefValue = new TextPiecePatternRef { Key = "lv" } }),
            FansLevelParam = new FansLevelParam { CurrentGrade = 6, DisplayConfig = 0 },
        }));

        Assert.Equal((NormalizedWebcastEventType.FanLevelUp, NormalizedBarrageEventType.FanLevelUp, "FansLevelUpgrade"), (barrage.EventType, barrage.Type, barrage.BarrageMsgType));
        // MessageText joins the pieces in order, the user piece as its nickname and the pattern
        // reference as its key in braces. Level 6 and DisplayConfig 0 come from FansLevelParam.
        Assert.Equal(("Ann reached member Lv{lv}", "ann", "u9", 6, 0), (barrage.MessageText, barrage.UserUniqueId, barrage.UserId, barrage.Level, barrage.DisplayConfig));
        Assert.Contains("uniqueId=BarrageMessage.Content.PiecesList[0].UserValue.User.DisplayId", barrage.SourcePathSummary);
    }

    [Fact]
    public void StarCommentAndUnknown_BecomeUnknownEvents()
    {
        var star = Assert.IsType<NormalizedUnknownMessageEvent>(Normalize("WebcastStarCommentNotificationMessage", new StarCommentNotificationMessage()));
        var unknown = Assert.IsType<NormalizedUnknownMessageEvent>(Normalize("WebcastPollMessage", new LikeMessage()));

        // A star comment notification becomes an unknown event with its own reason. An unknown
        // method keeps its name in Method and gives its reason as Message.
        Assert.Equal((NormalizedWebcastEventType.Unknown, "star-comment-handled-by-consumer"), (star.EventType, star.Reason));
        Assert.Equal(("unsupported-method", "WebcastPollMessage"), (unknown.Message, unknown.Method));
        // A message marked Gift that carries no decoded payload makes Normalize throw instead of
        // returning an unknown event.
        Assert.Throws<InvalidOperationException>(() => WebcastEventNormalizer.Normalize(new DecodedWebcastMessage { Method = "m", Kind = WebcastMessageKind.Gift }));
    }

    /// <summary>
    /// Each row tests one rule. A known key still matches with a New suffix, and pattern text
    /// matches regardless of case. A super fan needs "joined as". A member-level pattern beats the
    /// join animation key, which otherwise gives UserGradeEntrance. The key itself is
    /// case-sensitive, so the upper-case join key falls back to Barrage.
    /// </summary>
    [Theory]
    [InlineData("pm_mt_fan_live_upgrade_bulletNew", "", NormalizedBarrageEventType.FanLevelUp)]
    [InlineData("other", "Ann REACHED MEMBER LV3", NormalizedBarrageEventType.FanLevelUp)]
    [InlineData("ttlive_superFan_commentNotif_superFanJoined", "", NormalizedBarrageEventType.SuperFanJoin)]
    [InlineData("other", "Ann joined as a super fan", NormalizedBarrageEventType.SuperFanJoin)]
    [InlineData("other", "Ann is a Super Fan", NormalizedBarrageEventType.Barrage)]
    [InlineData("pm_mt_alp_join_animation", "reached member Lv2", NormalizedBarrageEventType.FanLevelUp)]
    [InlineData("pm_mt_alp_join_animation", "", NormalizedBarrageEventType.UserGradeEntrance)]
    [InlineData("pm_mt_alp_reach_animation_1New", "", NormalizedBarrageEventType.UserGradeUpgrade)]
    [InlineData("PM_MT_ALP_JOIN_ANIMATION", "", NormalizedBarrageEventType.Barrage)]
    public void BarrageType_FollowsTheOrderedRules_InBothNormalizers(string key, string pattern, NormalizedBarrageEventType expected)
    {
        // Both normalizers get the same key and pattern and must agree on barrage type and event
        // type.
        var fromMessage = BarrageMessageNormalizer.Normalize("m", 1, 0, new BarrageMessage { Content = Pieces(key, pattern) });
        var fromArgs = BarrageV3Normalizer.Normalize(new BarrageV3EventArgs { ContentKey = key, Pattern = pattern });

        Assert.Equal(expected, fromMessage.Type);
        Assert.Equal(expected, fromArgs.Type);
        Assert.Equal(fromMessage.EventType, fromArgs.EventType);
    }

    [Fact]
    public void BarrageLevel_DisplayConfigAndUser_ComeFromTheRightSource()
    {
        // With FansLevelParam's CurrentGrade at 0, level 12, config 3 and the user all come from
        // UserGradeParam, so config 9 is ignored.
        var byGrade = BarrageMessageNormalizer.Normalize("m", 1, 0, new BarrageMessage
        {
            FansLevelParam = new FansLevelParam { CurrentGrade = 0, DisplayConfig = 9 },
            UserGradeParam = new UserGradeParam { CurrentGrade = 12, DisplayConfig = 3, UserId = "g1", User = new User { NickName = "Bo" } },
        });
        var byFans = BarrageMessageNormalizer.Normalize("m", 1, 0, new BarrageMessage
        {
            FansLevelParam = new FansLevelParam { CurrentGrade = 5, DisplayConfig = 1 },
            UserGradeParam = new UserGradeParam { CurrentGrade = 12, DisplayConfig = 3 },
        });
        // With neither param, level and DisplayConfig are -1, and id, nickname and display type
        // come from the ParamsMap keys uid, nickName and display_type.
        var byParams = BarrageMessageNormalizer.Normalize("m", 1, 0, new BarrageMessage
        {
            Event = new BarrageEvent { ParamsMap = { ["uid"] = "p7", ["nickName"] = "Cy", ["display_type"] = "badge" } },
        });

        Assert.Equal((12, 3, "Bo", "g1"), (byGrade.Level, byGrade.DisplayConfig, byGrade.Nickname, byGrade.UserId));
        Assert.Contains("nickname=BarrageMessage.UserGradeParam.User.NickName", byGrade.SourcePathSummary);
        Assert.Equal((5, 1), (byFans.Level, byFans.DisplayConfig));
        Assert.Equal((-1, -1, "p7", "Cy", "badge"), (byParams.Level, byParams.DisplayConfig, byParams.UserId, byParams.Nickname, byParams.DisplayType));
        Assert.Contains("userId=BarrageMessage.Event.ParamsMap[userId]", byParams.SourcePathSummary);
    }

    [Fact]
    public void ChatFlags_FollowTheirPrecedence_AndBadgesAreCollected()
    {
        // An empty UserIdentity still makes follower and subscriber false though User and
        // MsgFilter say true; team level and top donator stay null.
        var identityWins = ChatNormalizer.Normalize("m", 1, new ChatMessage
        {
            User = new User { IsFollower = true, Subscribe_Info = new User.SubscribeInfo { IsSubscribe = true } },
            UserIdentity = new UserIdentity(),
            MsgFilter = new MsgFilter { IsSubscribedToAnchor = true },
        });
        // Without an identity, MsgFilter sets the subscriber flag and FollowStatus 2 makes a
        // follower.
        var filterThenStatus = ChatNormalizer.Normalize("m", 1, new ChatMessage
        {
            User = new User { Follow_Info = new User.FollowInfo { FollowStatus = 2 }, FansClub_Info = new User.FansClubInfo { FansLevel = 4 } },
            MsgFilter = new MsgFilter { IsSubscribedToAnchor = true },
        });
        // With only User data the follower flag stays null, and Subscribe_Info's
        // IsSubscribedToAnchor makes a subscriber.
        var userOnly = ChatNormalizer.Normalize("m", 1, new ChatMessage
        {
            User = new User
            {
                Subscribe_Info = new User.SubscribeInfo { IsSubscribedToAnchor = true },
                Fans_Club = new User.FansClub { Data = new User.FansClub.FansClubData { Level = 7 } },
                BadgeList =
                {
                    new Badge { DisplayType = BadgeDisplayType.Text, SceneType = BadgeSceneType.Fans, Text = new Badge.TextBadge { DefaultPattern = "Fan" } },
                    new Badge { DisplayType = BadgeDisplayType.String, SceneType = BadgeSceneType.Fans, Str = new Badge.StringBadge { Str = "FAN" } },
                },
            },
        });

        Assert.Equal((false, false, null, null), (identityWins.IsFollower, identityWins.IsSubscriber, identityWins.TeamLevel, identityWins.IsTopDonator));
        Assert.Equal((true, true, 4, 4, 4), (filterThenStatus.IsFollower, filterThenStatus.IsSubscriber, filterThenStatus.TeamLevel, filterThenStatus.FanLevel, filterThenStatus.FansClubLevel));
        Assert.Equal((null, true, 7, 7), (userOnly.IsFollower, userOnly.IsSubscriber, userOnly.TeamLevel, userOnly.FansClubLevel));
        // The two badges give four names: the text badge's pattern, both display type names and
        // the shared scene name once, without the string badge's FAN.
        Assert.Equal(["Fan", "Text", "Fans", "String"], userOnly.BadgeNames);
    }

    [Fact]
    public void GiftName_AndStreak_FollowTheirRules()
    {
        // Name is null, so Describe serves as both GiftName and Message, and ComboCount 4 beats
        // RepeatCount 9 as the count.
        var described = GiftNormalizer.Normalize("m", 1, new GiftMessage { GiftId = 3, ComboCount = 4, RepeatCount = 9, Gift = new Gift { Describe = "sent Rose", IsStreakable = true } });
        // An empty Name is kept over Describe, leaving the message empty too; RepeatEnd 1 ends the
        // streak, and a gift that is not streakable counts as finished.
        var emptyName = GiftNormalizer.Normalize("m", 1, new GiftMessage { User = Ann, RepeatEnd = 1, Gift = new Gift { Name = "", Describe = "unused", IsStreakable = true } });
        var notStreakable = GiftNormalizer.Normalize("m", 1, new GiftMessage { Gift = new Gift { Name = "Cap" } });

        Assert.Equal(("sent Rose", "sent Rose", 3L, 4L, false), (described.GiftName, described.Message, described.GiftId, described.GiftCount, described.StreakFinished));
        Assert.Equal(("", "", true), (emptyName.GiftName, emptyName.Message, emptyName.StreakFinished));
        Assert.True(notStreakable.StreakFinished);
    }

    [Fact]
    public void SchemaCoverage_Summary_CountsTheImplementedTypes()
    {
        // The summary is compared as one exact string, so any change in the counts or the source
        // path fails this test.
        Assert.Equal(
            "Messages=9, CommonTypes=14, Source=libs/TikTokLiveConnectorRefs_clone/node_modules/tiktok-live-proto/dist/node/v3.js",
            V3SchemaCoverageReport.Summary);
    }
}
