/*
 * Loads 16-bit PCM WAV data as mono samples, measures level and brightness over time spans, and
 * writes spans back out as mono WAV clips. AudioModules.Run uses the given files or synthetic
 * tones. It then either compares two mixes window by window into merged difference regions with
 * preview clips, or splits one loop into eight bars grouped by level.
 */
using System.Globalization;
using System.Text;

namespace Toolbox.Core;

/// <summary>A stretch where B differs from A, in seconds, with B's level and brightness change in dB.</summary>
public sealed record AudioDifference(double Start, double End, double LevelChange, double ToneChange);

/// <summary>Short WAV clips of A and B to play for one region.</summary>
public sealed record AudioPreview(string Location, byte[] A, byte[] B);

public sealed record AudioReport(string Summary, IReadOnlyList<AudioDifference> Differences, IReadOnlyList<string> Lines,
    byte[]? PreviewA, byte[]? PreviewB, IReadOnlyList<AudioPreview>? RegionPreviews)
{
    public string ReportText() => string.Join(Environment.NewLine, [Summary, .. Lines]) + Environment.NewLine;
}

/// <summary>16-bit PCM audio mixed down to mono samples in −1..1.</summary>
public sealed record PcmAudio(int SampleRate, float[] Samples)
{
    public double Seconds => (double)Samples.Length / SampleRate;

    public static PcmAudio Read(byte[] wav)
    {
        using var reader = new BinaryReader(new MemoryStream(wav));
        if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
        {
            throw new InvalidDataException("This file is not a WAV file.");
        }
        // Chunk scanning starts after the 12-byte RIFF/WAVE header.
        reader.BaseStream.Position = 12;
        int channels = 0, rate = 0, bits = 0;
        while (reader.BaseStream.Position + 8 <= wav.Length)
        {
            string chunk = Encoding.ASCII.GetString(reader.ReadBytes(4));
            int size = reader.ReadInt32();
            // Chunks are padded to an even length, so an odd size skips one extra byte to reach
            // the next chunk header.
            long next = reader.BaseStream.Position + size + (size & 1);
            if (chunk == "fmt ")
            {
                int format = reader.ReadInt16();
                channels = reader.ReadInt16();
                rate = reader.ReadInt32();
                reader.ReadBytes(6);
                bits = reader.ReadInt16();
                if (format != 1 || bits != 16 || channels < 1)
                {
                    throw new InvalidDataException("Use a 16-bit PCM WAV file.");
                }
            }
            else if (chunk == "data" && channels > 0)
            {
                // This branch runs only after a fmt chunk has set channels, so a data chunk that
                // comes earlier is skipped. The declared size is capped at the bytes left, so a
                // truncated file yields fewer frames, at two bytes per channel per frame.
                int frames = Math.Min(size, wav.Length - (int)reader.BaseStream.Position) / (2 * channels);
                var samples = new float[frames];
                for (int i = 0; i < frames; i++)
                {
                    float sum = 0;
                    for (int c = 0; c < channels; c++)
                    {
                        // Channels are averaged into one sample: a stereo frame of 16384 and
                        // -16384 reads as 0.5 and -0.5, which average to 0.
                        sum += reader.ReadInt16() / 32768f;
                    }
                    samples[i] = sum / channels;
                }
                return new(rate, samples);
            }
            reader.BaseStream.Position = next;
        }
        throw new InvalidDataException("The WAV file has no audio data.");
    }

    public byte[] Write(double start, double end)
    {
        // Seconds become sample indices clamped to the buffer, with to never below from, so an
        // inverted or out-of-range span gives an empty clip instead of a negative size.
        int from = Math.Clamp((int)(start * SampleRate), 0, Samples.Length), to = Math.Clamp((int)(end * SampleRate), from, Samples.Length);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        int bytes = (to - from) * 2;
        // This writes a 44-byte mono 16-bit header whose RIFF size is 36 plus the data bytes. For
        // example 0.5 to 1.0 s at 8000 Hz covers samples 4000 to 7999, which is 8000 data bytes
        // and an 8044-byte file.
        writer.Write("RIFF"u8); writer.Write(36 + bytes); writer.Write("WAVEfmt "u8);
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(SampleRate);
        writer.Write(SampleRate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(bytes);
        for (int i = from; i < to; i++)
        {
            writer.Write((short)Math.Clamp(Samples[i] * 32767, -32768, 32767));
        }
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>Level (RMS) and brightness (RMS of the sample-to-sample change) in dB.</summary>
    public (double Level, double Tone) Measure(double start, double end)
    {
        int from = Math.Clamp((int)(start * SampleRate), 0, Samples.Length), to = Math.Clamp((int)(end * SampleRate), from, Samples.Length);
        double level = 0, tone = 0;
        for (int i = from; i < to; i++)
        {
            level += Samples[i] * Samples[i];
            // The first sample of a window is compared with the sample just before it, even when
            // that sample lies outside the window; only index 0 has no predecessor.
            double change = i > 0 ? Samples[i] - Samples[i - 1] : 0;
            tone += change * change;
        }
        // An empty span divides by 1 and gives power 0, which Decibels floors at -100 dB instead
        // of negative infinity.
        int count = Math.Max(1, to - from);
        return (Decibels(level / count), Decibels(tone / count));
    }

    private static double Decibels(double power) => 10 * Math.Log10(Math.Max(power, 1e-10));
}

/// <summary>Runs the audio tools: mix-ab compares two bounces, sample-detective splits a loop into
/// bars and groups the bars that sound alike. With no paths each runs on synthetic audio.</summary>
public static class AudioModules
{
    /// <summary>
    /// Window is the analysis step in seconds. Threshold is the dB change that counts as a
    /// difference in Compare and the grouping tolerance in Arrangement.
    /// </summary>
    public const double Window = 0.25, Threshold = 1.0;

    public static AudioReport Run(string id, string[] paths)
    {
        // With no paths, mix-ab compares a steady tone with one whose second half has doubled
        // amplitude. Any other id runs Arrangement on the steady tone.
        PcmAudio[] audio = paths.Length > 0 ? [.. paths.Select(path => PcmAudio.Read(File.ReadAllBytes(path)))] :
            id == "mix-ab" ? [Synthetic(1.0, 1.0), Synthetic(1.0, 2.0)] : [Synthetic(1.0, 1.0)];
        return id == "mix-ab" ? Compare(audio[0], audio[1]) : Arrangement(audio[0]);
    }

    /// <summary>Two seconds of a 220 Hz tone; from one second on, B's gain applies.</summary>
    public static PcmAudio Synthetic(double gainA, double gainB)
    {
        const int rate = 8000;
        var samples = new float[rate * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // At 8000 Hz the two seconds are 16000 samples, and a gain of 2.0 raises the second
            // half by about 6 dB.
            samples[i] = (float)(0.2 * (i >= rate ? gainB : gainA) * Math.Sin(2 * Math.PI * 220 * i / rate));
        }
        return new(rate, samples);
    }

    public static AudioReport Compare(PcmAudio a, PcmAudio b)
    {
        double length = Math.Min(a.Seconds, b.Seconds);
        var differences = new List<AudioDifference>();
        // Windows step by 0.25 s over the shorter input. The 1e-9 slack keeps the last full window
        // despite floating-point drift in start.
        for (double start = 0; start + Window <= length + 1e-9; start += Window)
        {
            var (levelA, toneA) = a.Measure(start, start + Window);
            var (levelB, toneB) = b.Measure(start, start + Window);
            // Tone is brightness measured relative to level, so a pure gain change moves level but
            // leaves tone near zero.
            double level = levelB - levelA, tone = (toneB - levelB) - (toneA - levelA);
            if (Math.Abs(level) < Threshold && Math.Abs(tone) < Threshold)
            {
                continue;
            }
            // A flagged window that starts where the last region ended extends that region and
            // keeps the larger of each change. With the synthetic pair, the four windows from 1.0
            // s merge into one region from 1.000 to 2.000 s at about +6.0 dB.
            if (differences.Count > 0 && Math.Abs(differences[^1].End - start) < 1e-9)
            {
                var last = differences[^1];
                differences[^1] = last with { End = start + Window, LevelChange = Math.Max(last.LevelChange, level), ToneChange = Math.Max(last.ToneChange, tone) };
            }
            else
            {
                differences.Add(new(start, start + Window, level, tone));
            }
        }
        var previews = differences.Select(region => new AudioPreview(
            $"A and B from {region.Start.ToString("F3", CultureInfo.InvariantCulture)} to {region.End.ToString("F3", CultureInfo.InvariantCulture)} s",
            a.Write(region.Start, region.End), b.Write(region.Start, region.End))).ToArray();
        string summary = differences.Count == 0 ? "The bounces match within 1 dB." : $"{differences.Count} region(s) differ by 1 dB or more.";
        string[] lines = [.. differences.Select((region, index) => string.Create(CultureInfo.InvariantCulture,
            $"Region {index + 1}: {region.Start:F3}–{region.End:F3} s, level {region.LevelChange:+0.0;-0.0;0.0} dB, brightness {region.ToneChange:+0.0;-0.0;0.0} dB"))];
        return new(summary, differences, lines, a.Write(0, Math.Min(length, 5)), b.Write(0, Math.Min(length, 5)), previews);
    }

    /// <summary>Eight equal bars; a bar within 1 dB of an earlier section's level joins it.</summary>
    public static AudioReport Arrangement(PcmAudio loop)
    {
        double bar = loop.Seconds / 8;
        var sections = new List<(double Level, List<int> Bars)>();
        for (int i = 0; i < 8; i++)
        {
            double level = loop.Measure(i * bar, (i + 1) * bar).Level;
            // Each section keeps the level of its first bar, and a bar joins the first section
            // within 1 dB of that level. When no section matches, FirstOrDefault returns a default
            // tuple whose Bars is null.
            var section = sections.FirstOrDefault(item => Math.Abs(item.Level - level) < Threshold);
            if (section.Bars is null)
            {
                sections.Add((level, [i + 1]));
            }
            else
            {
                section.Bars.Add(i + 1);
            }
        }
        // The synthetic loop has eight 0.25 s bars of a 0.2-amplitude sine, each at about -17.0
        // dB, so every bar falls into Part A.
        string[] lines = [.. sections.Select((section, index) => string.Create(CultureInfo.InvariantCulture,
            $"Part {(char)('A' + index)}: bars {string.Join(", ", section.Bars)} at {section.Level:0.0} dB"))];
        // Differences is empty, and the B preview and region previews are null.
        return new($"{sections.Count} distinct part(s) across 8 bars.", [], lines, loop.Write(0, Math.Min(loop.Seconds, 5)), null, null);
    }
}
