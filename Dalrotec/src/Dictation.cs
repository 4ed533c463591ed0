/*
 * Runs one dictation at a time through Idle, Recording and Processing, raising StateChanged on
 * each transition. A recording that is stopped normally is checked for length and silence, sent to
 * Translator, then saved to history, pasted or copied, and reported through Result; failures go
 * through Error instead. A recording longer than 0.4 s that is cancelled with Esc stays in
 * _pending so Undo can translate it, and a cancelled translation keeps its recording the same way.
 * A 6-second one-shot timer deletes a recording still held while idle.
 */
using Dalrotec.Core;

namespace Dalrotec;

/// <summary>
/// The dictation state machine.
///
/// idle ──hotkey──▶ recording ──release/click──▶ processing ──▶ result
///   ▲                  │                            │            │
///   └──── Esc ─────────┘                            │            │
///   └──── Esc (toast) ◀── undo window ◀─────────────┴────────────┘
///
/// Every mutation happens on the UI thread (the hotkey thread only posts). The clipboard write, the
/// synthesized Ctrl+V, history and sounds all happen after the translator returns — so text can never land
/// in whatever app happens to be focused late.
/// </summary>
internal sealed class Dictation
{
    public enum DictationState { Idle, Recording, Processing }

    /// What the overlay and the tray can show about the dictation at any moment.
    public DictationState State { get; private set; } = DictationState.Idle;
    /// <summary>
    /// Set only when a recording starts successfully; Translate reads it when processing begins.
    /// </summary>
    public OutputMode Mode { get; private set; } = OutputMode.Translate;
    public Outcome? LastOutcome { get; private set; }

    /// True while a cancelled dictation's audio is still held for Undo.
    public bool UndoAvailable { get; private set; }
    public float Level => _recorder.Level;

    /// <summary>
    /// Pasted is false when the text was only copied or the paste failed. At is local time.
    /// </summary>
    public sealed record Outcome(string Text, OutputMode Mode, bool Pasted, DateTime At);

    public event Action<DictationState, OutputMode>? StateChanged;
    public event Action<bool>? Cancelled;
    public event Action<Outcome>? Result;
    public event Action<string>? Error;

    readonly Recorder _recorder = new();
    /// <summary>
    /// The recording file this object owns, whether held for Undo or being translated. It is
    /// deleted through DiscardPending.
    /// </summary>
    Recording? _pending;
    /// <summary>
    /// Belongs to the in-flight translation; cleared when that translation finishes or is
    /// cancelled.
    /// </summary>
    CancellationTokenSource? _translation;
    /// <summary>
    /// Per-dictation choice, combined with Settings.AutoPaste when the text is delivered.
    /// </summary>
    bool _autoPaste = true;

    /// Safety net: if nothing undoes or replaces the pending recording, delete it.
    readonly System.Windows.Threading.DispatcherTimer _safety = new() { Interval = TimeSpan.FromSeconds(6) };

    public Dictation()
    {
        // One-shot: the timer stops itself and deletes the held recording only if the machine is
        // idle.
        _safety.Tick += (_, _) => { _safety.Stop(); if (State == DictationState.Idle) DiscardPending(); };
    }

    /// <summary>
    /// Raises the event with the current Mode, so Mode must already be set before the state
    /// changes, as Start does.
    /// </summary>
    void SetState(DictationState state)
    {
        State = state;
        StateChanged?.Invoke(state, Mode);
    }

    /// Starts a recording in the given mode.
    public bool Start(OutputMode mode, bool autoPaste)
    {
        if (State != DictationState.Idle) return false;
        // A new recording ends any pending Undo and deletes its audio.
        DiscardPending();

        _autoPaste = autoPaste;
        try
        {
            // Mode and state change only after the recorder starts. If it throws, the state stays
            // Idle and Error is raised.
            _recorder.Start();
            Mode = mode;
            SetState(DictationState.Recording);
            Sounds.Play(Sounds.Kind.Start);
            return true;
        }
        catch (Exception ex)
        {
            Fail("Could not start recording: " + ex.Message);
            return false;
        }
    }

    public void StopAndTranslate()
    {
        if (State != DictationState.Recording) return;

        var recording = _recorder.Stop();

        if (recording is null) { SetState(DictationState.Idle); return; }

        // A tap of 0.4 s or less is treated as accidental: the file is deleted with no error.
        if (recording.Duration <= 0.4)
        {
            recording.Delete();
            SetState(DictationState.Idle);
            return;
        }
        if (recording.IsSilent)
        {
            recording.Delete();
            SetState(DictationState.Idle);
            Fail("Nothing was heard — check that the microphone isn't muted, and that Windows lets desktop apps use it (Settings → Privacy & security → Microphone).");
            return;
        }
        Translate(recording);
    }

    /// <summary>
    /// Does nothing while processing.
    /// </summary>
    public void Toggle(OutputMode mode, bool autoPaste)
    {
        switch (State)
        {
            case DictationState.Idle: Start(mode, autoPaste); break;
            case DictationState.Recording: StopAndTranslate(); break;
        }
    }

    /// Esc from any state: stop without translating. While translating, the request is cancelled.
    public void Cancel()
    {
        switch (State)
        {
            case DictationState.Recording:
                var recording = _recorder.Stop();
                // Goes to Idle before notifying, so handlers like RefreshOverlay see Idle.
                SetState(DictationState.Idle);
                if (recording is null) { NotifyCancelled(undoable: false); break; }
                if (recording.Duration <= 0.4) { recording.Delete(); NotifyCancelled(undoable: false); break; }
                _pending = recording; // kept so Undo can translate it again
                NotifyCancelled(undoable: true);
                break;
            case DictationState.Processing:
                _translation?.Cancel();
                _translation = null;
                SetState(DictationState.Idle);
                // The recording is still in _pending during processing, so a cancelled translation
                // can be undone.
                NotifyCancelled(undoable: _pending is not null);
                break;
        }
    }

    void NotifyCancelled(bool undoable)
    {
        UndoAvailable = undoable;
        Cancelled?.Invoke(undoable);
        // Restarting the timer gives each undoable cancel the full 6 seconds.
        if (undoable) { _safety.Stop(); _safety.Start(); }
    }

    public bool Undo()
    {
        if (State != DictationState.Idle) return false;
        var pending = _pending;
        if (pending is null) return false;
        // Stops the timer first so the recording isn't deleted while it is being translated again.
        _safety.Stop();
        _pending = null;
        UndoAvailable = false;
        Translate(pending);
        return true;
    }

    /// <summary>
    /// Safe to call repeatedly; only the first call deletes a file.
    /// </summary>
    public void DiscardPending()
    {
        _safety.Stop();
        UndoAvailable = false;
        var pending = _pending;
        if (pending is null) return;
        _pending = null;
        pending.Delete();
    }

    async void Translate(Recording recording)
    {
        _safety.Stop();
        _pending = recording;
        UndoAvailable = false;
        SetState(DictationState.Processing);

        // Mode and language are captured up front, so changes during the request don't affect it.
        var mode = Mode;
        var language = Settings.TargetLanguage;
        var cts = new CancellationTokenSource();
        _translation = cts;

        string? text = null;
        string? error = null;
        try
        {
            text = await Translator.TranslateAsync(recording.Path, mode, language, cts.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { error = ex.Message; }

        // If Cancel ran during the await, it has already set Idle and kept the recording for Undo,
        // so the result is dropped untouched, even if the translator returned normally.
        if (cts.IsCancellationRequested) return;
        _translation = null;
        // The audio is deleted after either success or error, before the state returns to Idle.
        DiscardPending();
        SetState(DictationState.Idle);

        // Empty text counts as a failure, not as a result.
        if (error is not null) Fail(error);
        else if (string.IsNullOrEmpty(text)) Fail("The model returned empty text — try speaking a bit longer.");
        else Deliver(text!, mode, recording.Duration);
    }

    async void Deliver(string text, OutputMode mode, double duration)
    {
        // History is written before the paste is attempted.
        HistoryStore.Add(text, duration, mode.Value());
        var pasted = false;
        // Pastes only when both the per-dictation flag and the setting allow it; otherwise the
        // text is only copied.
        if (_autoPaste && Settings.AutoPaste) pasted = await Paster.PasteAsync(text);
        else await Paster.CopyToClipboardAsync(text);

        Sounds.Play(Sounds.Kind.Done);
        var outcome = new Outcome(text, mode, pasted, DateTime.Now);
        LastOutcome = outcome;
        Result?.Invoke(outcome);
    }

    /// <summary>
    /// Plays the error sound, then raises Error for App to route to the overlay or the main window.
    /// </summary>
    void Fail(string message)
    {
        Sounds.Play(Sounds.Kind.Error);
        Error?.Invoke(message);
    }
}
