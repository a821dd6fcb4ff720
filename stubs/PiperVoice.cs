// Stand-in: Piper (synthèse vocale naturelle hors ligne) est un moteur extérieur sans paquet servi.
// Cette classe n'en garde que la forme : la voix n'est jamais prête, son installation et la synthèse
// échouent par une VoiceException, et VoiceService se rabat sur les voix de Windows.

namespace MelnoVel.App;

public sealed class PiperVoice(string modelsDirectory) : IDisposable
{
    public sealed record Voice(string Id, string Name);

    /// <summary>La voix naturelle nommée dans les réglages (AppSettings.CoachNaturalVoice).</summary>
    public static IReadOnlyList<Voice> Voices { get; } = [new("piper:siwis", "Siwis · voix naturelle")];

    public static Voice? Find(string? id) => Voices.FirstOrDefault(v => v.Id == id);

    public bool IsReady(Voice voice) => false;

    public Task EnsureAsync(Voice voice, CancellationToken ct = default) =>
        Task.FromException(Unavailable());

    public Task<byte[]> SynthesizeAsync(Voice voice, string text, double rate) =>
        Task.FromException<byte[]>(Unavailable());

    private VoiceException Unavailable() =>
        new($"moteur Piper absent de cette version (modèles attendus dans {modelsDirectory})");

    public void Dispose() { }
}
