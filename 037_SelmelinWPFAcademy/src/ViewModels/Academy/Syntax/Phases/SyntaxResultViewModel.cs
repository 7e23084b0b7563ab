/*
 * Builds the read-only result screen after a syntax session. Each SyntaxResultInput becomes one
 * numbered row that shows the answer syntax chunks, the learner's chunks rebuilt from word
 * indices, and the Korean answer beside the learner's Korean text. The score summary includes the
 * review score only when one is given. The only action is CloseCommand, which calls
 * OnCloseRequested.
 */
using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Syntax.Phases
{
    public class SyntaxResultViewModel : BaseViewModel
    {
        public string UnitTitle { get; }
        public string ScoreSummary { get; }
        public ObservableCollection<SyntaxResultRow> Rows { get; } = [];
        public System.Action? OnCloseRequested { get; set; }
        public RelayCommand CloseCommand { get; }

        public SyntaxResultViewModel(string unitTitle, List<SyntaxResultInput> inputs,
            double scoreFirst, double? scoreReview, double scoreFinal)
        {
            UnitTitle = unitTitle;
            // F0 rounds each score to a whole number. A null scoreReview drops the review part,
            // leaving only the new and final scores.
            ScoreSummary = scoreReview != null
                ? $"신규 {scoreFirst:F0}점  /  복습 {scoreReview.Value:F0}점  /  최종 {scoreFinal:F0}점"
                : $"신규 {scoreFirst:F0}점  /  최종 {scoreFinal:F0}점";

            // Rows are numbered from 1 in input order.
            for (int i = 0; i < inputs.Count; i++)
                Rows.Add(BuildRow(i + 1, inputs[i]));

            CloseCommand = new RelayCommand(() => OnCloseRequested?.Invoke());
        }

        private static SyntaxResultRow BuildRow(int number, SyntaxResultInput input)
        {
            // All three strings are slash-separated and aligned by position. An English chunk with
            // no matching syntax label gets an empty label.
            var engChunks = SplitSlash(input.EngChunk);
            var synLabels = SplitSlash(input.SyntaxChunk);
            var korChunks = SplitSlash(input.KorChunk);

            // 단어 배열 (engChunks를 공백 기준으로 펼침)
            var allEngWords = engChunks
                .SelectMany(c => c.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
                .ToArray();

            // 정답 구문: 단어셀 형태
            var answerCells = new System.Collections.Generic.List<ResultChunkCell>();
            for (int i = 0; i < engChunks.Length; i++)
                answerCells.Add(new ResultChunkCell
                {
                    Words = engChunks[i],
                    Label = i < synLabels.Length ? synLabels[i] : "",
                    IsCorrect = true
                });

            // 학생 구문: 단어셀 형태
            var studentSynCells = new System.Collections.Generic.List<ResultChunkCell>();
            var sentRes = input.Result;

            // ChunkResults를 원래 그룹 순서로 정렬하기 위해 StudentWordIndices 최솟값 기준 사용
            var sortedChunkResults = sentRes.ChunkResults
                .Where(r => r.StudentWordIndices != null && r.StudentWordIndices.Length > 0)
                .OrderBy(r => r.StudentWordIndices.Min())
                .ToList();

            foreach (var cr in sortedChunkResults)
            {
                // Indices past the end of the word array are skipped, so such a chunk can show
                // fewer words or none.
                var indices = cr.StudentWordIndices.OrderBy(i => i).ToArray();
                var words = string.Join(" ",
                    indices.Where(i => i < allEngWords.Length).Select(i => allEngWords[i]));
                studentSynCells.Add(new ResultChunkCell
                {
                    Words = words,
                    Label = cr.StudentCode ?? "",
                    IsCorrect = cr.IsCorrect
                });
            }

            // 한글 ChunkResults — ChunkIdx 순 정렬 (일관성 보장)
            var studentKor = sentRes.KorChunkResults
                .OrderBy(r => r.ChunkIdx)
                .Select(r => r.StudentInput ?? "")
                .ToArray();

            // A row counts as correct only when the syntax ratio and the Korean ratio both reach
            // 1.0.
            bool syntaxOk = sentRes.ScoreRatio >= 1.0;
            bool korOk = sentRes.KorScoreRatio >= 1.0;

            return new SyntaxResultRow
            {
                Number = number,
                IsCorrect = syntaxOk && korOk,
                EngText = input.EngText,
                AnswerChunks = answerCells,
                StudentSyntaxChunks = studentSynCells,
                SyntaxCorrect = syntaxOk,
                KorAnswer = string.Join(" / ", korChunks),
                StudentKorInput = string.Join(" / ", studentKor),
                KorCorrect = korOk
            };
        }

        /// <summary>
        /// Returns an empty array for null or blank text. Otherwise it trims each part and drops
        /// empty ones, so " a / / b " gives ["a", "b"].
        /// </summary>
        private static string[] SplitSlash(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return [];
            return s.Split('/', System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();
        }
    }

    /// <summary>
    /// Input for one row. EngChunk, SyntaxChunk and KorChunk are slash-separated answer strings,
    /// and Result is the judged outcome from the exam.
    /// </summary>
    public class SyntaxResultInput
    {
        public int SentenceId { get; set; }
        public string EngText { get; set; } = "";
        public string EngChunk { get; set; } = "";
        public string KorChunk { get; set; } = "";
        public string SyntaxChunk { get; set; } = "";
        public string TagCode { get; set; } = "";
        public string ListType { get; set; } = "-";
        public int StepType { get; set; }
        public SyntaxSessionService.SyntaxSentenceResult Result { get; set; } = new();
    }

    public class SyntaxResultRow
    {
        public int Number { get; set; }
        public bool IsCorrect { get; set; }
        public string EngText { get; set; } = "";

        // 단어셀 형태 구문 표시
        public List<ResultChunkCell> AnswerChunks { get; set; } = [];
        public List<ResultChunkCell> StudentSyntaxChunks { get; set; } = [];
        public bool SyntaxCorrect { get; set; }

        public string KorAnswer { get; set; } = "";
        public string StudentKorInput { get; set; } = "";
        public bool KorCorrect { get; set; }
    }

    /// <summary>
    /// One displayed chunk: its words, its component code and whether it was judged correct.
    /// </summary>
    public class ResultChunkCell
    {
        public string Words { get; set; } = "";   // 영어 단어들
        public string Label { get; set; } = "";   // 컴포넌트 코드 (SV, D 등)
        /// <summary>
        /// Answer cells are always built as correct, while learner cells copy the judged flag.
        /// </summary>
        public bool IsCorrect { get; set; } = true;
    }
}
