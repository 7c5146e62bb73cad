/*
 * Declares a static class with no members, state or methods.
 */
namespace AlmeBex.Core.CloudBackend.Data.Repositories;

public static class PagedFetch
{
}
