/*
 * Plain state holders for matching typed English against candidate sentence lines. Each question
 * keeps its candidate lines, and each line moves a token cursor forward. Each word position also
 * keeps the module paths still in play, and counts as confirmed once only one path remains.
 */
using Selmelin.Learning.Writing.Services;
using System.Collections.Generic;
using System.Linq;

namespace Selmelin.Learning.Writing.ViewModels.Phases
{
    /// <summary>한 문제(queNo)의 한국어 문장과 라인 후보들.</summary>
    internal sealed class SentenceGroup
    {
        public int QueNo { get; init; }
        public required List<LineCandidate> Lines { get; init; }
        /// <summary>
        /// Returns null when no candidate has LineNo 1. If several do, it returns the first in list
        /// order.
        /// </summary>
        public LineCandidate? Line1 => Lines.FirstOrDefault(l => l.LineNo == 1);
        public string KorText { get; init; } = "";
    }

    /// <summary>라인 하나의 영어 토큰과 현재 진행 위치.</summary>
    internal sealed class LineCandidate
    {
        public int SentenceId { get; init; }
        public int LineNo { get; init; }
        public required List<EngToken> Tokens { get; init; }
        public int TokenIndex { get; set; }

        /// <summary>
        /// An index outside the list in either direction gives null. For example, once TokenIndex
        /// reaches Tokens.Count, CurrentToken is null while IsCompleted becomes true.
        /// </summary>
        public EngToken? CurrentToken =>
            TokenIndex < 0 || TokenIndex >= Tokens.Count ? null : Tokens[TokenIndex];

        /// <summary>
        /// An empty token list counts as completed already at index 0.
        /// </summary>
        public bool IsCompleted => TokenIndex >= Tokens.Count;
        public bool IsAlive { get; set; } = true;
    }

    /// <summary>라인 위치별 모듈 상태 — 남아 있는 경로 목록과 현재 모듈 번호.</summary>
    internal sealed class ModuleState
    {
        public required string Word { get; init; }
        public int LinePosition { get; init; }
        public required List<ModulePath> AlivePaths { get; set; }
        /// <summary>
        /// Exactly one remaining path confirms the position; zero paths does not.
        /// </summary>
        public bool IsConfirmed => AlivePaths.Count == 1;
        public int CurrentModuleNo { get; set; } = 1;
    }

    /// <summary>모듈 경로 — 치환 문자와 모듈별 단어.</summary>
    internal sealed class ModulePath
    {
        public required string WordRepl { get; init; }
        public required List<string> Words { get; init; }
        public bool IsInline => WordRepl == "";

        /// <summary>
        /// Module numbers are 1-based, matching CurrentModuleNo's default of 1. moduleNo 1 reads
        /// Words[0], while 0 or anything past Words.Count gives null.
        /// </summary>
        public string? WordAt(int moduleNo)
        {
            if (moduleNo < 1 || moduleNo > Words.Count) return null;
            return Words[moduleNo - 1];
        }
    }
}
