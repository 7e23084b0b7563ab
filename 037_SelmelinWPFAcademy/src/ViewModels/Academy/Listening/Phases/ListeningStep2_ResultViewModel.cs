/*
 * Builds the listening result table from the questions, their answer logs and the sentences for
 * each list, then exposes counts derived from the rows. CorrectCount, WrongCount and ScoreText are
 * recomputed from Rows on each read, so they are raised only once InitializeAsync has filled Rows.
 * NextCommand passes WrongCount to the owner, which decides what follows.
 */
using System.Collections.ObjectModel;
using Selmelin.WPF.Common.Models.Content.Listening;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Listening.Phases
{
    /// <summary>
    /// STEP 2. 시험 결과: 문항마다 고른 번호와 정답, 단문 스크립트(영/한)를 보인다.
    /// 다음으로 가면 틀린 문항 수를 넘긴다 — 0 이면 받아쓰기 없이 끝난다.
    /// </summary>
    public class ListeningStep2_ResultViewModel : BaseViewModel
    {
        private ListeningUnit? _unit;

        public ObservableCollection<ListeningResultRow> Rows { get; } = new();

        public System.Action<int>? OnNextRequested { get; set; }

        public RelayCommand NextCommand { get; }

        public ListeningStep2_ResultViewModel()
        {
            // WrongCount is read when the command runs, not when it is created.
            NextCommand = new RelayCommand(() => OnNextRequested?.Invoke(WrongCount));
        }

        public string UnitTitle => _unit?.UnitTitle ?? "";
        public int CorrectCount => Rows.Count(r => r.IsCorrect);
        /// <summary>
        /// Unanswered rows count as wrong. For example, 10 rows with 7 correct give 3.
        /// </summary>
        public int WrongCount => Rows.Count - CorrectCount;
        public string ScoreText => $"{CorrectCount} / {Rows.Count}";

        /// <summary>문항마다 마지막 답으로 맞고 틀림을 정한다. 답하지 않은 문항은 틀린 것으로 본다.</summary>
        public Task InitializeAsync(ListeningUnit unit, int studentId, long resultId, List<ListeningQuestion> questions,
            List<ListeningLogEntry> logs, Dictionary<int, List<ListeningSentence>> sentencesByListId)
        {
            _unit = unit;
            // The last log in list order wins for each QueNo, so a re-answered question shows its
            // final choice.
            var lastByQueNo = logs.GroupBy(l => l.QueNo).ToDictionary(g => g.Key, g => g.Last());

            Rows.Clear();
            foreach (var q in questions.OrderBy(q => q.QueNo))
            {
                // With no log, log stays null, so the answer is empty and IsCorrect is false.
                lastByQueNo.TryGetValue(q.QueNo, out var log);
                // With no sentences for the list, both scripts become empty strings.
                sentencesByListId.TryGetValue(q.ListId, out var sentences);
                Rows.Add(new ListeningResultRow
                {
                    QueNo = q.QueNo,
                    Direction = q.Direction,
                    AnswerNo = q.AnswerNo,
                    StudentAnswer = log?.StudentAnswer ?? "",
                    IsCorrect = log?.IsCorrect == true,
                    ScriptEn = string.Join(" ", (sentences ?? new()).Select(s => s.SentenceEn)),
                    ScriptKo = string.Join(" ", (sentences ?? new()).Select(s => s.SentenceKo)),
                });
            }

            OnPropertyChanged(nameof(UnitTitle));
            OnPropertyChanged(nameof(CorrectCount));
            OnPropertyChanged(nameof(WrongCount));
            OnPropertyChanged(nameof(ScoreText));
            // Completes synchronously; the Task exists only to match the caller's await.
            return Task.CompletedTask;
        }
    }

    /// <summary>결과 화면의 문항 한 줄.</summary>
    public class ListeningResultRow
    {
        public int QueNo { get; init; }
        public string Direction { get; init; } = "";
        public int AnswerNo { get; init; }
        public string StudentAnswer { get; init; } = "";
        public bool IsCorrect { get; init; }
        public string ScriptEn { get; init; } = "";
        public string ScriptKo { get; init; } = "";
    }
}
