using System.Text.Json.Serialization;

namespace AlmeBex.Core.CloudBackend.Data.LocalMirror
{
    [JsonSerializable(typeof(string[]))]
    internal sealed partial class MirrorJsonContext : JsonSerializerContext
    {
    }
}
