/*
 * Scores one sentence's student chunks against its English chunks and answer chunks, returning a
 * list of chunk scores.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Result;

namespace Selmelin.Learning.Kit.Audio.Scoring;

public interface IReadingTranslateScorer
{
    Task<IReadOnlyList<ReadingChunkScore>> ScoreSentenceAsync(
        int sentenceId,
        IReadOnlyList<string> engChunks,
        IReadOnlyList<string> ansChunks,
        IReadOnlyList<string> studentChunks);
}
