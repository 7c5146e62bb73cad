// Stands in for the string extensions of ToolGood.Words.Pinyin that AlmeBex calls.
namespace ToolGood.Words.Pinyin;

public static class PinyinStringExtensions
{
    /// <summary>Every toneless Hanyu Pinyin syllable (ü written as v).</summary>
    private static readonly HashSet<string> Syllables = new(
        ("a ai an ang ao ba bai ban bang bao bei ben beng bi bian biao bie bin bing bo bu ca cai can cang cao ce cen ceng " +
         "cha chai chan chang chao che chen cheng chi chong chou chu chua chuai chuan chuang chui chun chuo ci cong cou cu " +
         "cuan cui cun cuo da dai dan dang dao de dei den deng di dia dian diao die ding diu dong dou du duan dui dun duo " +
         "e ei en eng er fa fan fang fei fen feng fo fou fu ga gai gan gang gao ge gei gen geng gong gou gu gua guai guan " +
         "guang gui gun guo ha hai han hang hao he hei hen heng hong hou hu hua huai huan huang hui hun huo ji jia jian " +
         "jiang jiao jie jin jing jiong jiu ju juan jue jun ka kai kan kang kao ke kei ken keng kong kou ku kua kuai kuan " +
         "kuang kui kun kuo la lai lan lang lao le lei leng li lia lian liang liao lie lin ling liu lo long lou lu luan " +
         "lun luo lv lve ma mai man mang mao me mei men meng mi mian miao mie min ming miu mo mou mu na nai nan nang nao " +
         "ne nei nen neng ni nian niang niao nie nin ning niu nong nou nu nuan nuo nv nve o ou pa pai pan pang pao pei " +
         "pen peng pi pian piao pie pin ping po pou pu qi qia qian qiang qiao qie qin qing qiong qiu qu quan que qun ran " +
         "rang rao re ren reng ri rong rou ru rua ruan rui run ruo sa sai san sang sao se sen seng sha shai shan shang " +
         "shao she shei shen sheng shi shou shu shua shuai shuan shuang shui shun shuo si song sou su suan sui sun suo ta " +
         "tai tan tang tao te teng ti tian tiao tie ting tong tou tu tuan tui tun tuo wa wai wan wang wei wen weng wo wu " +
         "xi xia xian xiang xiao xie xin xing xiong xiu xu xuan xue xun ya yan yang yao ye yi yin ying yo yong you yu " +
         "yuan yue yun za zai zan zang zao ze zei zen zeng zha zhai zhan zhang zhao zhe zhei zhen zheng zhi zhong zhou " +
         "zhu zhua zhuai zhuan zhuang zhui zhun zhuo zi zong zou zu zuan zui zun zuo").Split(' '),
        StringComparer.OrdinalIgnoreCase);

    private const int LongestSyllable = 6;

    /// <summary>True when the text holds at least one CJK ideograph.</summary>
    public static bool ContainsChinese(this string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is >= '\u3400' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF')
                return true;
            // Extension B and later ideographs sit in the supplementary planes (U+20000 to U+3FFFF).
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])
                && char.ConvertToUtf32(c, text[i + 1]) is >= 0x20000 and <= 0x3FFFF)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The index at which the first pinyin syllable in the text starts, or -1 when none does.
    /// </summary>
    public static int PinyinIndex(this string text)
    {
        for (var start = 0; start < text.Length; start++)
            for (var length = Math.Min(LongestSyllable, text.Length - start); length > 0; length--)
                if (Syllables.Contains(text.Substring(start, length)))
                    return start;
        return -1;
    }
}
