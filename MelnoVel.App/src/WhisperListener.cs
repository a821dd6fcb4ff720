using NAudio.Wave;
using System.Runtime.InteropServices;
using Whisper.net;
using Whisper.net.Ggml;

namespace MelnoVel.App;

/// <summary>
/// Wraps microphone capture and Whisper transcription. Each instance holds one model, which is
/// downloaded and loaded on first use and kept until Dispose.
/// </summary>
public sealed class WhisperListener : IDisposable
{
    public const int SampleRate = 16000;
    // Modèle Whisper utilisé : « small » (≈190 Mo) ou « base » (≈60 Mo, par défaut).
    private readonly GgmlType _type;
    // Vocabulaire du poker glissé à Whisper comme « prompt » : il oriente la reconnaissance
    // vers ce lexique.
    private const string PokerPrompt =
        "Question à un coach de poker Texas Hold'em. J'ai as-dame, as-roi, roi-dame, " +
        "une paire d'as, sur la river. Tapis, relance, suivre, passer, check, mise, flop, " +
        "turn, river, bouton, petite blinde, grosse blinde, cote du pot, équité, outs, range, " +
        "c-bet, 3-bet, tirage couleur, quinte, full, brelan, kicker, ICM.";

    /// <summary>
    /// Only the value "small" passed to the constructor selects Small; any other string falls back
    /// to Base.
    /// </summary>
    private string ModelFile => _type == GgmlType.Small ? "ggml-small-q5_1.bin" : "ggml-base-q5_1.bin";
    private string ModelSize => _type == GgmlType.Small ? "environ 190 Mo" : "environ 60 Mo";

    private readonly string _modelPath;
    private WhisperFactory? _factory;
    /// <summary>
    /// Serializes EnsureModelAsync so concurrent callers never download or load the model twice.
    /// </summary>
    private readonly SemaphoreSlim _modelLock = new(1, 1);

    private WaveInEvent? _wave;
    private TaskCompletionSource<short[]?>? _capture;
     
    public WhisperListener(string modelsDirectory, string model = "base")
    {
        _type = model == "small" ? GgmlType.Small : GgmlType.Base;
        Directory.CreateDirectory(modelsDirectory);
        _modelPath = Path.Combine(modelsDirectory, ModelFile);
    }

    public bool ModelReady => File.Exists(_modelPath);

    /// <summary>Télécharge le modèle (une seule fois) puis charge le moteur.</summary>
    public async Task EnsureModelAsync(Action<string>? status = null, CancellationToken ct = default)
    {
        await _modelLock.WaitAsync(ct);
        try
        {
            // Checked under the lock: a caller that waited returns here once the first caller has
            // loaded the engine.
            if (_factory is not null) return;

            if (!File.Exists(_modelPath))
            {
                status?.Invoke("Préparation de la reconnaissance vocale : téléchargement unique du modèle (" + ModelSize + ")…");
                // The download goes to ".part" and is renamed only once complete, so a cut-off
                // download never appears under _modelPath, where ModelReady and the File.Exists
                // check would accept it.
                var tmp = _modelPath + ".part";
                try
                {
                    await using (var model = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(_type, QuantizationType.Q5_1, ct))
                    await using (var file = File.Create(tmp))
                        await model.CopyToAsync(file, ct);
                    File.Move(tmp, _modelPath, overwrite: true);
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
                {
                    // Cleanup failures are ignored so the VoiceException below is what reaches the
                    // caller.
                    try { File.Delete(tmp); } catch (IOException) { }
                    throw new VoiceException(
                        "Téléchargement du modèle de reconnaissance vocale impossible. " +
                        "Vérifiez votre connexion internet puis réessayez.", ex);
                }
            }

            status?.Invoke("Chargement de la reconnaissance vocale…");
            // FromPath is synchronous, so it runs on the thread pool to keep the caller's thread
            // free while the model loads.
            _factory = await Task.Run(() => WhisperFactory.FromPath(_modelPath), ct);
        }
        finally
        {
            _modelLock.Release();
        }
    }

    /// <summary>Écoute le micro jusqu'à la fin de la phrase. Renvoie les PCM 16 kHz, ou null
    /// si rien d'intelligible n'a été entendu (ou si l'écoute a été annulée).
    /// <paramref name="level"/> reçoit le niveau sonore courant — NAudio
    /// l'appelle depuis un thread propre : le code appelant décide de l'envoyer à l'interface.</summary>
    public Task<short[]?> CaptureAsync(Action<double>? level = null, Action? speechStarted = null)
    {
        // Only one recording device is open at a time; a new capture closes any previous one
        // first.
        Stop();
        // Continuations run asynchronously so they never execute inline on NAudio's callback
        // thread when it completes the task.
        var done = new TaskCompletionSource<short[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _capture = done;

        var detector = new SpeechDetector(SampleRate);
        var wave = new WaveInEvent
        {
            WaveFormat = new WaveFormat(SampleRate, 16, 1),
            BufferMilliseconds = 40,
            NumberOfBuffers = 4
        };
        wave.DataAvailable += (_, e) =>
        {
            // 16-bit mono is 2 bytes per sample. A 40 ms buffer is 640 samples (1280 bytes).
            var pcm = new short[e.BytesRecorded / 2];
            Buffer.BlockCopy(e.Buffer, 0, pcm, 0, pcm.Length * 2);
            var evt = detector.Feed(pcm);
            // An RMS of 0.1 shows as 0.6; anything from about 0.167 up pins the meter at 1.
            level?.Invoke(Math.Min(1.0, detector.LastLevel * 6));
            // Returning here means the block that starts speech cannot also complete the capture.
            if (evt == SpeechDetector.Event.Started) { speechStarted?.Invoke(); return; }
            // TrySetResult is used because several paths can complete the task; only the first one
            // counts.
            if (evt == SpeechDetector.Event.Ended) done.TrySetResult(detector.Speech());
            else if (evt == SpeechDetector.Event.NothingHeard) done.TrySetResult(null);
        };
        // Also fires after a manual Stop. The capture then ends with whatever speech was already
        // held, or null if none started.
        wave.RecordingStopped += (_, e) =>
        {
            if (e.Exception is not null) done.TrySetException(new VoiceException("Le micro s'est arrêté : " + e.Exception.Message, e.Exception));
            else done.TrySetResult(detector.HasSpeech ? detector.Speech() : null);
        };
        try
        {
            wave.StartRecording();
        }
        catch (Exception ex)
        {
            // _wave is not assigned yet, so Stop would not release this device; it is disposed
            // here instead.
            wave.Dispose();
            throw new VoiceException(
                "Impossible d'ouvrir le micro : vérifiez qu'il est branché, sélectionné dans Windows " +
                "et autorisé (Paramètres › Confidentialité › Microphone).", ex);
        }
        _wave = wave;
        // Once the task completes, the microphone is closed on the thread pool and the original
        // task is returned, keeping its result or exception.
        return done.Task.ContinueWith(t => { Stop(); return t; }, TaskScheduler.Default).Unwrap();
    }

    /// <summary>Coupe le micro immédiatement : l'écoute s'achève sur ce qui a déjà été capté.</summary>
    public void Stop()
    {
        // _wave is cleared before stopping, so a repeated or reentrant call finds null and
        // returns.
        var w = _wave;
        _wave = null;
        if (w is null) return;
        // Stop errors are ignored so the device is still disposed.
        try { w.StopRecording(); } catch { }
        w.Dispose();
    }

    /// <summary>Annule l'écoute en cours.</summary>
    public void Cancel()
    {
        // The result is set to null before stopping, so the RecordingStopped handler cannot
        // replace it with captured audio.
        _capture?.TrySetResult(null);
        Stop();
    }

    /// <summary>Retranscrit des PCM 16-bit 16 kHz mono en texte.</summary>
    public async Task<string?> TranscribeAsync(short[] pcm, CancellationToken ct = default)
    {
        await EnsureModelAsync(ct: ct);
        var floats = new float[pcm.Length];
        // Maps 16-bit samples into [-1, 1): -32768 becomes -1.0.
        for (var i = 0; i < pcm.Length; i++) floats[i] = pcm[i] / 32768f;
        // Fenêtre audio ajustée à la durée du segment (bornée entre 256 et 1500) plutôt
        // qu'aux 30 s par défaut, pour accélérer l'inférence sur les phrases courtes.
        var audioCtx = Math.Clamp(((pcm.Length / SampleRate) + 1) * 50 + 64, 256, 1500);
        // The window uses whole seconds, truncated. Audio under 3 s gets 256. A 3.5 s clip gets
        // (3+1)*50+64 = 264. A 25 s clip gets 1364.
        var processor = _factory!.CreateBuilder()
            .WithLanguage("fr")
            .WithPrompt(PokerPrompt)
            .WithThreads(Math.Clamp(Environment.ProcessorCount, 2, 8))
            // Sans contexte précédent : chaque phrase se transcrit seule, pas de propagation d'erreur.
            .WithNoContext()
            .WithSingleSegment()
            .WithAudioContextSize(audioCtx)
            .WithGreedySamplingStrategy()
            .Build();
        try
        {
            var text = new System.Text.StringBuilder();
            await foreach (var seg in processor.ProcessAsync(floats, ct))
                text.Append(seg.Text);
            return Clean(text.ToString());
        }
        finally
        {
            // The processor is disposed even when transcription is cancelled or throws.
            await processor.DisposeAsync();
        }
    }

    /// <summary>Nettoie la transcription : retire les balises de musique et écarte les
    /// hallucinations typiques de Whisper sur le silence (mentions de sous-titrage, etc.).</summary>
    public static string? Clean(string raw)
    {
        // These tag replacements are case-sensitive; other spellings stay in the text.
        var t = raw.Replace("[Musique]", "").Replace("(musique)", "").Trim();
        // The filter applies only to texts under 90 characters; a longer text containing a marker
        // is kept.
        if (new[] { "sous-titres réalisés", "sous-titrage", "amara.org", "merci d'avoir regardé",
                    "abonnez-vous", "radio-canada", "st' 501" }
            .Any(m => t.Contains(m, StringComparison.OrdinalIgnoreCase))
            && t.Length < 90) return null;   // trop court pour être un vrai énoncé à sous-titrer
        // Empty or single-character results, for example a lone "." produced on silence, become
        // null.
        t = t.Trim(' ', '.', '…', '-');
        return t.Length >= 2 ? t : null;
    }

    public void Dispose()
    {
        // Cancelling first completes any pending capture with null before the engine is freed.
        Cancel();
        _factory?.Dispose();
    }
}
