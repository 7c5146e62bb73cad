using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using AlmeBex.Core.Ai;
using AlmeBex.Core.Assistant;
using AlmeBex.Core.Assistant.Actions;
using AlmeBex.Core.Audio;
using AlmeBex.Core.CloudBackend.Asr;
using AlmeBex.Core.CloudBackend.Assistant;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Navigation;
using AlmeBex.Services;
using AlmeBex.Services.Editing;

namespace AlmeBex.ViewModels
{
    /// <summary>
    /// Backs the floating "Ask Jas" chat overlay.
    /// <para>
    /// It talks to a Jas agent hosted on the server (<see cref="IHostedAssistantService"/>);
    /// conversations persist server-side under the signed-in user. The floating overlay and the
    /// /assistant page share the same conversation; the page additionally offers
    /// <see cref="History"/>.
    /// </para>
    /// <para>Failure modes are surfaced as a message instead of silently swallowed:
    /// not signed in, or a backend error / <c>429</c> rate-limit.</para>
    /// </summary>
    public sealed partial class AskJasViewModel : ObservableObject
    {
        /// <summary>The file extensions the attachment picker offers.</summary>
        private static readonly string[] PickableExtensions =
        {
            ".png", ".jpeg", ".jpg", ".gif", ".webp", ".heic", ".heif",
            ".pdf",
            ".docx", ".doc", ".txt", ".md", ".csv", ".tsv", ".xlsx",
        };

        /// <summary>
        /// The largest file the client will read or send — a guard against picking a multi-gigabyte
        /// file into memory, so an over-limit file is refused here with a clear message.
        /// </summary>
        private const long MaxAttachmentBytes = 32 * 1000 * 1000; // 32 MB

        /// <summary>How many files one turn may carry.</summary>
        private const int MaxAttachmentsPerMessage = 10;

        /// <summary>
        /// The discrete playback-speed steps the overlay's speed control cycles through, spanning
        /// patient (0.75×) through fast (1.5×).
        /// </summary>
        private static readonly double[] SpeechRates = { 0.75, 1.0, 1.25, 1.5 };

        /// <summary>Upper bound on how many books the offering turn hands the model — a guard
        /// against a large library ballooning the prompt.</summary>
        private const int MaxOfferedBooks = 60;

        private readonly IHostedAssistantService _hosted;
        private readonly IAuthService _auth;
        private readonly ITextToSpeechService _tts;
        private readonly IAudioService _audio;
        private readonly IListenPermissionGate _listenGate;
        // The AI-use consent gate: `_consentGate` is shown to the user before a turn is sent;
        // `_consentResolver` is the per-device mode store; `_consentRefusalLog` banks a decline.
        private readonly IAiConsentGate _consentGate;
        private readonly IAiConsentResolver _consentResolver;
        private readonly IAiConsentRefusalLog _consentRefusalLog;

        // ── Voice input (speech to text) ──
        private readonly ICloudTranscriber _transcriber;
        private readonly IAsrService _asr;

        // ── Speaking replies aloud ──
        // The device voice is the fallback; the cloud voice is the premium path.
        private readonly ICloudTtsService _cloudTts;
        private readonly ICloudAudioPlayer _cloudAudio;
        private readonly IAskJasSettings _settings;
        private readonly ILogger<AskJasViewModel> _logger;
        private readonly DispatcherQueue _dispatcher;

        // The device identity sent to the agent for grounding.
        private readonly IDeviceIdentityProvider _devices;

        // ── Library editing + Undo ──
        // The seam the Jas agent actions act through.
        private readonly LibraryActionExecutor _executor;

        // The filter that picks out turns carrying action metadata.
        private readonly SessionCleanupResolver _cleanup;

        // The book/user repositories backing the offered entity targets.
        private readonly IBookRepository _books;
        private readonly IUserRepository _users;

        // The shared view-selection memory.
        private readonly IViewSelectionMemory _selectionMemory;

        private readonly IFilePickerService _filePicker;
        private readonly IHeifImageConverter _heifConverter;
        private readonly IShareService _share;
        private readonly LibraryPlanResolver _planResolver;

        /// <summary>
        /// Shared by StopSpeaking and OnUseCloudVoiceChanged. Both cancel through a
        /// null-conditional call, so cancelling before anything has been spoken is a no-op.
        /// </summary>
        private CancellationTokenSource? _speakCts;

        // ── Stateful conversations ──
        // The server owns the transcript per user; the client keeps just the active
        // conversation id, letting the server create one if this is null.
        private string? _conversationId;

        // The targets offered to the model on the current turn.
        private PlanTargets? _offeredTargets;
        /// <summary>
        /// The separate flag lets a lookup that found no voice id still count as done, which a null
        /// id alone could not express.
        /// </summary>
        private string? _jasVoiceId;
        private bool _jasVoiceResolved;

        private IRecordingSession? _recording;

        /// <summary>
        /// Setting or clearing the plan also raises HasPendingPlan, which is what the confirmation
        /// UI binds to.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPendingPlan))]
        private LibraryActionPlan? _pendingPlan;

        // The in-chat conversation: the seeded greeting plus every turn of the active conversation.
        public ObservableCollection<JasChatBubble> Messages { get; } = new();

        // ── Bound state ──
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
        private string _input = "";

        /// <summary>
        /// Re-evaluates whether Send can run whenever a turn starts or finishes.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
        private bool _isBusy;

        /// <summary>
        /// An upload in progress blocks both sending and picking more files, so both commands
        /// re-check whether they can run when this flips.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand)), NotifyCanExecuteChangedFor(nameof(AttachFilesCommand))]
        private bool _isUploadingAttachment;

        [ObservableProperty]
        private string? _errorMessage;

        [ObservableProperty]
        private bool _showAiSettingsLink;

        // Whether the device's voice speaks replies after Jas answers (the per-user Ask Jas setting).
        [ObservableProperty]
        private bool _speakReplies;

        // True while a reply is being read aloud, so the view can offer a Stop control.
        [ObservableProperty]
        private bool _isSpeaking;

        /// <summary>Whether reading a reply aloud is possible at all on this device.</summary>
        public bool VoiceOutputSupported { get; }

        /// <summary>Whether the installed build of the app includes the premium voice.</summary>
        public bool CanChooseVoiceQuality { get; }

        // The user's chosen playback speed (a member of SpeechRates), applied to every reply read
        // aloud. Its label is SpeechRateLabel below.
        [ObservableProperty, NotifyPropertyChangedFor(nameof(SpeechRateLabel))]
        private double _speechRate = 1.0;

        /// <summary>Compact label for the header's speed control, e.g. "1×" or "1.25×".</summary>
        public string SpeechRateLabel => SpeechRate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "×";

        // Whether replies are read in the premium cloud voice instead of the device voice.
        [ObservableProperty]
        private bool _useCloudVoice;

        /// <summary>
        /// Only switching the premium voice off acts here. Switching it on leaves a reply already
        /// playing in the device voice alone, and the new choice applies from the next reply read
        /// aloud.
        /// </summary>
        partial void OnUseCloudVoiceChanged(bool value)
        {
            // Turning the premium voice off while a premium reply is still playing takes effect
            // now: every premium request is cancelled and the playing tail stops.
            if (!value && IsSpeaking)
            {
                // The cloud TTS service itself is not cancelled here, unlike StopSpeaking. The
                // token and the player stop are what halt the premium reply.
                _speakCts?.Cancel();
                _cloudAudio.Stop();
                // stopped-speaking follows through the played item's PlaybackEnded feed.
            }
        }

        // Voice input: the mic control. The recognised words appear in the message for the user
        // to read, correct or send — never an automatic send.
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
        private bool _isListening;

        /// <summary>Whether the voice-input control is offered.</summary>
        public bool VoiceInputSupported { get; }

        /// <summary>Whether the user is in a reading context. The device context payload and the
        /// persisted chat mode are both derived from this.</summary>
        private bool IsReader => _auth.CurrentRole is not (UserRole.Admin or UserRole.Manager or UserRole.Parent or UserRole.Teacher);

        // Stored on the conversation and read by the server to pick prompting and tool policy.
        private string ChatMode => IsReader ? "reader" : "manage";

        // Whether a proposed plan is surfaced to act on; the server still enforces its own checks.
        private bool CanProposeLibraryActions => _auth.CurrentRole != UserRole.Admin;

        /// <summary>Whether a proposed plan awaits the user's confirmation.</summary>
        public bool HasPendingPlan => PendingPlan is not null;

        // ── Attachments ──
        // Files chosen but not yet sent.
        public ObservableCollection<JasAttachment> PendingAttachments { get; } = new();

        /// <summary>Whether the device can attach files at all.</summary>
        public bool AttachmentsSupported { get; }

        /// <summary>True where the platform can save attachments to the device.</summary>
        public bool AttachmentSaveSupported { get; }

        /// <summary>Whether the pending-material panel is worth showing — supported and non-empty.</summary>
        public bool HasPendingAttachments => AttachmentsSupported && PendingAttachments.Count > 0;

        /// <summary>
        /// Failed or cancelled send — a turn that never reached a valid reply goes back into
        /// the input with its attachments restored.
        /// </summary>
        private void RestoreRefusedTurn(JasChatBubble userBubble, string text)
        {
            // Snapshot first. The collection is cleared before the restore loop, so iterating the
            // live collection would restore nothing.
            var unsent = PendingAttachments.ToArray();
            PendingAttachments.Clear();
            foreach (var restored in unsent)
                RestoreToPending(restored);
            Input = text;
            userBubble.MarkWithdrawn();
            // The send is dead: the microphone stops with it.
            _recording?.TryCancel();
            RemoveFileAppended(userBubble.AttachmentHistory);
        }

        public void RemoveAttachment(JasAttachment item)
        {
            PendingAttachments.Remove(item);
            // HasPendingAttachments is computed from the collection and raises no change
            // notification of its own. Every path that adds or removes pending attachments has to
            // raise it for the panel to update.
            OnPropertyChanged(nameof(HasPendingAttachments));
        }

        /// <summary>Marks one pending audio attachment failed without uploading it; the message is
        /// what the pending chip shows.</summary>
        private void FailAudio(JasAttachment item, string message)
        {
            item.State = JasAttachmentState.Failed;
            item.LastError = message;
        }

        // ── Speaking replies aloud ──

        /// <summary>Stops reading the current reply aloud, wherever it is playing — the device's
        /// voice or the premium one.</summary>
        [RelayCommand]
        private void StopSpeaking()
        {
            _speakCts?.Cancel();
            _cloudAudio.Stop();
            // Cancel every in-flight speak request so an answer that was mid-generation when the
            // user hit Stop never plays afterwards.
            foreach (var bubble in Messages)
            {
                // Only bubbles still generating and holding an audio path had a request in flight
                // (cancelled through the token above). A finished or idle bubble keeps its state.
                if (bubble.SpokenState == SpokenAnswerState.Generating &&
                    !string.IsNullOrWhiteSpace(bubble.AudioPath))
                {
                    bubble.SpokenState = SpokenAnswerState.Idle;
                }
            }
            // Cleared here at once rather than waiting for a PlaybackEnded notification, so the
            // Stop control disappears even when nothing was actually playing.
            IsSpeaking = false;
        }

        public AskJasViewModel(
            IHostedAssistantService hosted,
            IAuthService auth,
            ITextToSpeechService tts,
            IAudioService audio,
            ICloudTranscriber transcriber,
            ICloudTtsService cloudTts,
            ICloudAudioPlayer cloudAudio,
            IAskJasSettings settings,
            ILogger<AskJasViewModel> logger,
            LibraryActionExecutor? executor = null,
            IBookRepository? books = null,
            IUserRepository? users = null,
            SessionCleanupResolver? cleanup = null,
            IDeviceIdentityProvider? devices = null,
            LibraryPlanResolver? planResolver = null,
            IViewSelectionMemory? selectionMemory = null,
            IFilePickerService? filePicker = null,
            IShareService? share = null,
            IListenPermissionGate? listenGate = null,
            IAiConsentGate? consentGate = null,
            IAiConsentResolver? consentResolver = null,
            IAiConsentRefusalLog? consentRefusalLog = null,
            IHeifImageConverter? heifConverter = null,
            IAsrService? asr = null)
        {
            // hosted, auth, tts, audio and logger are the only dependencies that throw when null.
            // Every other dependency falls back to a null-object implementation where there is one,
            // else to the app's registered service, even the non-nullable transcriber, cloud TTS,
            // audio player and settings parameters.
            _hosted = hosted ?? throw new ArgumentNullException(nameof(hosted));
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
            _tts = tts ?? throw new ArgumentNullException(nameof(tts));
            _audio = audio ?? throw new ArgumentNullException(nameof(audio));
            // Without an injected executor, the app's registered instance is used, so library
            // actions from this view model go through the same executor as the rest of the app.
            _executor = executor ?? ServiceLocator.GetRequiredService<LibraryActionExecutor>();
            _books = books ?? ServiceLocator.GetRequiredService<IBookRepository>();
            _users = users ?? ServiceLocator.GetRequiredService<IUserRepository>();
            _cleanup = cleanup ?? ServiceLocator.GetRequiredService<SessionCleanupResolver>();
            // This fallback is resolved through the app's ServiceLocator rather than constructed
            // here, so the provider must already be registered when the view model is built.
            _devices = devices ?? ServiceLocator.GetRequiredService<IDeviceIdentityProvider>();
            _selectionMemory = selectionMemory ?? new ViewSelectionMemory();
            _filePicker = filePicker ?? NoOpFilePickerService.Instance;
            _heifConverter = heifConverter ?? ServiceLocator.GetRequiredService<IHeifImageConverter>();
            _share = share ?? new NoOpShareService();
            _planResolver = planResolver ?? ServiceLocator.GetRequiredService<LibraryPlanResolver>();
            _listenGate = listenGate ?? ServiceLocator.GetRequiredService<IListenPermissionGate>();
            _consentGate = consentGate ?? ServiceLocator.GetRequiredService<IAiConsentGate>();
            _consentResolver = consentResolver ?? ServiceLocator.GetRequiredService<IAiConsentResolver>();
            _consentRefusalLog = consentRefusalLog ?? ServiceLocator.GetRequiredService<IAiConsentRefusalLog>();
            _transcriber = transcriber ?? ServiceLocator.GetRequiredService<ICloudTranscriber>();
            _asr = asr ?? ServiceLocator.GetRequiredService<IAsrService>();
            _cloudTts = cloudTts ?? new NullCloudTtsService();
            _cloudAudio = cloudAudio ?? ServiceLocator.GetRequiredService<ICloudAudioPlayer>();
            _settings = settings ?? ServiceLocator.GetRequiredService<IAskJasSettings>();
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // GetForCurrentThread returns null on a thread without a dispatcher queue, so this
            // view model has to be constructed on the UI thread for _dispatcher to be usable.
            _dispatcher = DispatcherQueue.GetForCurrentThread();
            // From here on the settings object holds a reference to this view model through the
            // handler. The view model stays reachable for as long as the settings instance does.
            _settings.PropertyChanged += OnSettingsPropertyChanged;

            VoiceOutputSupported = true;

            CanChooseVoiceQuality = true;

            VoiceInputSupported = true;

            AttachmentsSupported = true;

            AttachmentSaveSupported = true;

            SpeakReplies = _settings.SpeakReplies;
            SpeechRate = _settings.Rate;
            // Setting UseCloudVoice here runs OnUseCloudVoiceChanged. IsSpeaking is still false
            // during construction, so that handler does nothing yet.
            UseCloudVoice = _settings.UseCloudVoice;

            // The greeting is added before any history is applied, so it sits first in Messages
            // ahead of every turn.
            Messages.Add(JasChatBubble.FromAssistant(
                "Hi, I'm Jas, your AlmeBex assistant. Ask me a question! Here's an example: " +
                "\"Who are you and what can you do for me?\""
            ));

            HistorySupported = true;
            if (HistorySupported) ApplyOldestWindow();
        }

        private const int HistoryPageSize = 50;

        /// <summary>The conversations the signed-in user owns, newest-activity first.</summary>
        public ObservableCollection<JasConversationItem> History { get; } = new();

        /// <summary>Whether past conversations can be browsed and opened.</summary>
        public bool HistorySupported { get; }

        [ObservableProperty]
        private bool _showHistory;

        /// <summary>
        /// Loading and error changes recompute ShowHistoryEmpty, so the empty state is hidden while
        /// a load runs and whenever an error message is present.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowHistoryEmpty))]
        private bool _isHistoryLoading;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowHistoryEmpty))]
        private string? _historyError;

        /// <summary>True once a completed load found no conversations — the empty state's cue.</summary>
        public bool ShowHistoryEmpty => ShowHistory && !IsHistoryLoading && string.IsNullOrEmpty(HistoryError) && History.Count == 0;

        // Marks which conversation is active in the history list.
        private void MarkActiveConversation()
        {
            // The null check matters: string.Equals(null, null) is true, so without it an item
            // with no id would be marked active whenever no conversation is open. The comparison
            // is ordinal and case-sensitive.
            foreach (var item in History)
                item.IsActive = _conversationId is not null && string.Equals(item.ConversationId, _conversationId, StringComparison.Ordinal);
        }

        /// <summary>Starts a fresh conversation; the greeting stays.</summary>
        [RelayCommand]
        private void NewConversation()
        {
            _conversationId = null;
            _settings.SetLastConversation(null, null);
            while (Messages.Count > 1) Messages.RemoveAt(Messages.Count - 1);
            MarkActiveConversation();
        }

        /// <summary>Opens a past conversation with its turns.</summary>
        public async Task SelectConversationAsync(string conversationId)
        {
            try
            {
                var turns = await _hosted.GetConversationAsync(conversationId);
                _conversationId = conversationId;
                _settings.SetLastConversation(conversationId, ChatMode);
                while (Messages.Count > 1) Messages.RemoveAt(Messages.Count - 1);
                foreach (var turn in turns)
                    Messages.Add(turn.Role == "user" ? JasChatBubble.FromUser(turn.Text) : JasChatBubble.FromAssistant(turn.Text));
                MarkActiveConversation();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Opening an Ask Jas conversation failed");
                ErrorMessage = "Couldn't open that conversation.";
            }
        }

        public async Task RenameConversationAsync(string conversationId, string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return;
            if (await _hosted.RenameConversationAsync(conversationId, title.Trim())
                && History.FirstOrDefault(h => h.ConversationId == conversationId) is { } item)
                item.Title = title.Trim();
        }

        public async Task DeleteConversationAsync(string conversationId)
        {
            if (!await _hosted.DeleteConversationAsync(conversationId)) return;
            if (History.FirstOrDefault(h => h.ConversationId == conversationId) is { } item) History.Remove(item);
            if (_conversationId == conversationId) NewConversation();
            OnPropertyChanged(nameof(ShowHistoryEmpty));
        }

        /// <summary>Resumes the account's last conversation, so the overlay and the page pick up where it was left.</summary>
        private void ApplyOldestWindow() => _conversationId = _settings.LastConversationId;

        /// <summary>Loads the account's conversations (newest first) into <see cref="History"/>.</summary>
        public async Task LoadHistoryAsync(CancellationToken ct = default)
        {
            IsHistoryLoading = true;
            HistoryError = null;
            try
            {
                var conversations = await _hosted.ListConversationsAsync(HistoryPageSize, ct);
                History.Clear();
                foreach (var c in conversations)
                    History.Add(new JasConversationItem(c.Id, c.Title, c.LastMessageAt, c.Preview));
                MarkActiveConversation();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Loading Ask Jas conversations failed");
                HistoryError = "Couldn't load your conversations.";
            }
            finally
            {
                IsHistoryLoading = false;
                OnPropertyChanged(nameof(ShowHistoryEmpty));
            }
        }

        private void OnSettingsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IAskJasSettings.Rate): SpeechRate = _settings.Rate; break;
                case nameof(IAskJasSettings.UseCloudVoice): UseCloudVoice = _settings.UseCloudVoice; break;
                case nameof(IAskJasSettings.SpeakReplies): SpeakReplies = _settings.SpeakReplies; break;
            }
        }

        /// <summary>A pending attachment goes back to the pending panel, ready to send again.</summary>
        private void RestoreToPending(JasAttachment item)
        {
            item.State = JasAttachmentState.Pending;
            PendingAttachments.Add(item);
            OnPropertyChanged(nameof(HasPendingAttachments));
        }

        /// <summary>A withdrawn turn no longer shows the files that went back to pending.</summary>
        private static void RemoveFileAppended(ICollection<JasAttachment> history) => history.Clear();

        private bool CanSend() => !IsBusy && !IsUploadingAttachment && !IsListening
            && (!string.IsNullOrWhiteSpace(Input) || PendingAttachments.Count > 0);

        /// <summary>
        /// Sends the typed text (with any pending files, uploaded first) as one turn of the current
        /// conversation, shows the reply and, when replies are spoken, reads it aloud.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSend))]
        private async Task SendAsync()
        {
            var text = Input.Trim();
            var userBubble = JasChatBubble.FromUser(text, PendingAttachments);
            Messages.Add(userBubble);
            Input = "";
            IsBusy = true;
            ErrorMessage = null;
            ShowAiSettingsLink = false;
            try
            {
                var attachmentIds = new List<string>();
                IsUploadingAttachment = PendingAttachments.Count > 0;
                foreach (var item in PendingAttachments)
                {
                    item.State = JasAttachmentState.Uploading;
                    var uploaded = await _hosted.UploadAttachmentAsync(item.FilePath, _conversationId);
                    _conversationId = uploaded.ConversationId;
                    attachmentIds.AddRange(uploaded.Attachments.Select(a => a.Id));
                    item.State = JasAttachmentState.Uploaded;
                }
                IsUploadingAttachment = false;
                PendingAttachments.Clear();
                OnPropertyChanged(nameof(HasPendingAttachments));

                var reply = await _hosted.SendAsync(_conversationId ?? string.Empty, text, ChatMode,
                    attachmentIds: attachmentIds.Count > 0 ? attachmentIds : null,
                    clientActions: CanProposeLibraryActions ? await OfferedBooksAsync() : null);
                _conversationId = reply.ConversationId;
                _settings.SetLastConversation(_conversationId, ChatMode);
                MarkActiveConversation();
                var answer = JasChatBubble.FromAssistant(reply.Reply);
                Messages.Add(answer);
                if (SpeakReplies) _ = SpeakAsync(answer);
                // A proposed plan waits for the user's confirmation; nothing changes before it.
                if (CanProposeLibraryActions && reply.ActionPlanJson is { Length: > 0 } planJson
                    && ActionPlanParser.Parse(planJson).Plan is { IsEmpty: false } plan)
                    PendingPlan = plan;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ask Jas turn failed");
                ErrorMessage = ex is HostedAssistantException { Message: { Length: > 0 } message }
                    ? message
                    : "Jas couldn't answer just now. Please try again.";
                IsUploadingAttachment = false;
                foreach (var item in PendingAttachments.Where(a => a.State == JasAttachmentState.Uploading))
                    FailAudio(item, "Not sent");
                RestoreRefusedTurn(userBubble, text);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>The family's books the model may propose actions on, as the request's client actions.</summary>
        private async Task<string> OfferedBooksAsync()
        {
            var books = await _books.GetForCurrentUserAsync();
            return JsonSerializer.Serialize(new
            {
                books = books.Take(MaxOfferedBooks).Select(b => new { id = b.Id, title = b.Title }),
            });
        }

        /// <summary>Carries out a confirmed plan and says in the chat what was done.</summary>
        public async Task ConfirmLibraryActionPlanAsync(LibraryActionPlan plan)
        {
            IsBusy = true;
            try
            {
                var report = await _executor.ExecuteAsync(plan);
                Messages.Add(JasChatBubble.FromAssistant(report.AnyFailed
                    ? $"Done {report.Succeeded} of {report.Outcomes.Count}: " + string.Join("; ", report.Outcomes.Where(o => !o.Succeeded).Select(o => $"{o.Action.Title}: {o.Failure}"))
                    : $"Done: {string.Join("; ", report.Outcomes.Select(o => o.Action.Title))}."));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Carrying out a library plan failed");
                ErrorMessage = "The changes couldn't be made. Please try again.";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>A plan the user turned down: the library stays as it was.</summary>
        public Task CancelLibraryActionPlanAsync(LibraryActionPlan plan)
        {
            Messages.Add(JasChatBubble.FromAssistant("Nothing was changed."));
            return Task.CompletedTask;
        }

        /// <summary>
        /// The mic control: the first press starts recording, the second stops it and puts the
        /// recognised words into the message for the user to read, correct or send.
        /// </summary>
        [RelayCommand]
        private async Task ToggleListeningAsync()
        {
            try
            {
                if (!IsListening)
                {
                    _recording = await _audio.StartRecordingAsync();
                    IsListening = true;
                    return;
                }
                var recording = _recording;
                _recording = null;
                IsListening = false;
                if (recording is null) return;
                var path = await recording.StopAsync();
                var heard = await _asr.TranscribeAsync(path);
                if (!string.IsNullOrWhiteSpace(heard.Text))
                    Input = string.IsNullOrWhiteSpace(Input) ? heard.Text.Trim() : $"{Input.TrimEnd()} {heard.Text.Trim()}";
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Voice input failed");
                IsListening = false;
                ErrorMessage = "Couldn't hear that. Please try again or type your question.";
            }
        }

        private bool CanAttachFiles() => AttachmentsSupported && !IsUploadingAttachment;

        /// <summary>Adds picked files to the next turn; an oversized file or one past the per-turn limit is refused.</summary>
        [RelayCommand(CanExecute = nameof(CanAttachFiles))]
        private async Task AttachFilesAsync()
        {
            var picked = await _filePicker.PickFilesAsync(PickableExtensions);
            foreach (var path in picked ?? [])
            {
                if (PendingAttachments.Count >= MaxAttachmentsPerMessage)
                {
                    ErrorMessage = $"A message can carry at most {MaxAttachmentsPerMessage} files.";
                    break;
                }
                var size = new FileInfo(path).Length;
                if (size > MaxAttachmentBytes)
                {
                    ErrorMessage = $"{Path.GetFileName(path)} is larger than {MaxAttachmentBytes / 1_000_000} MB.";
                    continue;
                }
                PendingAttachments.Add(new JasAttachment(path, size));
            }
            OnPropertyChanged(nameof(HasPendingAttachments));
            SendCommand.NotifyCanExecuteChanged();
        }

        /// <summary>Reads a reply aloud in the premium cloud voice when chosen, else in the device voice.</summary>
        private async Task SpeakAsync(JasChatBubble bubble)
        {
            _speakCts?.Cancel();
            var cts = _speakCts = new CancellationTokenSource();
            IsSpeaking = true;
            try
            {
                if (UseCloudVoice && _cloudTts.IsConfigured)
                {
                    bubble.SpokenState = SpokenAnswerState.Generating;
                    bubble.AudioPath = Guid.NewGuid().ToString("N");
                    var audio = await _cloudTts.SynthesizeAsync(bubble.Text, _jasVoiceId ?? string.Empty, cts.Token);
                    bubble.SpokenState = SpokenAnswerState.Playing;
                    await _cloudAudio.PlayAsync(audio, cts.Token);
                }
                else
                {
                    bubble.SpokenState = SpokenAnswerState.Playing;
                    await _tts.SpeakAsync(bubble.Text, _jasVoiceId ?? string.Empty, SpeechRate, cts.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Reading a reply aloud failed");
            }
            finally
            {
                bubble.SpokenState = SpokenAnswerState.Idle;
                if (_speakCts == cts) IsSpeaking = false;
            }
        }
    }
}
