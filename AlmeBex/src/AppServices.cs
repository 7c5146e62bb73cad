/*
 * Builds the app's dependency-injection host: settings from appsettings.json in the app folder,
 * then each service, repository and view model bound into one container that App.OnLaunched hands
 * to Ioc.Default and starts. Most services are singletons, and a class that serves several
 * interfaces is registered once as itself, with each interface forwarding to it so all share one
 * instance. Cloud repositories without an explicit line are found by scanning an assembly for
 * public Supabase*Repository classes; the scan only fills gaps because it uses TryAdd, so explicit
 * lines must come before it. The files the app keeps live under DataFolder in local application
 * data.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Velbelor.Telemetry;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Comprehension;
using AlmeBex.Core.CloudBackend.Composition;
using AlmeBex.Core.CloudBackend.Consent;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.LocalMirror;
using AlmeBex.Core.CloudBackend.Data.Reassign;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Data.Sync;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Privacy;
using AlmeBex.Core.CloudBackend.Worksheets;
using AlmeBex.Core.CloudBackend.Legal;
using AlmeBex.Core.CloudBackend.License;
using AlmeBex.Core.Ai;
using AlmeBex.Core.CloudBackend.Ai;
using AlmeBex.Core.CloudBackend.Analytics;
using AlmeBex.Core.CloudBackend.Asr;
using AlmeBex.Core.CloudBackend.Assistant;
using AlmeBex.Core.CloudBackend.Marketing;
using AlmeBex.Core.CloudBackend.Oral;
using AlmeBex.Core.Navigation;
using AlmeBex.Core.Localization;
using AlmeBex.Core.Oral;
using AlmeBex.Core.Security;
using AlmeBex.Core.Subscription;
using AlmeBex.Core.Tiering;
using AlmeBex.Platforms.iOS;
using AlmeBex.Services;
using AlmeBex.Services.Desktop;
using AlmeBex.Services.Editing;
using AlmeBex.Telemetry;

namespace AlmeBex;

/// <summary>
/// The composition root: settings from appsettings.json (next to the app) and every service,
/// repository and view model the pages resolve, in one container.
/// </summary>
public static class AppServices
{
    /// <summary>Where the app keeps its files: the session, the local mirror, the licence cache.</summary>
    public static string DataFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlmeBex");

    /// <summary>
    /// Builds the host but does not start it; App.OnLaunched calls StartAsync afterwards and logs a
    /// failed start without stopping the launch.
    /// </summary>
    public static IHost Build()
    {
        // Setting the content root to the app's base directory makes the builder read
        // appsettings.json from beside the executable rather than from the process's working
        // directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
        // All registrations must be made here, before Build, because the collection can no longer
        // change once the provider is built.
        Add(builder.Services, builder.Configuration);
        return builder.Build();
    }

    /// <summary>
    /// Order matters in this method: explicit registrations placed before the repository scan win
    /// over it, while plain AddSingleton calls placed after the scan add a second registration that
    /// a single resolve returns instead.
    /// </summary>
    private static void Add(IServiceCollection services, IConfiguration configuration)
    {
        // Get returns null when the CloudBackend section is missing, so the options fall back to
        // their defaults rather than leaving the registration null.
        var options = configuration.GetSection("CloudBackend").Get<CloudBackendOptions>() ?? new();
        // Registered as one ready instance, so every consumer reads the same options object.
        services.AddSingleton(options);

        // Sign-in: the session is kept in the secret store and restored by the auth service.
        services.AddSingleton<ISecretStore>(new FileSecretStore(Path.Combine(DataFolder, "secrets.json")));
        // Resolved by the Supabase client's factory below as its session handler, so the client
        // and any other consumer share this one persistence object.
        services.AddSingleton<SupabaseSessionPersistence>();
        // The factory runs on the first resolve, taking the URL and key from the bound options,
        // while StorageRoot is read straight from configuration and is null when that key is
        // absent.
        services.AddSingleton(sp => new Supabase.Client(options.Supabase.Url, options.Supabase.AnonKey,
            new Supabase.SupabaseOptions { SessionHandler = sp.GetRequiredService<SupabaseSessionPersistence>(),
                StorageRoot = configuration["CloudBackend:Supabase:StorageRoot"] }));
        // DefaultConnectivity is shared by the realtime gate, the cached book repository, the
        // image cache and the cached licence service below.
        services.AddSingleton<IConnectivity, DefaultConnectivity>();
        // Registered as itself first so that the two interface lines below forward to this single
        // instance; mapping each interface to the class would build two separate auth services.
        services.AddSingleton<SupabaseAuthService>();
        services.AddSingleton<IAuthService>(sp => sp.GetRequiredService<SupabaseAuthService>());
        // The same object as IAuthService, so the family the licence service reads always matches
        // the signed-in account.
        services.AddSingleton<ICurrentFamilyContext>(sp => sp.GetRequiredService<SupabaseAuthService>());

        // The local mirror (SQLite) and the sync engine that fills it.
        var mirrorPath = Path.Combine(DataFolder, options.LocalMirror.DatabasePath is { Length: > 0 } path ? path : "mirror.db");
        // With an empty DatabasePath the mirror sits at DataFolder/mirror.db; an absolute
        // DatabasePath replaces DataFolder inside Path.Combine, so this creates that path's folder
        // instead, and an existing folder is left as it is.
        Directory.CreateDirectory(Path.GetDirectoryName(mirrorPath)!);
        // A context factory rather than a scoped context, since the singletons that use the mirror
        // create their own short-lived contexts from it.
        services.AddDbContextFactory<AlmeBexLocalDbContext>(o => o.UseSqlite($"Data Source={mirrorPath}"));
        // LocalMirror is built by hand from the context factory and a logger, so only those two
        // come from the container.
        services.AddSingleton<ILocalMirror>(sp => new LocalMirror(
            sp.GetRequiredService<IDbContextFactory<AlmeBexLocalDbContext>>(), sp.GetRequiredService<ILogger<LocalMirror>>()));
        // App.OnLaunched calls Start on this engine after the host has started and the auth
        // service has initialised.
        services.AddSingleton<ISyncEngine, SyncEngine>();

        // Cloud repositories.
        services.AddSingleton<IRealtimeConnectionGate>(sp => new RealtimeConnectionGate(
            sp.GetRequiredService<Supabase.Client>(), sp.GetRequiredService<IConnectivity>(), sp.GetRequiredService<ILogger<RealtimeConnectionGate>>()));
        // Blob storage is also the store that the file image cache below reads through.
        services.AddSingleton<IBlobStorageService, SupabaseBlobStorage>();
        services.AddSingleton<EdgeFunctionClient>();
        // The concrete Supabase repositories are registered as themselves so the wrapper and
        // forwarders below, and the later scan, all reach one instance each.
        services.AddSingleton<SupabaseBookRepository>();
        services.AddSingleton<SupabasePageRepository>();
        services.AddSingleton<SupabaseSessionRepository>();
        // Whoever asks for IBookRepository gets the caching wrapper built over the Supabase
        // repository, the local mirror, connectivity and auth; the scan below leaves this mapping
        // in place because it only uses TryAdd.
        services.AddSingleton<IBookRepository>(sp => new CachedBookRepository(sp.GetRequiredService<SupabaseBookRepository>(),
            sp.GetRequiredService<ILocalMirror>(), sp.GetRequiredService<IConnectivity>(), sp.GetRequiredService<IAuthService>(),
            sp.GetRequiredService<ILogger<CachedBookRepository>>()));
        // Forwards to the concrete singleton so the interface and the class are one object.
        services.AddSingleton<IPageRepository>(sp => sp.GetRequiredService<SupabasePageRepository>());
        services.AddSingleton<ISessionRepository>(sp => sp.GetRequiredService<SupabaseSessionRepository>());
        // Mapped to a container-built instance of its own, separate from any concrete registration
        // the scan below adds for the same class.
        services.AddSingleton<IUserRepository, SupabaseUserRepository>();
        // Every other cloud repository: its Supabase* implementation, for each of its repository interfaces.
        foreach (var type in typeof(SupabaseUserRepository).Assembly.GetTypes()
                     .Where(t => t is { IsClass: true, IsAbstract: false, IsPublic: true } && t.Name.StartsWith("Supabase") && t.Name.EndsWith("Repository")))
        {
            // TryAddSingleton skips a class already registered as itself, such as
            // SupabaseBookRepository above, so the scan never replaces an explicit line.
            services.TryAddSingleton(type);
            // Each interface whose name ends in Repository forwards to the class's one singleton,
            // unless it already has a mapping, as IBookRepository does.
            foreach (var contract in type.GetInterfaces().Where(i => i.Name.EndsWith("Repository")))
                services.TryAddSingleton(contract, sp => sp.GetRequiredService(type));
        }
        // The services from here on are plain interface-to-class singletons, each built by the
        // container on its first resolve.
        services.AddSingleton<IHostedAssistantService, HostedAssistantService>();
        services.AddSingleton<IExampleLibrarySeeder, ExampleLibrarySeeder>();
        services.AddSingleton<IFamilyPrivacyService, FamilyPrivacyService>();
        services.AddSingleton<ICompositionTranscriber, EdgeFunctionCompositionTranscriber>();
        services.AddSingleton<IAsrCorpusConsentService, AsrCorpusConsentService>();
        services.AddSingleton<IConsentAcceptanceService, ConsentAcceptanceService>();
        services.AddSingleton<IWorksheetTutorService, EdgeFunctionWorksheetTutor>();
        services.AddSingleton<ICloudOcrService, EdgeFunctionOcrService>();
        services.AddSingleton<IBookSharingService, BookSharingService>();
        services.AddSingleton<IComprehensionCheckService, EdgeFunctionComprehensionCheckService>();
        services.AddSingleton<IOralFeedbackService, EdgeFunctionOralFeedbackService>();
        services.AddSingleton<IActivityReassignService, EdgeFunctionActivityReassignService>();
        // Named in full since its namespace is not among the imports.
        services.AddSingleton<AlmeBex.Core.CloudBackend.Moderation.IAiContentReportService, AlmeBex.Core.CloudBackend.Moderation.EdgeFunctionAiContentReportService>();
        services.AddSingleton<IViewSelectionMemory, ViewSelectionMemory>();
        // The image cache is built by hand so that its folder, DataFolder/images, can be passed
        // beside the blob storage, connectivity and logger.
        services.AddSingleton<IImageCache>(sp => new FileImageCache(sp.GetRequiredService<IBlobStorageService>(),
            sp.GetRequiredService<IConnectivity>(), sp.GetRequiredService<ILogger<FileImageCache>>(), Path.Combine(DataFolder, "images")));
        services.AddSingleton<IWorksheetSettingsService, WorksheetSettingsService>();
        services.AddSingleton<ICompositionAssessor, EdgeFunctionCompositionAssessor>();
        services.AddSingleton<IAnalyticsConsentService, AnalyticsConsentService>();

        // Licence: the server's answer, cached on disk per family.
        services.AddSingleton<ILicenseCache>(new FileLicenseCache(Path.Combine(DataFolder, "licence")));
        // Registered as itself so that the caching wrapper below can take it as its inner service.
        services.AddSingleton<SupabaseLicenseService>();
        // ILicenseService is the caching wrapper, combining the Supabase service, the file cache,
        // connectivity and the current family context; App.GetLicenceAsync resolves it and treats
        // any exception as no licence.
        services.AddSingleton<ILicenseService>(sp => new CachedLicenseService(sp.GetRequiredService<SupabaseLicenseService>(),
            sp.GetRequiredService<ILicenseCache>(), sp.GetRequiredService<IConnectivity>(), sp.GetRequiredService<ICurrentFamilyContext>(),
            sp.GetRequiredService<ILogger<CachedLicenseService>>()));
        // The trial service is a singleton like the licence services it sits beside.
        services.AddSingleton<IInAppTrialService, InAppTrialService>();

        // The subscription service resolves to a class of its own rather than forwarding to the
        // licence service.
        services.AddSingleton<ISubscriptionService, CachedLicenceSubscriptionService>();
        services.AddSingleton<IAppWebHandoffService, EdgeFunctionAppWebHandoffService>();

        // Family, notifications, consents, AI.
        services.AddSingleton<ICurrentUserContext, CurrentUserContext>();
        // Added after the repository scan, so this registration is the one a single resolve of the
        // interface returns, ahead of any mapping the scan made for it.
        services.AddSingleton<IReaderAccessGrantRepository, SupabaseReaderAccessGrantRepository>();
        // Added after the repository scan as well, so for a single resolve it wins over any scan
        // mapping.
        services.AddSingleton<INotificationRepository, SupabaseNotificationRepository>();
        services.AddSingleton<IMarketingConsentService, MarketingConsentService>();
        services.AddSingleton<IAiSpendCapState, AiSpendCapState>();
        // Constructed here, when the container is set up, rather than on first resolve like the
        // type registrations around it.
        services.AddSingleton<IAiConsentCache>(new FileAiConsentCache());
        // One AiConsentService behind both IAiConsentService and IAiConsentGate, so a decision
        // recorded through one is the state the other sees.
        services.AddSingleton<AiConsentService>();
        services.AddSingleton<IAiConsentService>(sp => sp.GetRequiredService<AiConsentService>());
        services.AddSingleton<IAiConsentGate>(sp => sp.GetRequiredService<AiConsentService>());
        services.AddSingleton<IAiConsentRefusalLog, AiConsentRefusalLog>();
        services.AddSingleton<ICloudTtsService, CloudTtsService>();

        // One telemetry object answers both ITelemetrySession and IVelbelorTelemetry.
        services.AddSingleton<ITelemetrySession, VelbelorTelemetry>();
        services.AddSingleton<IVelbelorTelemetry>(sp => sp.GetRequiredService<ITelemetrySession>());
        // AppTelemetry is what App.Telemetry resolves on each access.
        services.AddSingleton<AppTelemetry>();
        services.AddSingleton<AlmeBex.Core.Telemetry.TelemetryIdentityAccessor>();

        // The app's own services: settings kept on this device, prompts, links and speech.
        services.AddSingleton<LocalAppReviewStore>();
        services.AddSingleton<LocalOnboardingStore>();
        services.AddSingleton<LocalSurveyPromptStore>();
        services.AddSingleton<LocalTermListNudgeStore>();
        // App.ShowStartPageAsync reads IsDue after opening the shell or the no-licence page and
        // opens the first-run page over it when due.
        services.AddSingleton<FirstRunFastPathTracker>();
        services.AddSingleton<IReadAloudSettings, LocalReadAloudSettings>();
        services.AddSingleton<IReadingAppearanceSettings, LocalReadingAppearanceSettings>();
        services.AddSingleton<IReadingReportSettings, LocalReadingReportSettings>();
        services.AddSingleton<IPinyinVisibilitySettings, LocalPinyinVisibilitySettings>();
        services.AddSingleton<ILibraryFilterSettings, LocalLibraryFilterSettings>();
        services.AddSingleton<IMarketingPromptSettings, LocalMarketingPromptSettings>();
        services.AddSingleton<IEditorTextSettings, LocalEditorTextSettings>();
        services.AddSingleton<IInstanceModeSettings, LocalInstanceModeSettings>();
        services.AddSingleton<ITranscriptionSettings, LocalTranscriptionSettings>();
        services.AddSingleton<IAskJasSettings, LocalAskJasSettings>();
        services.AddSingleton<IEditorLastBookSettings, LocalEditorLastBookSettings>();
        // App.OnLaunched calls ApplyAtStartup on this service before the host starts.
        services.AddSingleton<ILanguageService, LocalLanguageService>();
        // Holds the running tier; App.ShowStartPageAsync sets it from the licence on each sign-in
        // route, Free when no licence is found.
        services.AddSingleton<ITierService, LocalTierService>();
        services.AddSingleton<IStorefrontRegion, StorefrontRegion>();
        services.AddSingleton<IAppSettingsLauncher, AppSettingsLauncher>();
        services.AddSingleton<IListenPermissionPlatform, ListenPermissionPlatform>();
        services.AddSingleton<IListenPermissionGate, ListenPermissionGate>();
        services.AddSingleton<IAppReviewService, DesktopAppReviewService>();
        services.AddSingleton<IAppReviewPrompts, AppReviewPrompts>();
        services.AddSingleton<IAiConsentPrompt, AiConsentPrompt>();
        services.AddSingleton<IAiConsentResolver, AiConsentResolver>();
        services.AddSingleton<IAppWebHandoffLauncher, AppWebHandoffLauncher>();
        // The deep-link navigator is registered beside App.LaunchLink, the link the shell opens
        // once it is up.
        services.AddSingleton<IDeepLinkNavigator, DeepLinkNavigator>();
        services.AddSingleton<ICloudAudioPlayer, CloudAudioPlayer>();
        services.AddSingleton<IReadAloudSpeaker, ReadAloudSpeaker>();
        services.AddSingleton<ISpeechPackPrompt, SpeechPackPrompt>();
        services.AddSingleton<IAppVersionProvider, AppVersionProvider>();
        services.AddSingleton<IAppUpdateService, AppUpdateService>();
        services.AddSingleton<IGameAudioService, NoopGameAudioService>();
        services.AddSingleton<IReadingReanalysisService, ReadingReanalysisService>();
        services.AddSingleton<ISessionReanalysisCoordinator, SessionReanalysisCoordinator>();
        services.AddSingleton<ISpellingReanalysisService, SpellingReanalysisService>();
        services.AddSingleton<DiagnosticsSharing>();
        // Transient: each resolve builds a new instance, unlike the singletons around it.
        services.AddTransient<LibraryActionExecutor>();
        services.AddTransient<LibraryPlanResolver>();
        // Also transient, so no state is carried between the places that resolve it.
        services.AddTransient<SessionCleanupResolver>();

        // This machine's devices: the microphone, camera and file dialogs read the files AlmeBex:Devices names.
        services.AddSingleton(configuration.GetSection("AlmeBex:Devices").Get<DesktopDevices>() ?? new());
        // Transcription goes through the cloud transcriber that the ASR service below is built on.
        services.AddSingleton<ICloudTranscriber, EdgeFunctionTranscriber>();
        // One CloudAsrService serves both IAsrService and IStatusReportingAsrService through the
        // two forwarders that follow.
        services.AddSingleton<CloudAsrService>();
        services.AddSingleton<IAsrService>(sp => sp.GetRequiredService<CloudAsrService>());
        services.AddSingleton<IStatusReportingAsrService>(sp => sp.GetRequiredService<CloudAsrService>());
        services.AddSingleton<IAudioService, DesktopAudioService>();
        // Text to speech resolves to the eSpeak-based class.
        services.AddSingleton<ITextToSpeechService, EspeakTextToSpeechService>();
        // One Tesseract instance answers both IOcrService and IOcrEngine, which the OCR router
        // further down is registered beside.
        services.AddSingleton<TesseractOcrService>();
        services.AddSingleton<IOcrService>(sp => sp.GetRequiredService<TesseractOcrService>());
        services.AddSingleton<IOcrEngine>(sp => sp.GetRequiredService<TesseractOcrService>());
        services.AddSingleton<IFilePickerService, DesktopFilePickerService>();
        // The camera service is registered once and forwarded to three capture interfaces, so
        // image, webcam and video capture share one device object.
        services.AddSingleton<DesktopCameraService>();
        services.AddSingleton<IImageCaptureService>(sp => sp.GetRequiredService<DesktopCameraService>());
        services.AddSingleton<IWebcamCaptureService>(sp => sp.GetRequiredService<DesktopCameraService>());
        services.AddSingleton<IVideoCaptureService>(sp => sp.GetRequiredService<DesktopCameraService>());
        services.AddSingleton<IPdfImportService, PdfPigImportService>();
        services.AddSingleton<IScreenWakeLockService, NoOpScreenWakeLockService>();
        services.AddSingleton<IBiometricAuthenticator, NoBiometricAuthenticator>();
        services.AddSingleton<IOAuthAuthenticator, RefusingOAuthAuthenticator>();
        services.AddSingleton<INativeAppleAuthenticator, NoNativeAppleAuthenticator>();
        services.AddSingleton<IAppleSubscriptionStore, DesktopSubscriptionStore>();
        services.AddSingleton<IAppLockService, DesktopAppLockService>();
        services.AddSingleton<IDeviceIdentityProvider, DesktopDeviceIdentity>();
        // The factory wraps a new DesktopShareService inside PageReportShare, so share requests
        // reach the desktop share service through that wrapper.
        services.AddSingleton<IShareService>(_ => new PageReportShare(new DesktopShareService()));
        services.AddSingleton<IHeifImageConverter, NoOpHeifImageConverter>();
        // Reading: unfinished takes, background analyses, reading-day activity, the example preview, screen settings.
        services.AddSingleton<AlmeBex.Core.Recording.IUnfinishedRecordingStore>(sp =>
            new AlmeBex.Core.Recording.UnfinishedRecordingStore(sp.GetRequiredService<ILogger<AlmeBex.Core.Recording.UnfinishedRecordingStore>>()));
        // The reading analysis registry is a single shared instance for the whole app.
        services.AddSingleton<AlmeBex.Core.Recording.IReadingAnalysisRegistry, AlmeBex.Core.Recording.ReadingAnalysisRegistry>();
        services.AddSingleton<AlmeBex.Core.CloudBackend.Reminders.IReadingActivityService, AlmeBex.Core.CloudBackend.Reminders.ReadingActivityService>();
        // TryAdd adds the tracker only when no registration for it exists yet.
        services.TryAddSingleton<ExamplePreviewTracker>();
        // AppSettings is registered as its own concrete class with no interface.
        services.AddSingleton<AlmeBex.Core.AppSettings>();
        services.AddSingleton<AlmeBex.Core.CloudBackend.Spelling.IHandwritingAssessor, AlmeBex.Core.CloudBackend.Spelling.EdgeFunctionHandwritingAssessor>();
        services.AddSingleton<AlmeBex.Core.CloudBackend.Spelling.ISchoolTestReader, AlmeBex.Core.CloudBackend.Spelling.EdgeFunctionSchoolTestReader>();
        services.AddSingleton<AlmeBex.Core.CloudBackend.Reminders.IReadingReminderService, AlmeBex.Core.CloudBackend.Reminders.ReadingReminderService>();
        // Book editor: the OCR router over the registered engines, pinyin, the LLM text and enrichment calls, character breakdowns.
        services.AddSingleton<IOcrRouter, OcrRouter>();
        // PhoneticGlossAtlas and PhoneticGlosser build their PinyinIndex from the IPinyinService
        // they are given, and PhoneticGlosser.WithAid returns the text unchanged when the service
        // reports it is not available.
        services.AddSingleton<AlmeBex.Core.Text.IPinyinService, AlmeBex.Core.Text.OfflinePinyinService>();
        // Registers the shared CedictService.Default instance itself, so the container hands out
        // that one object.
        services.AddSingleton<AlmeBex.Core.Text.ICedictService>(AlmeBex.Core.Text.CedictService.Default);
        services.AddSingleton<ILlmTextService, EdgeFunctionLlmTextService>();
        services.AddSingleton<IEnrichmentService, EnrichmentService>();
        // A factory builds the composition service, so the container never looks for constructor
        // dependencies on it.
        services.AddSingleton<AlmeBex.Core.Text.ICharacterCompositionService>(_ => new AlmeBex.Core.Text.CharacterCompositionService());
        // Oral practice: the spoken-turn capture (one for the app, it remembers unavailable languages).
        services.AddSingleton<AlmeBex.Services.Voice.OralTurnCapture>();
        // Library: PDF import into the book and page repositories; recordings decoded for the card trimmer and oral turns.
        services.AddSingleton<IBookImportService, BookImportService>();
        // Registered as its own class, with no interface, beside the import service.
        services.AddSingleton<BookProcessingService>();
        // The PCM decoder serves the card trimmer and oral turns through IAudioDecoder.
        services.AddSingleton<AlmeBex.Core.Audio.IAudioDecoder, AlmeBex.Core.Audio.PcmAudioDecoder>();
        services.AddSingleton<ICompositionSheetPrinter, CompositionSheetPrinter>();
        // Library history is a Supabase-backed service registered explicitly, outside the
        // repository scan.
        services.AddSingleton<AlmeBex.Core.CloudBackend.Data.History.ILibraryHistoryService, AlmeBex.Core.CloudBackend.Data.History.SupabaseLibraryHistoryService>();

        // View models: every *ViewModel class of AlmeBex.ViewModels, a new one for each page.
        foreach (var type in typeof(AppServices).Assembly.GetTypes()
                     .Where(t => t is { IsClass: true, IsAbstract: false, Namespace: "AlmeBex.ViewModels" } && t.Name.EndsWith("ViewModel")))
            services.AddTransient(type);
        // Pinyin fading: the mastery read over the game, word-list test and spelling history.
        services.AddSingleton<IPinyinMasteryService, PinyinMasteryService>();
        // Book editor: its first-open work, warmed off the UI thread once the shell is up.
        services.AddSingleton<EditorOpenService>();
        // The book editor's store on the device: the books it edits and the open book's pages.
        services.AddDbContextFactory<AlmeBex.Core.Data.EditorStore>(o => o.UseSqlite($"Data Source={Path.Combine(DataFolder, "editor.db")}"));
        // Reading: a whole-book take saved page by page when the whole-book read ends (no upload preparer exists, as for the reading itself).
        services.AddSingleton<AlmeBex.Core.CloudBackend.Reading.IWholeBookReadingSaver>(sp => new AlmeBex.Core.CloudBackend.Reading.WholeBookReadingSaver(
            sp.GetRequiredService<ISessionRepository>(), sp.GetService<AlmeBex.Core.CloudBackend.Reading.IRecordingUploadPreparer>()!,
            new AlmeBex.Core.CloudBackend.Reading.RecordingTrimmerAudioSlicer(), sp.GetRequiredService<ILogger<AlmeBex.Core.CloudBackend.Reading.WholeBookReadingSaver>>(),
            sp.GetService<AlmeBex.Core.CloudBackend.Reminders.IReadingActivityService>(), sp.GetService<IAuthService>(), sp.GetService<IPageRepository>()));
    }
}
