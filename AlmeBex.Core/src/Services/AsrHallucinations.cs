/*
 * Holds regular-expression fragments that recognize stock Chinese video boilerplate in simplified
 * and traditional script: subtitle and song credits, like-and-subscribe requests, thanks for
 * watching, and episode sign-offs. The fragments are compile-time string concatenations, so
 * EngagementCall can nest smaller pieces. Each top-level phrase fragment captures its key word in
 * a named group k, reused across alternatives.
 */
using System.Text.RegularExpressions;

namespace AlmeBex.Core.Services;

public static class AsrHallucinations
{
    private static readonly string[] Patterns;

    /// <summary>
    /// A name is two to four CJK ideographs, or one to three space-separated Latin words that each
    /// start with a lowercase letter.
    /// </summary>
    const string CreditName = "(?:\\p{IsCJKUnifiedIdeographs}{2,4}|[a-z][a-z0-9.'-]*" +
                        "(?: [a-z][a-z0-9.'-]*){0,2})";

    /// <summary>
    /// Optional prefix, 字幕 as k, optional group suffix, then a role word or bare colon, a name, and
    /// an optional trailing 提供 or 製作; at most one space separates tokens.
    /// </summary>
    const string SubtitleCredit = "(?:中文|简体中文|簡體中文|繁体中文|繁體中文|小编|小編)? ?" +
                        "(?<k>" + "字幕" + ")(?:组|組|君)? ?" +
                        "(?:(?:by|製作人|制作人|製作|制作|提供|翻译|翻譯|校对|校對|" +
                        "志愿者|志願者|来源|來源|由) ?:? ?|: ?)" +
                        "(?:\\p{IsCJKUnifiedIdeographs}{2,4}|[a-z][a-z0-9.'-]*" +
                        "(?: [a-z][a-z0-9.'-]*){0,2})" +
                        "(?: ?(?:" + "提供" + "|" + "製作" + "|" + "制作" + "))?";

    /// <summary>
    /// Two-character roles take a colon or a single space, but the one-character roles 词, 詞 and 曲
    /// require a colon, so "曲 abc" does not match.
    /// </summary>
    const string MusicCredit = "(?:" + "(?<k>" + "作词" + "|" + "作詞" + "|" + "作曲" + "|" + "编曲" +
                        "|" + "編曲" + "|" + "词曲" + "|" + "詞曲" + "|" + "填词" + "|" +
                        "填詞" + "|" + "演唱" + "|" + "原唱" + "|" + "主唱" + "|" +
                        "监制" + "|" + "監製" + "|" + "制作人" + "|" + "製作人" + ")" +
                        "(?: ?: ?| )" + "|" + "(?<k>" + "词" + "|" + "詞" + "|" + "曲" +
                        ") ?: ?)" +
                        "(?:\\p{IsCJKUnifiedIdeographs}{2,4}|[a-z][a-z0-9.'-]*" +
                        "(?: [a-z][a-z0-9.'-]*){0,2})";

    /// <summary>
    /// Matches only one literal name after a role, with no colon allowed.
    /// </summary>
    const string FixedSongCredit = "(?<k>" + "作词" + "|" + "作詞" + "|" + "作曲" + "|" + "词曲" + "|" +
                        "詞曲" + ") ?李宗盛";

    const string EngagementVerb = "(?<k>" + "点赞" + "|" + "點贊" + "|" + "點讚" + "|" + "点个赞" +
                        "|" + "點個讚" + "|" + "按赞" + "|" + "按讚" + "|" + "订阅" +
                        "|" + "訂閱" + "|" + "转发" + "|" + "轉發" + "|" +
                        "打赏" + "|" + "打賞" + "|" + "关注" + "|" + "關注" + "|" +
                        "收藏" + "|" + "分享" + ")";

    /// <summary>
    /// A narrower verb set; only these may directly follow an EngagementAsk request word.
    /// </summary>
    const string EngagementLead = "(?<k>" + "点赞" + "|" + "點贊" + "|" + "點讚" + "|" +
                        "点个赞" + "|" + "點個讚" + "|" + "按赞" + "|" + "按讚" + "|" +
                        "订阅" + "|" + "訂閱" + "|" + "打赏" + "|" + "打賞" + ")";

    /// <summary>
    /// Every part is optional, so this also matches nothing and lets verbs sit side by side.
    /// </summary>
    const string EngagementJoin = "(?: ?(?:和|与|與|并|並|及)? ?)";

    const string EngagementAsk = "(?:请|請|记得|記得|欢迎|歡迎|别忘了|別忘了|大家)" +
                        "(?:不吝)? ?";

    /// <summary>
    /// The channel noun is required; support and possessive words before it are optional.
    /// </summary>
    const string ChannelTail = " ?(?:支持)? ?(?:我们|我們|本|我的|这个|這個)" +
                       "? ?(?:频道|頻道|栏目|欄目|节目|節目)";

    /// <summary>
    /// Request plus lead verb, or two or more chained verbs, or one verb with a channel tail; a
    /// lone verb such as 分享 never matches.
    /// </summary>
    const string EngagementCall = "(?:" + EngagementAsk + EngagementLead +
                        "(?:" + EngagementJoin + EngagementVerb + ")*" +
                        "(?:" + ChannelTail + ")?" +
                        "|" + EngagementVerb + "(?:" + EngagementJoin + EngagementVerb + ")+" +
                        "(?:" + ChannelTail + ")?" +
                        "|" + EngagementVerb + ChannelTail + ")";

    /// <summary>
    /// Thanking everyone needs no viewing verb, but thanking you requires one.
    /// </summary>
    const string ThanksForWatching = "(?:(?<k>" + "谢谢" + "|" + "謝謝" + "|" + "感谢" + "|" + "感謝" + "|" +
                        "多谢" + "|" + "多謝" + ") ?(?:大家|各位)" +
                        "(?: ?的)?(?: ?(?:收看|观看|觀看|收听|收聽|观赏|觀賞|聆听|聆聽|支持))?" +
                        "|(?<k>" + "谢谢" + "|" + "謝謝" + "|" + "感谢" + "|" + "感謝" + "|" +
                        "多谢" + "|" + "多謝" + ") ?(?:您|你)?(?: ?的)? " + "?(?:收看|观看|觀看|收听|收聽|观赏|觀賞|聆听|聆聽))";

    const string EpisodeOutro = "(?:(?:我们|我們)? ?(?<k>下期|下集) ?(?:再见|再見|見|见)" +
                        "|(?<k>本期节目|本期節目|今天的节目|今天的節目) ?(?:就)? " +
                        "?(?:到此|到这里|到這裡)(?:就)? ?(?:结束|結束)(?:了)?" +
                        "|(?<k>片尾曲|片頭曲|片头曲))";

    static readonly Regex Matcher;

    const int MaxCheckedLength = 120;
}
