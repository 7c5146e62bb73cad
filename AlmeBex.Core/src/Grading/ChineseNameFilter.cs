using System;
using System.Collections.Generic;
using System.Linq;
using AlmeBex.Core.Text;

namespace AlmeBex.Core.Grading;

/// <summary>
/// Recognises Hanzi runs that are likely personal names, starting from a list of common surnames.
/// </summary>
public static class ChineseNameFilter
{
    /// <summary>Common Chinese surnames, one Hanzi each.</summary>
    private const string CommonSurnames =
        "王李张刘陈杨黄赵吴周徐孙马朱胡郭何高林罗郑梁谢宋唐许韩冯邓曹彭曾肖田董袁潘于蒋蔡余杜叶程苏魏吕丁任沈姚卢姜崔钟谭陆汪范金石廖贾夏韦付方白邹孟熊秦邱江尹薛闫段雷侯龙史陶黎贺顾毛郝龚邵万钱严覃武戴莫孔向汤赖符蓝聂俞葛翟毕安古温季强柯辛";

    /// <summary>The surname list split into single characters.</summary>
    private static readonly string[] SurnameCharacters;

    /// <summary>Read-only view of the surname characters.</summary>
    private static readonly IReadOnlyList<string> SurnameList;

    /// <summary>The known surnames.</summary>
    public static IReadOnlyList<string> KnownSurnames => SurnameList;

    /// <summary>Span of a two-character pair.</summary>
    private const int NoSpacePairSpan = 2;

    /// <summary>Shortest compound span.</summary>
    private const int MinimumCompoundSpan = 4;

    /// <summary>Longest compound span.</summary>
    private const int MaximumCompoundSpan = 6;

    static ChineseNameFilter()
    {
        // Splits by UTF-16 char, which gives one string per surname only while each surname is a
        // single BMP character.
        SurnameCharacters = CommonSurnames.Select(c => c.ToString()).ToArray();
        // The wrapper means KnownSurnames callers cannot write back into the shared array.
        SurnameList = Array.AsReadOnly(SurnameCharacters);
    }
}
