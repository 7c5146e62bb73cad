namespace AlmeBex.Services;

/// <summary>
/// Where a newly formed analysis came from, in the words a reader sees — for the
/// <c>analysis_formed</c> event's <c>origin</c> field and the report's "new reporting"
/// banner.
/// </summary>
public static class SessionOrigin {
	/// <summary>
	/// Both values are read once when the type initializes and stay fixed for the life of the
	/// process.
	/// </summary>
	public static string DeviceName { get; } = Environment.MachineName;
	public static string AppVersion { get; } = AppInfo.Version;
}
