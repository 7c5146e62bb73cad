/*
 * Script values; default(MlKitScript) is None, because None is the zero member.
 */
namespace AlmeBex.Core.Text;

public enum MlKitScript
{
    None,
    Chinese,
    Japanese,
    Korean,
}
