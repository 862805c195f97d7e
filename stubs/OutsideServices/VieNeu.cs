// Stand-in for the VieNeu speech service (cloud and self-hosted alike), which the program's
// VieNeuCloudEngine and VieNeuSelfHostEngine call: POST {base}/v1/tts with the text, the voice and
// the model, a bearer key. The answer is a 16 kHz mono WAV with one short tone per syllable and a
// pause between words, its pitch following the word and the voice, so the audio depends on the text.
using System.Text;
using System.Text.Json.Nodes;

namespace OutsideServices;

public static class VieNeu
{
    private const int SampleRate = 16000;
    private const double SyllableSeconds = 0.18;
    private const double GapSeconds = 0.07;

    public static void MapVieNeu(this WebApplication app)
    {
        app.MapPost("/vieneu/v1/tts", async (HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(Ids.Bearer(request)))
                return Results.Json(new { error = "unauthorized", message = "Thiếu khóa truy cập." }, statusCode: 401);
            var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var text = (string?)body?["text"];
            if (string.IsNullOrWhiteSpace(text))
                return Results.Json(new { error = "rejected", message = "Câu rỗng." }, statusCode: 400);
            var voice = (string?)body?["voice"] ?? string.Empty;
            return Results.File(Speak(text, voice), "audio/wav");
        });
    }

    private static byte[] Speak(string text, string voice)
    {
        var samples = new List<short>();
        var basePitch = 160 + Math.Abs(StableHash(voice) % 60);
        foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // A Vietnamese word is one syllable; the pitch follows the word so repeats sound alike.
            Tone(samples, basePitch + Math.Abs(StableHash(word.ToLowerInvariant()) % 120), SyllableSeconds);
            samples.AddRange(Enumerable.Repeat((short)0, (int)(SampleRate * GapSeconds)));
        }
        return Wav(samples);
    }

    private static int StableHash(string text)
    {
        var hash = 17;
        foreach (var c in text) hash = unchecked(hash * 31 + c);
        return hash;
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
