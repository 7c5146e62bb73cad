/*
 * Reanalyses a stored reading session. It downloads the session's recording blob to a temporary
 * file and passes that file's path to the reanalysis service. Of the injected collaborators,
 * ReanalyseAsync uses only the blob store and the reanalysis service.
 */
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Games;
using AlmeBex.Core.Models;
using AlmeBex.Core.Services;
using AlmeBex.ViewModels;

namespace AlmeBex.Services;

/// <summary>
/// Production <see cref="ISessionReanalysisCoordinator"/>: owns one complete accepted
/// recording through lexical reanalysis, durable Analysis/Page persistence,
/// and auxiliary word-list game retargeting.
/// </summary>
public sealed class SessionReanalysisCoordinator : ISessionReanalysisCoordinator {
	private AlmeBex.Core.CloudBackend.Data.Repositories.ISessionRepository _sessions;
	private IReadingReanalysisService _analysis;
	private IAudioService _audio;
	private AlmeBex.Core.CloudBackend.Data.Blob.IBlobStorageService _blobs;
	private AlmeBex.Core.CloudBackend.Data.Repositories.IPageRepository _pages;
	private AlmeBex.Core.CloudBackend.Data.Repositories.IWordListTestRepository _wordListTests;
	private Microsoft.Extensions.Logging.ILogger<SessionReanalysisCoordinator> _logger;

	public SessionReanalysisCoordinator(
		AlmeBex.Core.CloudBackend.Data.Repositories.ISessionRepository sessions,
		IReadingReanalysisService reanalysis,
		IAudioService audio,
		AlmeBex.Core.CloudBackend.Data.Blob.IBlobStorageService blobs,
		AlmeBex.Core.CloudBackend.Data.Repositories.IPageRepository pages,
		AlmeBex.Core.CloudBackend.Data.Repositories.IWordListTestRepository wordListTests,
		Microsoft.Extensions.Logging.ILogger<SessionReanalysisCoordinator> logger) {
		_sessions = sessions;
		_analysis = reanalysis;
		_audio = audio;
		_blobs = blobs;
		_pages = pages;
		_wordListTests = wordListTests;
		_logger = logger;
	}

	public async Task<Analysis?> ReanalyseAsync(ReadingSession session, string reference, string language, CancellationToken ct = default) {
		// A session without a recording path returns null before any file is created.
		if (string.IsNullOrEmpty(session.RecordingBlobPath)) return null;
		// The temporary name keeps the recording's extension. For example, a blob ending in .m4a
		// gives reanalyse- followed by the session id as 32 hex digits and .m4a, because the N
		// format drops the hyphens.
		var path = Path.Combine(Path.GetTempPath(), $"reanalyse-{session.Id:N}{Path.GetExtension(session.RecordingBlobPath)}");
		try {
			// Both streams are disposed before analysis starts, so the file is complete and no
			// longer held open when the service reads it.
			await using (var audio = await _blobs.DownloadAsync(session.RecordingBlobPath, ct))
			await using (var file = File.Create(path))
				await audio.CopyToAsync(file, ct);
			return await _analysis.ReanalyseAsync(session.Id, path, reference, language, ct);
		}
		finally {
			// This runs after success, failure or cancellation, so the temporary file is removed
			// even when the download or the analysis throws.
			File.Delete(path);
		}
	}
}
