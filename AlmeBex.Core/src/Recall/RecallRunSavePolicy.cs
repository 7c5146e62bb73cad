// 文件路径: AlmeBex.App.Avalonia\AlmeBex.Core\Listening\RecallRunSavePolicy.cs

namespace AlmeBex.Core.Recall;

/// <summary>The save policy for one run.</summary>
public sealed class RecallRunSavePolicy
{
	private int _answered;
	private bool _closed;

	/// <summary>
	/// Keeps both arguments as given; questionCount is not checked, so zero or negative counts are
	/// accepted.
	/// </summary>
	public RecallRunSavePolicy(System.Guid runId, int questionCount)
	{
		RunId = runId;
		QuestionCount = questionCount;
	}

	public System.Guid RunId { get; }
	/// <summary>
	/// Fixed for the policy's lifetime, like RunId.
	/// </summary>
	public int QuestionCount { get; }
	public bool IsClosed => _closed;
}
