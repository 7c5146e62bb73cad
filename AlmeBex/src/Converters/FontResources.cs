using Microsoft.UI.Xaml.Media;

namespace AlmeBex.Converters;

/// <summary>
/// Font families by script index, in the order of <c>MlKitScript</c>: Latin, Chinese, Japanese, Korean.
/// </summary>
internal static class FontResources
{
	internal static readonly FontFamily[] ScriptFamily =
		[new("Segoe UI"), new("Microsoft YaHei UI"), new("Yu Gothic UI"), new("Malgun Gothic")];

	/// <summary>An index outside the table gets the Latin family.</summary>
	internal static string? ScriptFont(int script) =>
		ScriptFamily[(uint)script < (uint)ScriptFamily.Length ? script : 0].Source;
}
