/*
 * Scores a WAV recording against answer text and extra words; the result may be null.
 */
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Result;

namespace Selmelin.Learning.Kit.Audio.Scoring;

public interface IReadingListenScorer
{
    Task<ReadingListenScore?> ScoreAsync(
        byte[] audioWavData,
        string answerText,
        string[] wordPlus);
}
