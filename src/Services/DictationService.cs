using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Speech.Recognition;
using System.Threading.Channels;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// Dictation from the default microphone through the Windows speech recogniser (a Windows
/// capability, see <see cref="PlatformCapabilities.Dictation"/>). Each session streams every
/// recognised phrase as an event until it is stopped, and stop returns the whole text. Sessions are
/// kept by id so the stream and stop calls, which arrive as separate requests, find them.
/// </summary>
public sealed class DictationService
{
    /// <summary>Stable error codes for start; the console matches on them.</summary>
    public const string NoRecognizer = "no_recognizer";
    public const string NoMicrophone = "no_microphone";

    /// <summary>Event kinds, sent as the server-sent event name.</summary>
    public const string Recognized = "recognized";
    public const string Error = "error";

    /// <summary>How long stop waits for the phrase in progress to be recognised.</summary>
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(5);

    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    /// <summary>Start does not wait on anything, so the token is not consulted.</summary>
    public Task<DictationStartResult> StartAsync(CancellationToken ct) =>
        Task.FromResult(OperatingSystem.IsWindows()
            ? StartWindows()
            : new DictationStartResult(false, null, ActionResultCodes.Unsupported));

    /// <summary>Null for an unknown (or already stopped) id.</summary>
    public ChannelReader<DictationEvent>? GetStream(string id) =>
        _sessions.TryGetValue(id, out var session) ? session.Events.Reader : null;

    public async Task<DictationStopResult> StopAsync(string id)
    {
        if (!_sessions.TryRemove(id, out var session))
            return new DictationStopResult(false, id, null, ActionResultCodes.NotFound);
        // Sessions are only ever created on Windows.
        if (OperatingSystem.IsWindows())
            await StopWindowsAsync(session).ConfigureAwait(false);
        session.Events.Writer.TryComplete();
        return new DictationStopResult(true, id, session.Text, null);
    }

    [SupportedOSPlatform("windows")]
    private DictationStartResult StartWindows()
    {
        // With no recogniser installed for any language there is nothing to dictate to.
        if (SpeechRecognitionEngine.InstalledRecognizers().Count == 0)
            return new DictationStartResult(false, null, NoRecognizer);
        var engine = new SpeechRecognitionEngine();
        try
        {
            engine.SetInputToDefaultAudioDevice();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            engine.Dispose();
            return new DictationStartResult(false, null, NoMicrophone);
        }
        engine.LoadGrammar(new DictationGrammar());

        var session = new Session { Engine = engine };
        engine.SpeechRecognized += (_, e) => session.Add(e.Result.Text);
        engine.RecognizeCompleted += (_, e) =>
        {
            // An error ends recognition (a microphone unplugged mid-session): the stream is told
            // and ends, while stop still returns the text so far.
            if (e.Error is not null)
            {
                session.Events.Writer.TryWrite(new DictationEvent(Error, e.Error.Message));
                session.Events.Writer.TryComplete();
            }
            session.Completed.TrySetResult();
        };

        var id = Guid.NewGuid().ToString("n");
        _sessions[id] = session;
        engine.RecognizeAsync(RecognizeMode.Multiple);
        return new DictationStartResult(true, id, null);
    }

    [SupportedOSPlatform("windows")]
    private static async Task StopWindowsAsync(Session session)
    {
        // RecognizeAsyncStop (not Cancel) lets the phrase being spoken finish, so the last words
        // reach the text before RecognizeCompleted fires.
        if (!session.Completed.Task.IsCompleted)
            session.Engine.RecognizeAsyncStop();
        await Task.WhenAny(session.Completed.Task, Task.Delay(StopWait)).ConfigureAwait(false);
        session.Engine.Dispose();
    }

    private sealed class Session
    {
        private readonly List<string> _phrases = new();

        [SupportedOSPlatform("windows")]
        public required SpeechRecognitionEngine Engine { get; init; }

        public Channel<DictationEvent> Events { get; } = Channel.CreateUnbounded<DictationEvent>();

        public TaskCompletionSource Completed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Recognition events arrive on the recogniser's own thread.</summary>
        public void Add(string phrase)
        {
            lock (_phrases) _phrases.Add(phrase);
            Events.Writer.TryWrite(new DictationEvent(Recognized, phrase));
        }

        public string Text
        {
            get { lock (_phrases) return string.Join(' ', _phrases); }
        }
    }
}
