/*
 * Turns a WAV recording into text, or null; the caller may cancel through the token.
 */
using System.Threading;
using System.Threading.Tasks;
using Whisper.net;
using Whisper.net.Ggml;

namespace Selmelin.Learning.Kit.Audio.Scoring;

public interface IWhisperSpeakingScorer
{
    Task<string?> TranscribeAsync(byte[] audioWavData, CancellationToken ct = default);
}
