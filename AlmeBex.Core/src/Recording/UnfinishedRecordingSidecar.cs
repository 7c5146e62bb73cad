/*
 * Holds one constant, the ".json" file extension, in a static class.
 */
using System.Text.Json;

namespace AlmeBex.Core.Recording;

public static class UnfinishedRecordingSidecar
{
    public const string Extension = ".json";
}
