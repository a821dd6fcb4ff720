/*
 * Runs an end-to-end voice check and returns its text report: each question is synthesized by a
 * French Windows voice, then by every Piper voice, converted to mono samples at
 * WhisperListener.SampleRate, framed with low noise, fed through SpeechDetector in chunks and
 * transcribed by WhisperListener. A question passes only when the detector saw both a start and an
 * end and the transcript holds at least 70 % of the question's words. Every step writes to one
 * shared StringBuilder, so timings, download progress and failures all land in the returned
 * string.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Windows.Media.SpeechSynthesis;

namespace MelnoVel.App;

/// <summary>
/// Banc d'essai interne : génère des questions par une voix de synthèse locale,
/// les fait passer par la détection de parole et la transcription,
/// et vérifie ce que l'application entend.
/// </summary>
public static class VoiceSelfTest
{
    private static readonly string[] Questions =
    {
        "Quelle est la meilleure paire au poker ?",
        "Pourquoi je devais suivre avec as dame sur la river ?",
        "Est-ce que je dois faire tapis avec dix grosses blindes au bouton ?"
    };

    public static async Task<string> RunAsync(string modelsDirectory)
    {
        var report = new StringBuilder();

        foreach (var model in new[] { "base" })
        {
            report.AppendLine($"=== Modèle {model} · voix Windows");
            await RunModelAsync(modelsDirectory, model, report, SpeakTo16k);
        }

        using var piper = new PiperVoice(modelsDirectory);
        foreach (var voice in PiperVoice.Voices)
        {
            report.AppendLine($"=== Voix naturelle {voice.Name}");
            // A failure while installing or testing one natural voice is written to the report,
            // and the loop moves on to the next voice.
            try
            {
                var timer = Stopwatch.StartNew();
                await piper.EnsureAsync(voice);
                report.AppendLine($"Voix installée en {timer.Elapsed.TotalSeconds:0.0} s");
                await RunModelAsync(modelsDirectory, "base", report, async text =>
                {
                    var watch = Stopwatch.StartNew();
                    // The WAV bytes go through the same To16k conversion as the Windows voice.
                    var wav = await piper.SynthesizeAsync(voice, VoiceService.ForSpeech(text), 1.0);
                    report.AppendLine($"· synthèse {watch.ElapsedMilliseconds} ms");
                    return To16k(new MemoryStream(wav));
                });
            }
            catch (Exception ex)
            {
                report.AppendLine("ÉCHEC " + ex);
            }
        }
        return report.ToString();
    }
    private static async Task RunModelAsync(string modelsDirectory, string model, StringBuilder report, Func<string, Task<short[]>> speak)
    {
        var sw = Stopwatch.StartNew();
        using var listener = new WhisperListener(modelsDirectory, model);
        await listener.EnsureModelAsync(s => report.AppendLine("· " + s));
        report.AppendLine($"Modèle prêt en {sw.Elapsed.TotalSeconds:0.0} s");

        int ok = 0;
        foreach (var q in Questions)
        {
            var audio = await speak(q);

            // Encadré de bruit faible : le détecteur doit repérer le début et la fin de la voix.
            var rnd = new Random(1);
            // The generator is reseeded with 1 for each question, so the padding is identical
            // across questions and runs; Next(-80, 80) yields values from -80 to 79.
            short Noise() => (short)rnd.Next(-80, 80);
            var padded = Enumerable.Range(0, 9600).Select(_ => Noise()).Concat(audio)
                .Concat(Enumerable.Range(0, 24000).Select(_ => Noise())).ToArray();

            var detector = new SpeechDetector(WhisperListener.SampleRate);
            bool started = false, ended = false;
            // Audio goes in 640-sample chunks and the loop stops at the first Ended event; the
            // flags stay true once set because they are OR-ed.
            for (int i = 0; i < padded.Length && !ended; i += 640)
            {
                var ev = detector.Feed(padded[i..Math.Min(padded.Length, i + 640)]);
                started |= ev == SpeechDetector.Event.Started;
                ended |= ev == SpeechDetector.Event.Ended;
            }

            sw.Restart();
            // Without a detected start nothing is transcribed, so text stays null and the line
            // reports a failure.
            string? text = started ? await listener.TranscribeAsync(detector.Speech()) : null;
            bool good = text is not null && Similar(q, text);
            // A good transcript without a detected end still counts as a failure.
            if (good && ended) ok++;
            report.AppendLine($"{(good && ended ? "OK " : "ÉCHEC")} détection {(started ? "début" : "—")}/{(ended ? "fin" : "—")} · « {q} » → « {text} » · transcription {sw.ElapsedMilliseconds} ms");
        }
        report.AppendLine($"RÉSULTAT : {ok}/{Questions.Length}");
    }

    /// <summary>La transcription contient au moins 70 % des mots de la question.</summary>
    private static bool Similar(string expected, string actual)
    {
        // FormD splits each accented letter into a base letter plus a combining mark, and the
        // filter keeps only letters, digits and whitespace, so accents and punctuation vanish on
        // both sides: « Est-ce » becomes "estce".
        static string[] Words(string s) =>
            new string(s.ToLowerInvariant().Normalize(NormalizationForm.FormD)
                .Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)).ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var a = Words(expected);
        var b = Words(actual).ToHashSet();
        // Each expected word counts if it appears anywhere in the transcript; the first question
        // has 7 words, 7 × 0.7 = 4.9, so 5 matches are needed.
        return a.Count(b.Contains) >= a.Length * 0.7;
    }

    /// <summary>Lit par la voix de synthèse et rend des échantillons 16 kHz mono.</summary>
    private static async Task<short[]> SpeakTo16k(string text)
    {
        using var synth = new SpeechSynthesizer();
        synth.Voice = SpeechSynthesizer.AllVoices.FirstOrDefault(v => v.Language.StartsWith("fr", StringComparison.OrdinalIgnoreCase)) ?? synth.Voice;
        using var stream = await synth.SynthesizeTextToStreamAsync(text);
        using var reader = stream.AsStreamForRead();
        var copy = new MemoryStream();
        await reader.CopyToAsync(copy);
        // Rewound so WaveFileReader starts at the WAV header.
        copy.Position = 0;
        return To16k(copy);
    }

    /// <summary>Décode un WAV PCM quelconque, le passe en mono 16 kHz, redonne des échantillons.</summary>
    private static short[] To16k(MemoryStream copy)
    {
        using var wav = new WaveFileReader(copy);
        var sample = wav.ToSampleProvider();
        // Stereo is averaged with equal weights before resampling.
        if (sample.WaveFormat.Channels == 2)
            sample = sample.ToMono(0.5f, 0.5f);
        sample = new WdlResamplingSampleProvider(sample, WhisperListener.SampleRate);

        // Relecture par blocs : la voix naturelle produit des milliers d'échantillons par phrase.
        var values = new List<short>();
        var block = new float[4096];
        int filled;
        // Reads 4096 floats at a time until the provider is exhausted; each is scaled by 32767 and
        // clamped, so 0.5 gives 16383 while 1.2 (39320) is held at 32767.
        while ((filled = sample.Read(block, 0, block.Length)) > 0)
            for (int i = 0; i < filled; i++)
                values.Add((short)Math.Clamp(block[i] * 32767, short.MinValue, short.MaxValue));
        return values.ToArray();
    }
}
