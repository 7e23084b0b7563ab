using System.IO;
using Selmelin.Learning.Kit.Audio.Playback;
using NAudio.Wave;

namespace Selmelin.Learning.Phonics.Services;

/// <summary>
/// Picks out where each spoken letter begins inside a word recording.
///
/// The recording is cut into 10 ms frames and each frame's RMS energy is
/// gated relative to the recording's peak energy, with hysteresis, so the
/// noisy interior of a letter burst stays inside one segment. Brief blips
/// are dropped and bursts separated by short dips are joined.
/// </summary>
public static class PhonicsSoundOnsetDetector
{
    /// <summary>One detected letter burst, in seconds from the start of the recording.</summary>
    public sealed record SoundBurst(double StartSec, double EndSec);

    /// <summary>Detector output: the letter bursts plus the recording's total length.</summary>
    public sealed record OnsetResult(IReadOnlyList<SoundBurst> Bursts, double DurationSec);

    // A burst opens while frame RMS exceeds OnRatio × the recording's peak
    // RMS and closes once it falls below OffRatio × the peak.
    private const double FrameSec = 0.01;
    private const double OnRatio = 0.04;
    private const double OffRatio = 0.02;
    private const double MinSilenceSec = 0.10;
    private const double MinSoundSec = 0.02;

    /// <summary>
    /// The player's <c>Position</c> clock leads the audible sound. Compensate in
    /// the schedule: fire an onset this far BEFORE its letter's clock position,
    /// so the animation lands on the sound rather than leading it.
    /// </summary>
    private const double PlaybackLeadSec = 0.200;

    /// <summary>Trailing bursts closer together than this belong to the same stretch.</summary>
    private const double TailClusterGapSec = 0.5;

    /// <summary>
    /// Spoken-to-spelled alignment of a word: the first <c>letterCount</c> bursts
    /// are the letter onsets; the trailing bursts, clustered, give the spelled
    /// stretch and the start of the final word.
    /// </summary>
    public sealed record SpellingMap(
        IReadOnlyList<double> LetterOnsetsSec,
        double StretchStartSec,
        double StretchEndSec,
        double WordStartSec);

    /// <summary>
    /// Takes the first <c>letterCount</c> burst onsets as the letters, then
    /// clusters the trailing bursts (gaps under 0.5 s). The first cluster is the
    /// stretch; <c>WordStartSec</c> is the start of the last cluster. Returns
    /// null when the recording doesn't show at least the letters and two
    /// trailing clusters.
    /// </summary>
    public static SpellingMap? MapSpelling(OnsetResult result, int letterCount)
    {
        // Needs every letter onset plus at least two trailing bursts, since a stretch and a final
        // word each need one cluster.
        if (letterCount <= 0 || result.Bursts.Count < letterCount + 2)
            return null;

        var firsts = result.Bursts.Take(letterCount).Select(b => b.StartSec).ToList();

        var clusters = new List<(double Start, double End)>();
        foreach (var burst in result.Bursts.Skip(letterCount))
        {
            // The gap runs from the previous cluster's end to this burst's start, so a long burst
            // cannot pull a later one in by its start.
            if (clusters.Count > 0 && burst.StartSec - clusters[^1].End < TailClusterGapSec)
                clusters[^1] = (clusters[^1].Start, burst.EndSec);
            else
                clusters.Add((burst.StartSec, burst.EndSec));
        }

        // Without two clusters, the stretch and the final word would be the same cluster.
        if (clusters.Count < 2)
            return null;

        return new SpellingMap(firsts, clusters[0].Start, clusters[0].End, clusters[^1].Start);
    }

    /// <summary>
    /// Detects the letter bursts in an MP3 held in memory (the exact bytes the
    /// lesson will play). Null when the audio can't be read or holds no sound.
    /// </summary>
    public static OnsetResult? Detect(byte[] mp3Bytes)
    {
        try
        {
            using var ms = new MemoryStream(mp3Bytes, writable: false);
            using var reader = new StreamMediaFoundationReader(ms);
            ISampleProvider samples = reader.ToSampleProvider();

            // One frame is 10 ms of interleaved samples: at 44100 Hz stereo that is 882 floats.
            // Math.Max keeps the buffer at one float or more at tiny rates.
            var bufSize = Math.Max(1, (int)(samples.WaveFormat.SampleRate
                * samples.WaveFormat.Channels * FrameSec));
            var buf = new float[bufSize];
            var frames = new List<double>();
            int got;
            do
            {
                // Read may return fewer samples than asked before the end, so ReadFull fills the
                // frame. A short frame only comes at the end, which ends the loop.
                got = ReadFull(samples, buf);
                if (got <= 0)
                    break;
                double sum = 0;
                for (var i = 0; i < got; i++)
                    sum += buf[i] * (double)buf[i];
                // The last, partial frame is averaged over the samples it got, not the buffer
                // length.
                frames.Add(Math.Sqrt(sum / got));
            } while (got >= buf.Length);

            if (frames.Count == 0)
                return null;

            double peak = frames.Max();
            // All-silent audio gives a zero peak and would make both thresholds zero.
            if (peak <= 0)
                return null;

            var on = peak * OnRatio;
            var off = peak * OffRatio;
            // Rounding turns 0.10 / 0.01 into 10 frames and 0.02 / 0.01 into 2, where truncation
            // could lose one to floating-point error.
            var minSilenceFrames = (int)Math.Round(MinSilenceSec / FrameSec);
            var minSoundFrames = (int)Math.Round(MinSoundSec / FrameSec);

            // Gate with hysteresis: a burst opens when energy crosses ON and
            // closes when it falls back past OFF (the gap between them is
            // what keeps the noisy interior of a burst inside one segment).
            var segments = new List<(int Start, int End)>();
            var inSound = false;
            var soundStart = 0;
            for (var i = 0; i < frames.Count; i++)
            {
                // Frames between OFF and ON never change state, because both comparisons are
                // strict.
                if (!inSound && frames[i] > on)
                {
                    inSound = true;
                    soundStart = i;
                }
                else if (inSound && frames[i] < off)
                {
                    inSound = false;
                    segments.Add((soundStart, i));
                }
            }
            // A burst still open at the end closes at the frame count.
            if (inSound)
                segments.Add((soundStart, frames.Count));

            // Drop sub-20 ms blips, then join across brief dips.
            var merged = new List<(int Start, int End)>();
            foreach (var seg in segments)
            {
                // Blips are dropped before joining, so a lone blip can never bridge two bursts.
                if (seg.End - seg.Start < minSoundFrames)
                    continue;
                // A dip shorter than 10 frames (100 ms) joins this segment onto the previous one.
                if (merged.Count > 0 && seg.Start - merged[^1].End < minSilenceFrames)
                    merged[^1] = (merged[^1].Start, seg.End);
                else
                    merged.Add(seg);
            }

            if (merged.Count == 0)
                return null;

            return new OnsetResult(
                merged.Select(b => new SoundBurst(b.Start * FrameSec, b.End * FrameSec)).ToList(),
                frames.Count * FrameSec);
        }
        catch
        {
            // Any decode failure yields null, the same as a silent recording.
            return null;
        }
    }

    /// <summary>
    /// Even onsets spanning the recording — the fallback grid (last burst
    /// starts a full slot before the end).
    /// </summary>
    public static IReadOnlyList<double> EvenOnsets(double durationSec, int count)
    {
        if (count <= 0)
            return Array.Empty<double>();
        // The slots split the duration evenly: 2.0 s and 4 onsets give 0, 0.5, 1.0 and 1.5.
        var spacing = durationSec / count;
        var result = new List<double>(count);
        for (var i = 0; i < count; i++)
            result.Add(i * spacing);
        return result;
    }

    /// <summary>
    /// Plays the recording and fires <paramref name="onOnset"/> (with the
    /// onset's index) once as each burst's onset time passes on the audio
    /// clock. Returns when playback ends or times out. The caller is
    /// responsible for stopping the player on external interruption.
    /// </summary>
    public static async Task PlayWithOnsetsAsync(IAudioPlayer player, byte[] mp3Bytes,
        IReadOnlyList<double> onsetsSec, double durationSec,
        Action<int> onOnset, CancellationToken ct)
    {
        var playTask = player.PlayAsync(mp3Bytes, ct);
        // The guard allows 10 s or more, or the duration plus 3 s for longer clips.
        var guard = Task.Delay(TimeSpan.FromSeconds(Math.Max(10, durationSec + 3)), ct);
        var next = 0;
        while (next < onsetsSec.Count && !playTask.IsCompleted && !guard.IsCompleted)
        {
            ct.ThrowIfCancellationRequested();
            // With the 0.2 s lead, an onset at 1.0 s fires once Position reaches 1.2 s.
            if (player.Position.TotalSeconds - PlaybackLeadSec >= onsetsSec[next])
                onOnset(next++);
            else
                await Task.Delay(10, ct);
        }
        // Onsets not reached when playback ends or the guard expires still fire in order, so every
        // index gets one call.
        while (next < onsetsSec.Count)
            onOnset(next++);
        // If the guard finished first, playback overran it and is stopped. Otherwise awaiting
        // playTask surfaces its outcome.
        if (await Task.WhenAny(playTask, guard) != playTask)
            player.Stop();
        else
            await playTask;
    }

    /// <summary>
    /// Spelled groups in order: a doubled letter ('mm', 'dd', 'aa') counts as
    /// one group.
    /// </summary>
    public static List<string> SplitSpellingGroups(string word)
    {
        var parts = new List<string>();
        for (var i = 0; i < word.Length; i++)
        {
            // The comparison ignores case, so "Moon" splits into M, oo, n.
            if (parts.Count > 0 && char.ToLowerInvariant(word[i]) == char.ToLowerInvariant(word[i - 1]))
                parts[^1] = parts[^1] + word[i];
            else
                parts.Add(word[i].ToString());
        }
        return parts;
    }

    /// <summary>
    /// "ball" becomes "b-a-ll".
    /// </summary>
    public static string SpellingFileName(string word) => string.Join("-", SplitSpellingGroups(word));

    private static int ReadFull(ISampleProvider provider, float[] buf)
    {
        var total = 0;
        while (total < buf.Length)
        {
            var n = provider.Read(buf.AsSpan(total, buf.Length - total));
            if (n <= 0)
                break;
            total += n;
        }
        return total;
    }
}
