/*
 * Where each likeness's voice part has got to, read from its voice folder and from the voice jobs
 * running now: a prepare running counts as Training, a prepared voice (voice.json in
 * likenesses/<id>/voice) as Ready, anything else as None. Changed is raised, on the UI thread when
 * a dispatcher is given, whenever a job starts or ends.
 */
using System.IO;
using DradeDor.Likeness;
using DradeDor.Navigation;
using Calletec.Infrastructure.Consent;

namespace DradeDor.Sections.Library.Voice;

/// <summary>The voice states of the likenesses on this computer.</summary>
public sealed class LikenessVoiceStates : ILikenessVoiceStates
{
    private readonly string? _likenessesRoot;
    private readonly bool _debugVoiceSync;
    private readonly IUiDispatcher? _dispatcher;
    private readonly Dictionary<string, int> _preparing = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    public LikenessVoiceStates(string? likenessesRoot, bool debugVoiceSync = false, IUiDispatcher? dispatcher = null, IPicturedConsentStore? consent = null)
    {
        _likenessesRoot = likenessesRoot;
        _debugVoiceSync = debugVoiceSync;
        _dispatcher = dispatcher;
    }

    public event EventHandler? Changed;

    public LikenessPartState StateOf(string likenessId)
    {
        lock (_gate)
        {
            if (_preparing.TryGetValue(likenessId, out var running) && running > 0) return LikenessPartState.Training;
        }
        if (_likenessesRoot is null || string.IsNullOrWhiteSpace(likenessId)) return LikenessPartState.None;
        return File.Exists(Path.Combine(_likenessesRoot, likenessId, "voice", "voice.json"))
            ? LikenessPartState.Ready
            : LikenessPartState.None;
    }

    /// <summary>A voice job began on the likeness; a prepare makes its voice Training.</summary>
    public void JobStarted(string likenessId, bool prepare)
    {
        if (!prepare) return;
        lock (_gate) _preparing[likenessId] = _preparing.GetValueOrDefault(likenessId) + 1;
        Raise(likenessId, "prepare started");
    }

    /// <summary>A voice job ended; <paramref name="written"/> says whether a prepare left a voice behind.</summary>
    public void JobEnded(string likenessId, bool prepare, bool written)
    {
        if (!prepare) return;
        lock (_gate)
        {
            var left = _preparing.GetValueOrDefault(likenessId) - 1;
            if (left > 0) _preparing[likenessId] = left;
            else _preparing.Remove(likenessId);
        }
        Raise(likenessId, written ? "prepare ended, voice written" : "prepare ended, nothing written");
    }

    private void Raise(string likenessId, string what)
    {
        if (_debugVoiceSync) System.Diagnostics.Debug.WriteLine($"voice {likenessId}: {what}");
        if (_dispatcher is null) Changed?.Invoke(this, EventArgs.Empty);
        else _dispatcher.Post(() => Changed?.Invoke(this, EventArgs.Empty));
    }
}
