using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.WPF.Common.Models.Content.LevelTest;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Selmelin.WPF.Academy.ViewModels.Academy.LevelTest.Phases
{
    /// <summary>
    /// Runs the adaptive vocabulary part from the session's StartLevel. Items have no time limit.
    /// It stores WordFinalLevel and then raises OnWordCatCompleted.
    /// </summary>
    public class LevelTestWordViewModel : BaseViewModel
    {
        // =========================
        // 서비스 / 의존성
        // =========================

        private readonly LevelTestSessionService _sessionService;
        private readonly DataDatabaseService _dataDb;

        // =========================
        // 내부 상태
        // =========================

        private LevelTestSession _session;
        private int _currentLevel;          // 현재 잇값
        private int _currentBatchNo;        // 현재 배치 번호 (1 or 2)
        private bool _arrivedFromUpper;     // 상위잇값에서 도달했는지 여부

        // 현재 배치 문항 리스트와 진행 인덱스
        private List<LevelTestWordItem> _currentBatchItems = new List<LevelTestWordItem>();
        private int _currentItemIndex;
        private int _currentBatchCorrectCount;  // 현재 배치 정답 수

        // =========================
        // UI 바인딩 필드
        // =========================

        private string _currentWord = string.Empty;
        private string _studentAnswer = string.Empty;
        private bool _isBusy;

        // =========================
        // View 전환 통지용
        // =========================

        /// <summary>
        /// 어휘 CAT 완료 시 발생.
        /// View는 이 이벤트를 구독해 문법 CAT로 전환
        /// </summary>
        public Action OnWordCatCompleted { get; set; }

        // =========================
        // UI 바인딩 프로퍼티
        // =========================

        public string CurrentWord
        {
            get => _currentWord;
            private set => SetProperty(ref _currentWord, value);
        }

        public string StudentAnswer
        {
            get => _studentAnswer;
            set
            {
                SetProperty(ref _studentAnswer, value);
                SubmitCommand?.RaiseCanExecuteChanged();
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                SetProperty(ref _isBusy, value);
                SubmitCommand?.RaiseCanExecuteChanged();
            }
        }

        // =========================
        // 커맨드
        // =========================

        public RelayCommand SubmitCommand { get; }

        // =========================
        // 생성자
        // =========================

        public LevelTestWordViewModel(
            LevelTestSessionService sessionService,
            DataDatabaseService dataDb)
        {
            _sessionService = sessionService;
            _dataDb = dataDb;

            SubmitCommand = new RelayCommand(
                execute: async () => await SubmitAsync(),
                canExecute: () => !IsBusy && !string.IsNullOrWhiteSpace(StudentAnswer));
        }

        // =========================
        // 초기화
        // =========================

        /// <summary>
        /// 세션 시작 직후 동기 초기화 (생성자 이후 호출)
        /// InitializeAsync 이전에 1회 호출
        /// </summary>
        public void Initialize(LevelTestSession session)
        {
            _session = session;
            // Vocabulary starts from the level mapped on the start form. Later parts start from
            // this part's result.
            _currentLevel = session.StartLevel;
            _currentBatchNo = 1;
            _arrivedFromUpper = false;
            _currentItemIndex = 0;
            _currentBatchCorrectCount = 0;
        }

        /// <summary>
        /// 뷰모델 초기화. 세션 잇값을 기준으로 첫 배치를 로드한다.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (_session == null) return;
            await LoadNextBatchAsync();
        }

        // =========================
        // 배치 로드 / 문항 표시
        // =========================

        /// <summary>
        /// 현재 잇값으로 어휘 문항 10개를 로드하고 첫 문항을 표시한다.
        /// 계단식: 배치마다 잇값 재조회
        /// </summary>
        private async Task LoadNextBatchAsync()
        {
            IsBusy = true;
            try
            {
                // The whole list is replaced, and the index and count are reset so the counts
                // describe only this batch.
                _currentBatchItems = await _sessionService.LoadWordBatchAsync(
                    _currentLevel, _currentBatchNo);

                _currentItemIndex = 0;
                _currentBatchCorrectCount = 0;

                ShowCurrentItem();
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// 현재 문항을 화면에 표시한다.
        /// </summary>
        private void ShowCurrentItem()
        {
            // An empty batch shows nothing, and the previous word stays on screen.
            if (_currentItemIndex >= _currentBatchItems.Count) return;

            var item = _currentBatchItems[_currentItemIndex];
            CurrentWord = item.Word;
            // The answer box is cleared for each new item, which also disables Submit until the
            // student types.
            StudentAnswer = string.Empty;
        }

        // =========================
        // 답 제출 처리
        // =========================

        /// <summary>
        /// 수동 제출 명령.
        /// 정답 여부 확인 → 로그 저장 → 다음 문항 or 배치 종료 처리
        /// </summary>
        private async Task SubmitAsync()
        {
            // This guard ignores a submit when there is no session or no current item.
            if (_session == null || _currentItemIndex >= _currentBatchItems.Count) return;

            IsBusy = true;
            try
            {
                var item = _currentBatchItems[_currentItemIndex];
                // The answer is copied once so that edits during the awaits cannot change what is
                // graded and logged.
                var answerSnapshot = StudentAnswer;

                bool isCorrect = await _sessionService.GradeWordAnswerAsync(item, answerSnapshot);

                var log = new LevelTestLogEntry
                {
                    SubmissionId = _session.SubmissionId,
                    Phase = "WORD",
                    Level = _currentLevel,
                    BatchNo = _currentBatchNo,
                    QuestionId = item.WordId,
                    StudentAnswer = answerSnapshot,
                    IsCorrect = isCorrect,
                    TimeSpentSec = null,   // 수준진단 문항 제한시간 없음
                    AnsweredAt = DateTime.Now.ToString("o")
                };
                _session.Logs.Add(log);
                // The time is stored as null to match the log entry, because word items are
                // untimed.
                await _dataDb.InsertLevelTestLogAsync(
                    _session.SubmissionId, "WORD", _currentLevel, _currentBatchNo,
                    item.WordId, answerSnapshot, isCorrect, null);

                if (isCorrect)
                    _currentBatchCorrectCount++;

                _currentItemIndex++;
                if (_currentItemIndex < _currentBatchItems.Count)
                {
                    // 배치 내 다음 문항 표시
                    ShowCurrentItem();
                }
                else
                {
                    // 배치 10문항 완료 → 잇값 재조회 후 배치 종료 처리
                    await ProcessBatchEndAsync();
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        // =========================
        // 배치 종료 처리
        // =========================

        /// <summary>
        /// 배치 종료 후 CAT 판정 (잇값 → 이동 / +10 추가 / 확정)
        /// </summary>
        private async Task ProcessBatchEndAsync()
        {
            // The decision service owns the adaptive rules. This method only applies the result it
            // returns.
            var decision = await _sessionService.DecideWordBatchAsync(
                _currentLevel, _currentBatchCorrectCount, _currentBatchNo, _arrivedFromUpper);

            switch (decision.Decision)
            {
                case LevelTestDecision.MoveUp:
                case LevelTestDecision.MoveDown:
                    _currentLevel = decision.NextLevel;
                    _currentBatchNo = decision.NextBatchNo;
                    _arrivedFromUpper = decision.ArrivedFromUpperForNext;
                    await LoadNextBatchAsync();
                    break;

                // AddTen keeps the same level and moves only to the next batch number.
                case LevelTestDecision.AddTen:
                    _currentBatchNo = decision.NextBatchNo;
                    _arrivedFromUpper = decision.ArrivedFromUpperForNext;
                    await LoadNextBatchAsync();
                    break;

                case LevelTestDecision.Confirm:
                    await CompleteWordCatAsync(decision.FinalLevel);
                    break;
            }
        }

        /// <summary>
        /// 어휘 CAT 확정 처리
        /// </summary>
        private async Task CompleteWordCatAsync(int finalLevel)
        {
            if (_session == null) return;

            // This is stored before the callback because grammar initializes its level from
            // WordFinalLevel.
            _session.WordFinalLevel = finalLevel;
            await _dataDb.UpdateLevelTestSubmissionWordFinalLevelAsync(
                _session.SubmissionId, finalLevel);

            OnWordCatCompleted?.Invoke(); // 문법 화면 전환 신호
        }
    }

}
