/*
 * Where a good word came from; Writer is the default value.
 */
namespace AlmeBex.Core.Composition;

public enum GoodWordSource
{
    Writer,
    Suggested,
}
