using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Diagnostics.Poly;
using Selmelin.Learning.Kit.Network;

namespace Selmelin.Learning.Kit.Network;

/// <summary>
/// GPT 채점 래퍼. 구현을 교체할 수 있도록 인터페이스로 분리한다.
/// </summary>
public interface IGptClient
{
    /// <summary>
    /// 한국어 해석 청크 채점.
    /// </summary>
    Task<GptGradeResult> GradeKoreanAsync(
        int? senno,
        IReadOnlyList<GptChunkInput> chunks,
        CancellationToken ct = default);

    /// <summary>
    /// WRITING 문장 서술형 채점.
    /// </summary>
    Task<GptWritingGradeResult> GradeWritingAsync(
        int? sentenceId,
        GptWritingInput input,
        CancellationToken ct = default);

    /// <summary>
    /// GRAMMAR 빈칸 객관식 채점.
    /// </summary>
    Task<GptGrammarGradeResult> GradeGrammarAsync(
        int? itemId,
        GptGrammarInput input,
        CancellationToken ct = default);

    /// <summary>
    /// word.word_meaning 채점.
    /// </summary>
    Task<GptWordMeaningGradeResult> GradeWordMeaningAsync(
        int? wordId,
        GptWordMeaningInput input,
        CancellationToken ct = default);
}
