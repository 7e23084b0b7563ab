/*
 * Shows a finished word session's results, reading every figure from the shared session each time
 * a property is read. The three commands raise the events for practising again, finishing, or
 * viewing points.
 */
using System.Collections.Generic;
using System.Linq;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Word.ViewModels.Phases
{
    // 단어 세션 결과 화면 ViewModel
    public class WordResultViewModel : BaseViewModel
    {
        private readonly WordSession _session;

        // 다시 연습하기 요청 이벤트
        public event Action? RePracticeRequested;
        public event Action? Completed;
        public event Action? PointsRequested;

        public RelayCommand RePracticeCommand { get; }
        public RelayCommand CompleteCommand { get; }
        public RelayCommand PointsCommand { get; }

        public int ScoreCurrent => _session.ScoreCurrent;

        /// <summary>
        /// Round 1 shows the plain title, and round 3 reads "재시험 결과 (3회차)".
        /// </summary>
        public string RoundTitle => _session.ExamRound == 1 ? "시험 결과" : $"재시험 결과 ({_session.ExamRound}회차)";

        public int NewWordCount => _session.NewWordCount;

        public int Step2CorrectCount => _session.Step2NewCorrectCount;

        /// <summary>
        /// A missing step-2 score counts as 0 and lands in the cross count. The three counts split
        /// NewWords by score: 100 is a circle, 75 a triangle and 59 a cross.
        /// </summary>
        public int CircleCount => _session.NewWords.Count(w => (w.ScoreStep2 ?? 0) >= 100);
        public int TriangleCount => _session.NewWords.Count(w => { var s = w.ScoreStep2 ?? 0; return s >= 60 && s < 100; });
        public int CrossCount => _session.NewWords.Count(w => (w.ScoreStep2 ?? 0) < 60);

        public List<SessionWordItem> ExamResults => _session.ExamQueue;

        /// <summary>
        /// True if the latest exam pass left any word below 100.
        /// </summary>
        public bool HasWrongWords => _session.WrongWords.Count > 0;

        public WordResultViewModel(WordSession session)
        {
            _session = session;

            // Copies the session's per-question points onto each new word before the view binds to
            // them.
            foreach (var item in _session.NewWords)
                item.PointPerQuestion = _session.PointPerQuestion;

            RePracticeCommand = new RelayCommand(() =>
            {
                RePracticeRequested?.Invoke();
                return Task.CompletedTask;
            });
            CompleteCommand = new RelayCommand(() =>
            {
                Completed?.Invoke();
                return Task.CompletedTask;
            });
            PointsCommand = new RelayCommand(() => { PointsRequested?.Invoke(); return Task.CompletedTask; });
        }
    }
}
