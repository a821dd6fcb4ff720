namespace MelnoVel.App;

/// <summary>
/// Détection d'une intervention parlée : on commence à retenir l'audio quand quelqu'un se met à parler,
/// on conserve un court flux de sécurité avant la voix, et on s'arrête après 0,9 s de silence.
/// Le niveau de bruit est appris tant que personne ne parle.
/// </summary>
public sealed class SpeechDetector
{
    public enum Event { None, Started, Ended, NothingHeard }

    private readonly int _sampleRate;
    private readonly List<short> _audio = new();
    private readonly Queue<short[]> _preRoll = new();
    private int _preRollSamples;
    private int _elapsed;
    private int _loudRun;
    private int _quietRun;
    private int _speechSamples;
    private double _noise = -1;                 // amorcé sur le premier flux mesuré

    public SpeechDetector(int sampleRate) => _sampleRate = sampleRate;

    /// <summary>Niveau RMS du dernier flux (0..1), pour l'indicateur visuel.</summary>
    public double LastLevel { get; private set; }
    public bool HasSpeech { get; private set; }

    /// <summary>Durée d'attente sans aucune voix avant d'abandonner (ms).</summary>
    public int WaitMs { get; init; } = 8000;
    public int MaxSpeechMs { get; init; } = 25000;
    public int EndSilenceMs { get; init; } = 900;

    /// <summary>
    /// Integer division truncates: 639 samples at 16 kHz count as 39 ms.
    /// </summary>
    private int Ms(int samples) => samples * 1000 / _sampleRate;

    public Event Feed(short[] block)
    {
        var sum = 0.0;
        foreach (var s in block) sum += (double)s * s;
        // Max(1, …) avoids dividing by zero on an empty block.
        var rms = Math.Sqrt(sum / Math.Max(1, block.Length)) / 32768.0;
        LastLevel = rms;
        _elapsed += block.Length;

        // The first block seeds the noise level and blocks in the first 300 ms are averaged into
        // it. After that it follows the input by 5% per block, only before speech and only for
        // blocks under twice the current noise, so a voice cannot raise it.
        if (_noise < 0) _noise = rms;
        else if (Ms(_elapsed) < 300) _noise = (_noise + rms) / 2;      // amorce très courte
        else if (!HasSpeech && rms < _noise * 2) _noise = _noise * 0.95 + rms * 0.05;

        // The 0.012 floor stops faint sounds in a near-silent room from counting as speech.
        var threshold = Math.Max(0.012, _noise * 3);

        if (!HasSpeech)
        {
            _preRoll.Enqueue(block);
            _preRollSamples += block.Length;
            // Keeps about 300 ms (4800 samples) before the voice, always at least one block.
            while (_preRollSamples > _sampleRate * 300 / 1000 && _preRoll.Count > 1)
                _preRollSamples -= _preRoll.Dequeue().Length;

            // No block in the first 300 ms can start speech. After that, 120 ms of consecutive
            // loud audio is needed, which is three 40 ms blocks.
            _loudRun = rms > threshold && Ms(_elapsed) >= 300 ? _loudRun + block.Length : 0;
            if (Ms(_loudRun) >= 120)
            {
                HasSpeech = true;
                foreach (var p in _preRoll) _audio.AddRange(p);
                _preRoll.Clear();
                _speechSamples = _audio.Count;
                return Event.Started;
            }
            return Ms(_elapsed) > WaitMs ? Event.NothingHeard : Event.None;
        }

        _audio.AddRange(block);
        _speechSamples += block.Length;
        // Silence means below 70% of the threshold, so a voice hovering near the threshold does
        // not end the capture early.
        _quietRun = rms < threshold * 0.7 ? _quietRun + block.Length : 0;
        // The 25 s cap counts the pre-roll too.
        return Ms(_quietRun) >= EndSilenceMs || Ms(_speechSamples) >= MaxSpeechMs
            ? Event.Ended : Event.None;
    }

    public short[] Speech() => _audio.ToArray();
}
