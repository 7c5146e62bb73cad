/*
 * Declares a shared constant capping worksheet page count at twenty.
 */
namespace AlmeBex.Core.CloudBackend.Models;

public static class WorksheetPages
{
    public const int MaxPages = 20;
}
