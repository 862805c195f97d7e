// Stand-in: the VieNeu speech service cannot be had here, so this engine stands in for it behind
// the code's own ITtsEngine. It makes the audio itself: a 16 kHz mono WAV with one short tone per
// syllable and a pause between words, so every caller (cache, budgets, driver app) runs for real.
using System.Text;

namespace Soldevel.BackEnd.Infrastructures.Services.Tts;

public sealed class VieNeuCloudEngine : ITtsEngine
{
    private const int SampleRate = 16000;
    private const double SyllableSeconds = 0.18;
    private const double GapSeconds = 0.07;

    public bool IsConfigured => true;

    /// <summary>Changes whenever the produced audio would, so cached files never mix versions.</summary>
    public string CacheKey => "vieneu-standin-v1";

    public string FileExtension => "wav";

    public Task<TtsSynthesis> SynthesizeAsync(string text, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(text))
            return Task.FromResult(TtsSynthesis.Fail(TtsFailure.Rejected, "Câu rỗng."));

        var samples = new List<short>();
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        foreach (var word in words)
        {
            // A Vietnamese word is one syllable; the pitch follows the word so repeats sound alike.
            var pitch = 180 + Math.Abs(word.ToLowerInvariant().GetHashCode() % 120);
            Tone(samples, pitch, SyllableSeconds);
            Silence(samples, GapSeconds);
        }
        return Task.FromResult(TtsSynthesis.Success(Wav(samples)));
    }

    private static void Tone(List<short> samples, double hz, double seconds)
    {
        var count = (int)(SampleRate * seconds);
        for (var i = 0; i < count; i++)
        {
            // A short fade in and out keeps the tones from clicking.
            var envelope = Math.Min(1.0, Math.Min(i, count - i) / (SampleRate * 0.01));
            samples.Add((short)(Math.Sin(2 * Math.PI * hz * i / SampleRate) * 8000 * envelope));
        }
    }

    private static void Silence(List<short> samples, double seconds)
        => samples.AddRange(Enumerable.Repeat((short)0, (int)(SampleRate * seconds)));

    private static byte[] Wav(List<short> samples)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.ASCII);
        var dataBytes = samples.Count * 2;
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + dataBytes);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(SampleRate);
        writer.Write(SampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataBytes);
        foreach (var sample in samples) writer.Write(sample);
        writer.Flush();
        return stream.ToArray();
    }
}
