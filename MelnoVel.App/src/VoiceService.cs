/*
 * Speaks and listens for a session. Enqueue starts synthesizing each sentence at once and queues
 * the pending task, while the current Pump task plays results in order through one MediaPlayer and
 * waits on a TaskCompletionSource that MediaEnded, MediaFailed or StopSpeaking completes. A
 * generation counter lets StopSpeaking orphan a running pump without waiting for it. Synthesis
 * prefers a downloaded Piper voice and falls back to Windows voices, pausing Piper for a minute
 * after a failure; a DispatcherTimer turns playback position into a level from a precomputed
 * amplitude envelope. ListenAsync silences playback, then captures and transcribes with Whisper.
 */
using System.IO;
using System.Linq;
using Windows.Media.Playback;
using System.Windows.Threading;
using Windows.Media.Core;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;
using NAudio.Wave;
using MelnoVel.Account;

namespace MelnoVel.App;

/// <summary>
/// Voix de la session : dit les réponses (voix naturelle Piper ou voix de
/// synthèse de Windows, réglable) et les comprend (moteur Whisper local,
/// hors ligne).
/// </summary>
public sealed class VoiceService : IDisposable
{
    /// <summary>
    /// Vrai si la voix naturelle est prête ; sinon son téléchargement est
    /// lancé en tâche de fond et les voix de Windows parlent en attendant.
    /// </summary>
    public bool PrepareNaturalVoice(string voice)
    {
        // Unknown names return false with no side effects; while a download is still pending,
        // further calls just return false instead of starting another.
        var model = PiperVoice.Find(voice);
        if (model is null) return false;
        if (_piper.IsReady(model)) return true;
        var preparing = _preparing;
        if (preparing is not null && !preparing.IsCompleted) return false;
        NaturalVoicePreparing?.Invoke(true);
        // The download runs on the thread pool, so FellBack and the final
        // NaturalVoicePreparing(false) are raised from that background task rather than from the
        // caller's thread.
        _preparing = Task.Run(async () =>
        {
            try { await _piper.EnsureAsync(model, default); }
            catch (Exception ex) { FellBack?.Invoke("téléchargement impossible : " + ex.Message); }
            finally { NaturalVoicePreparing?.Invoke(false); }
        });
        return false;
    }

    public async Task<string> ListenAsync(Action<double>? level = null, Action<string>? status = null)
    {
        // Playback is stopped and the sentence queue cleared before the microphone is opened.
        StopSpeaking();
        await _whisper.EnsureModelAsync(status, default);
        status?.Invoke("Je vous écoute…");
        var pcm = await _whisper.CaptureAsync(level, () => status?.Invoke("Je vous écoute…"));
        // A null capture means no speech was detected; the exception carries a null Problem, and
        // LastListenStatus records the reason.
        if (pcm is null)
        {
            LastListenStatus = "aucune parole détectée";
            throw new NothingHeardException(null);
        }
        status?.Invoke("Je vous ai entendu…");
        var heard = await _whisper.TranscribeAsync(pcm, default);
        // Duration is the sample count divided by WhisperListener.SampleRate, e.g. 24000 samples
        // at 16000 per second prints 1.5 s; a null transcript still updates this status before the
        // exception below.
        LastListenStatus = $"{pcm.Length / (double)WhisperListener.SampleRate:0.0} s de parole · « {heard} »";
        return heard ?? throw new NothingHeardException("Je n'ai pas compris, pouvez-vous répéter ?");
    }

    public Task CancelListeningAsync()
    {
        _whisper.Cancel();
        return Task.CompletedTask;
    }

    public void Enqueue(string text, string? voiceName = null, double rate = 1)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Synthesize starts right away, so later sentences are being prepared while earlier ones
        // play.
        _queue.Enqueue((Synthesize(text, voiceName, rate), text));
        // A new pump is started, with the current generation, only when none is stored.
        _pump ??= Pump(_generation);
        // If Pump finished synchronously, its finally cleared _pump before this assignment stored
        // the completed task, so it is dropped here to keep Speaking false.
        if (_pump.IsCompleted) _pump = null;
    }

    /// <summary>
    /// After StopSpeaking this completes at once, since the orphaned pump is no longer stored.
    /// </summary>
    public Task WhenQuietAsync() => _pump ?? Task.CompletedTask;

    public async Task SpeakAsync(string text, string? voiceName = null, double rate = 1)
    {
        StopSpeaking();
        foreach (var sentence in SplitSentences(text))
            Enqueue(sentence, voiceName, rate);
        await WhenQuietAsync();
    }

    public void StopSpeaking()
    {
        // Bumping the generation makes a running Pump leave at its next check; queued synthesis
        // tasks keep running, but their results are discarded with the queue.
        _generation++;
        _queue.Clear();
        // Completing the current playback releases the pump awaiting it, which then sees the new
        // generation and stops.
        if (_playing is not null) { _player.Pause(); _player.Source = null; EndPlayback(); }
        _levelTimer.Stop(); SpeechLevel?.Invoke(0);
        // The old pump's finally skips its cleanup because its generation no longer matches, so
        // the cleanup is done here.
        if (_pump is not null)
        {
            _pump = null;
            SpeakingChanged?.Invoke(false);
        }
    }

    private async Task Pump(int generation)
    {
        SpeakingChanged?.Invoke(true);
        try
        {
            // The generation is rechecked after each await because StopSpeaking may have run in
            // the meantime.
            while (_queue.Count > 0 && generation == _generation)
            {
                var (task, text) = _queue.Dequeue();
                Spoken spoken;
                try { spoken = await task; }
                catch (Exception) { continue; } // une phrase mal lue, on passe la suivante
                if (generation != _generation) break;
                SentenceStarted?.Invoke(text);
                // A fresh completion source for each sentence; EndPlayback completes it when the
                // media ends or fails, or when speech is stopped.
                var playing = new TaskCompletionSource();
                _playing = playing;
                _envelope = spoken.Envelope;
                _player.Source = MediaSource.CreateFromStream(spoken.Stream, spoken.ContentType);
                _player.Play();
                _levelTimer.Start();
                await playing.Task;
                _levelTimer.Stop(); SpeechLevel?.Invoke(0);
            }
        }
        finally
        {
            // Only the pump of the current generation reports silence, so a stale pump cannot mark
            // a newer one as finished.
            if (generation == _generation)
            {
                _pump = null;
                SpeakingChanged?.Invoke(false);
            }
        }
    }

    private async Task<Spoken> Synthesize(string text, string? voiceName, double rate)
    {
        var natural = PiperVoice.Find(voiceName);
        // The Piper voice is used only when the name is a natural voice, no failure pause is
        // active and the voice is already downloaded; otherwise PrepareNaturalVoice may start the
        // download and this sentence falls through to a Windows voice.
        if (natural is not null && DateTime.UtcNow >= _naturalPausedUntil && PrepareNaturalVoice(voiceName!))
        {
            try
            {
                var wav = await _piper.SynthesizeAsync(natural, ForSpeech(text), rate);
                // MediaSource tourne du côté de Windows Runtime : un flux .NET
                // direct y est refusé ("IO error: La plateforme d'exécution
                // actuelle ne prend pas en charge"). D'où le détour par un
                // vrai flux de sortie WinRT, comme celui que produit
                // SynthesizeTextToStreamAsync côté système.
                var output = new InMemoryRandomAccessStream();
                // StoreAsync commits the bytes, and DetachStream keeps disposal of the writer from
                // closing output; the Seek(0) below rewinds it for playback.
                using (var writer = new DataWriter(output.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(wav);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    writer.DetachStream();
                }
                output.Seek(0);
                // The envelope is built from the same WAV bytes on the thread pool.
                var envelope = await Task.Run(() => Envelope(wav));
                return new Spoken(output, "audio/wav", envelope);
            }
            catch (Exception ex)
            {
                // After a failure the natural voice is skipped for one minute, so the following
                // sentences go straight to Windows voices.
                _naturalPausedUntil = DateTime.UtcNow.AddMinutes(1);
                FellBack?.Invoke(ex.Message);
            }
            // en panne : les voix installées dans Windows prennent le relais
        }
        // A natural voice name is replaced by null, which matches no DisplayName and so selects
        // the first French Windows voice.
        var speech = await SynthesizeStream(text, IsNatural(voiceName) ? null : voiceName, rate);
        using var memory = new MemoryStream();
        // A clone is read for the envelope, so the stream given to the player keeps its own
        // position.
        using (var stream = speech.CloneStream().AsStreamForRead())
            await stream.CopyToAsync(memory);
        var bytes = memory.ToArray();
        var levels = await Task.Run(() => Envelope(bytes));
        return new Spoken(speech, speech.ContentType, levels);
    }

    private static async Task<SpeechSynthesisStream> SynthesizeStream(
        string text, string? voiceName, double rate)
    {
        using var synthesizer = new SpeechSynthesizer();
        var voices = SpeechSynthesizer.AllVoices;
        // An exact display-name match comes first, then any voice whose language starts with "fr";
        // with neither installed the sentence faults and Pump skips it.
        synthesizer.Voice = voices.FirstOrDefault(v => v.DisplayName == voiceName)
                            ?? voices.FirstOrDefault(v => v.Language.StartsWith("fr", StringComparison.OrdinalIgnoreCase))
                            ?? throw new VoiceException("Aucune voix française n'est installée (Paramètres › Heure et langue › Voix).");
        // For example, a rate of 2.5 is spoken at 1.8 and 0.3 at 0.6.
        synthesizer.Options.SpeakingRate = Math.Clamp(rate, 0.6, 1.8);
        return await synthesizer.SynthesizeTextToStreamAsync(ForSpeech(text));
    }

    /// <summary>L'enveloppe d'amplitude d'un wav, par tranches de 20 ms.</summary>
    private static float[] Envelope(byte[] wavBytes)
    {
        try
        {
            using var memory = new MemoryStream(wavBytes);
            using var reader = new WaveFileReader(memory);
            var samples = reader.ToSampleProvider();
            // This is the number of floats in a 20 ms slice across all interleaved channels; a
            // 22050 Hz mono file gives 22050 × 1 × 20 / 1000 = 441 with integer division.
            var frame = samples.WaveFormat.SampleRate * samples.WaveFormat.Channels * EnvelopeMs / 1000;
            var buffer = new float[frame];
            var levels = new List<float>();
            int read;
            while ((read = samples.Read(buffer, 0, frame)) > 0)
            {
                double sum = 0;
                for (var i = 0; i < read; i++) sum += buffer[i] * buffer[i];
                // Root mean square of the slice; a shorter last slice is averaged over what was
                // actually read.
                levels.Add((float)Math.Sqrt(sum / read));
            }
            var ceiling = levels.Count == 0 ? 0f : levels.Max();
            // Levels are scaled so the loudest slice is 1; an empty or silent file yields an empty
            // envelope, which the level timer reports as 0.
            return ceiling <= 0 ? [] : levels.Select(l => Math.Min(1f, l / ceiling)).ToArray();
        }
        catch (Exception) { return []; } // pas d'anneau faute de mieux
    }

    /// <summary>
    /// _playing is cleared before completing, because the awaiting pump may resume inside
    /// TrySetResult and install the next sentence; clearing it afterwards would erase that one.
    /// </summary>
    private void EndPlayback() { var p = _playing; _playing = null; p?.TrySetResult(); }

    public static string ForSpeech(string text) => SpeechText.ForSpeech(text);
    public static IEnumerable<string> SplitSentences(string text) => SpeechText.SplitSentences(text);
    public static List<string> TakeSentences(System.Text.StringBuilder buffer) => SpeechText.TakeSentences(buffer);

    public void Dispose()
    {
        // StopSpeaking runs first so the pump is released before the player it awaits is disposed.
        StopSpeaking();
        _whisper.Dispose();
        _piper.Dispose();
        _player.Dispose();
    }

    private sealed record Spoken(IRandomAccessStream Stream, string ContentType, float[] Envelope);

    /// <summary>Les voix françaises installées dans Windows.</summary>
    public static IReadOnlyList<string> FrenchVoices =>
        SpeechSynthesizer.AllVoices
                         .Where(v => v.Language.StartsWith("fr", StringComparison.OrdinalIgnoreCase))
                         .Select(v => v.DisplayName)
                         .ToList();

    /// <summary>Les voix naturelles proposées (id du Piper, nom).</summary>
    public static IReadOnlyList<(string Id, string Name)> NaturalVoices =>
        PiperVoice.Voices.Select(v => (v.Id, v.Name)).ToList();
    public static bool IsNatural(string? voice) => PiperVoice.Find(voice) is not null;

    public VoiceService(string modelsDirectory, string model = "base")
    {
        _whisper = new WhisperListener(modelsDirectory, model);
        _piper = new PiperVoice(modelsDirectory);
        // A normal end of media completes the current sentence so Pump moves on to the next.
        _player.MediaEnded += (_, _) => EndPlayback();
        // le niveau de la voix qui parle, pour qu'elle ne soit plus une boîte muette
        _levelTimer.Tick += (_, _) =>
        {
            if (_playing is null || _envelope.Length == 0) { SpeechLevel?.Invoke(0); return; }
            // Every 33 ms, the playback position divided by 20 ms picks the envelope slice: at
            // 1234 ms the level is _envelope[61], and positions past the end give 0.
            var slice = (int)(_player.PlaybackSession.Position.TotalMilliseconds / EnvelopeMs);
            SpeechLevel?.Invoke(slice >= 0 && slice < _envelope.Length ? _envelope[slice] : 0);
        };
        // et un son qui refuse de se lire ne met pas la leçon à l'arrêt
        _player.MediaFailed += (_, _) => EndPlayback();
    }

    /// <summary>
    /// Les phrases en file sont synthétisées dès leur arrivée, pendant que
    /// les précédentes se lisent.
    /// </summary>
    private readonly MediaPlayer _player = new();
    /// <summary>
    /// Pending sentences in order, each pairing an already started synthesis task with the text
    /// later passed to SentenceStarted.
    /// </summary>
    private readonly Queue<(Task<Spoken> Audio, string Text)> _queue = new();
    private readonly DispatcherTimer _levelTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private float[] _envelope = [];
    public string LastListenStatus { get; private set; } = "";
    public event Action<string>? FellBack;
    public event Action<bool>? NaturalVoicePreparing;
    public event Action<string>? SentenceStarted;

    private readonly WhisperListener _whisper;
    private readonly PiperVoice _piper;
    /// <summary>
    /// The default value lies in the past, so the natural voice is allowed until a failure sets
    /// this.
    /// </summary>
    private DateTime _naturalPausedUntil;
    /// <summary>
    /// The last background download, checked so that a new one starts only after it completes.
    /// </summary>
    private Task? _preparing;

    const int EnvelopeMs = 20;

    /// <summary>
    /// Set by Pump for the sentence being played and cleared by EndPlayback.
    /// </summary>
    TaskCompletionSource? _playing;
    Task? _pump;
    /// <summary>
    /// Incremented by StopSpeaking; a pump whose captured value differs stops at its next check.
    /// </summary>
    int _generation;

    public event Action<bool>? SpeakingChanged;
    /// <summary>
    /// True from the start of a pump until its current-generation finally or StopSpeaking clears
    /// it.
    /// </summary>
    public bool Speaking => _pump is not null;

    /// <summary>
    /// Le niveau sonore de la voix en cours de lecture, entre 0 et 1.
    /// </summary>
    public event Action<double>? SpeechLevel;
}
