using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;
using Selmelin.Learning.LevelTest.Services;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.LevelTest.ViewModels.Phases
{
	/// <summary>
	/// 독해 영역 문제 화면 ViewModel — 중앙 수준에 맞춘 문항을 차례로 보여 주고,
	/// 제한시간 안에 받은 답을 백그라운드에서 채점·기록한다
	/// </summary>
	public class LevelTestReadingViewModel : BaseViewModel
	{
		/// <summary>
		/// 한 문항당 제한시간(초)
		/// </summary>
		private const int TimeLimitSec = 60;

		/// <summary>
		/// 시간 초과 오버레이 유지 시간(ms)
		/// </summary>
		private const int TimeUpOverlayMs = 1000;

		private readonly LevelTestSessionService _sessionService;
		private readonly DataDatabaseService _dataDb;

		private LevelTestSession? _session;
		private int _centerBand;
		private List<LevelTestReadingPlanItem> _plan = [];
		private int _currentItemIndex;
		private DispatcherTimer? _countdownTimer;
		private DateTime _itemShownAt;

		/// <summary>
		/// 백그라운드 채점 직렬 큐 — 이전 문항의 채점이 끝나기 전에 다음 문항의 채점이 시작되지 않도록 한다
		/// </summary>
		private Task _gradingQueue = Task.CompletedTask;

		private string _sentence = string.Empty;
		private string _studentAnswer = string.Empty;
		private int _remainingSec;
		private bool _isTimeUpOverlay;
		private bool _isBusy;

		/// <summary>
		/// 독해 문항이 모두 끝나 결과 화면으로 넘어갈 때
		/// </summary>
		public Action? OnReadingCompleted { get; set; }

		/// <summary>
		/// 지금 화면에 보여주는 문장
		/// </summary>
		public string Sentence
		{
			get => _sentence;
			private set => SetProperty(ref _sentence, value);
		}

		/// <summary>
		/// 학생이 입력한 답
		/// </summary>
		public string StudentAnswer
		{
			get => _studentAnswer;
			set
			{
				SetProperty(ref _studentAnswer, value);
				SubmitCommand?.RaiseCanExecuteChanged();
			}
		}

		/// <summary>
		/// 현재 문제의 제한시간이 몇 초 남았는지
		/// </summary>
		public int RemainingSec
		{
			get => _remainingSec;
			private set
			{
				SetProperty(ref _remainingSec, value);
				OnPropertyChanged(nameof(IsTimeUrgent));
				OnPropertyChanged(nameof(RemainingText));
			}
		}

		/// <summary>
		/// 남은 시간이 5초 이하일 때 시계를 붉게 표시하도록 하는 신호
		/// </summary>
		public bool IsTimeUrgent => _remainingSec <= 5 && _remainingSec > 0;

		/// <summary>
		/// 남은 시간 표시용 "m:ss" 텍스트
		/// </summary>
		public string RemainingText => TimeSpan.FromSeconds(Math.Max(0, _remainingSec)).ToString(@"m\:ss");

		/// <summary>
		/// 시간 초과 오버레이 표시 여부
		/// </summary>
		public bool IsTimeUpOverlay
		{
			get => _isTimeUpOverlay;
			private set => SetProperty(ref _isTimeUpOverlay, value);
		}

		/// <summary>
		/// 문항 준비 중 입력 잠금
		/// </summary>
		public bool IsBusy
		{
			get => _isBusy;
			private set
			{
				SetProperty(ref _isBusy, value);
				SubmitCommand?.RaiseCanExecuteChanged();
				SkipCommand?.RaiseCanExecuteChanged();
			}
		}

		/// <summary>
		/// 나가기 요청
		/// </summary>
		public Action? OnExitRequested { get; set; }

		/// <summary>
		/// 나가기 버튼
		/// </summary>
		public RelayCommand ExitCommand { get; }

		public RelayCommand SubmitCommand { get; }
		public RelayCommand SkipCommand { get; }

		public LevelTestReadingViewModel(
			LevelTestSessionService sessionService,
			DataDatabaseService dataDb)
		{
			_sessionService = sessionService;
			_dataDb = dataDb;

			// Submit stays disabled while an item is being prepared or the answer is blank or
			// whitespace; StudentAnswer and IsBusy setters re-raise CanExecute so this stays
			// current.
			SubmitCommand = new RelayCommand(SubmitAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(StudentAnswer));
			SkipCommand = new RelayCommand(SkipAsync, () => !IsBusy);
			ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
		}

		private async Task SkipAsync()
		{
			// The countdown must stop before submitting, or a tick arriving during submission
			// could trigger a second, time-up submission of the same item.
			StopCountdown();
			StudentAnswer = string.Empty;
			await SubmitInternalAsync(isAutoSubmit: false);
		}

		/// <summary>
		/// 독해 시작 전 초기화 (문법·단어 결과로 중앙 수준 결정)
		/// </summary>
		public void Initialize(LevelTestSession session)
		{
			_session = session;
			// The center band is fixed here from the grammar and word results; the final reading
			// level later comes only from this band, not from reading grades.
			_centerBand = LevelTestSessionService.ResolveReadingCenterBand(session.GrammarFinalLevel, session.WordFinalLevel);
			_currentItemIndex = 0;
		}

		/// <summary>
		/// 문항을 불러와 첫 문제를 보여 준다 (화면 전환 후 호출)
		/// </summary>
		public async Task InitializeAsync()
		{
			if (_session == null) return;
			await LoadPlanAsync();
		}

		private async Task LoadPlanAsync()
		{
			IsBusy = true;
			try
			{
				_plan = await _sessionService.LoadReadingPlanAsync(_centerBand);
				_currentItemIndex = 0;

				// An empty plan skips straight to completion, so the reading level is still saved
				// and the result screen still opens.
				if (_plan.Count == 0)
				{
					await CompleteReadingAsync();
					return;
				}

				ShowCurrentItem();
			}
			finally
			{
				IsBusy = false;
			}
		}

		private void ShowCurrentItem()
		{
			if (_currentItemIndex >= _plan.Count)
			{
				return;
			}

			var planItem = _plan[_currentItemIndex];

			Sentence      = planItem.Item.Sentence;
			StudentAnswer = string.Empty;
			// Time spent is measured from this moment with the local clock, while AnsweredAt uses
			// AppClock, so the two can follow different time sources.
			_itemShownAt  = DateTime.Now;

			StartCountdown(TimeLimitSec);
		}

		private void StartCountdown(int limitSec)
		{
			StopCountdown();
			RemainingSec = limitSec;

			_countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
			_countdownTimer.Tick += OnCountdownTick;
			_countdownTimer.Start();
		}

		private void StopCountdown()
		{
			if (_countdownTimer != null)
			{
				_countdownTimer.Stop();
				_countdownTimer.Tick -= OnCountdownTick;
				_countdownTimer = null;
			}
		}

		/// <summary>
		/// async void because it is a timer event handler; exceptions thrown after the await cannot
		/// be caught by a caller.
		/// </summary>
		private async void OnCountdownTick(object? sender, EventArgs e)
		{
			RemainingSec--;
			// At 60 seconds the time-up path runs on the 60th tick, about a minute after the item
			// was shown.
			if (RemainingSec <= 0)
			{
				StopCountdown();
				await HandleTimeUpAsync();
			}
		}

		/// <summary>
		/// 시간 초과 — 오버레이 표시 후 입력된 답으로 자동 제출하고 다음 문항으로 진행
		/// </summary>
		private async Task HandleTimeUpAsync()
		{
			IsTimeUpOverlay = true;
			var timedOutIndex = _currentItemIndex;

			// Input is not locked during this one-second overlay, so the shown answer can still
			// change and the latest value is what gets auto-submitted.
			await Task.Delay(TimeUpOverlayMs);

			IsTimeUpOverlay = false;

			// 오버레이 동안 이미 직접 제출/건너뛰기로 넘어갔다면 자동 제출하지 않는다
			if (_currentItemIndex != timedOutIndex) return;

			await SubmitInternalAsync(isAutoSubmit: true);
		}

		/// <summary>
		/// 직접 제출
		/// </summary>
		private async Task SubmitAsync()
		{
			StopCountdown();
			await SubmitInternalAsync(isAutoSubmit: false);
		}

		/// <summary>
		/// 개발용 — 답을 비운 채 현재 문항을 넘긴다
		/// </summary>
		public void DevSkipItem()
		{
			if (IsBusy) return;

			StopCountdown();
			StudentAnswer = string.Empty;
			_ = SubmitInternalAsync(isAutoSubmit: true);
		}

		/// <summary>
		/// 개발용 — 카운트다운을 멈춘다
		/// </summary>
		public void DevStopTimer()
		{
			StopCountdown();
		}

		private async Task SubmitInternalAsync(bool isAutoSubmit)
		{
			if (_session == null) return;
			if (_currentItemIndex >= _plan.Count) return;

			var planItem       = _plan[_currentItemIndex];
			var answerSnapshot = StudentAnswer;
			// Rounded to whole seconds: 2.6 seconds spent is logged as 3.
			var timeSpentSec   = (int)Math.Round((DateTime.Now - _itemShownAt).TotalSeconds);
			var answeredAt     = AppClock.Now.ToString("o");

			// 채점·로그 저장은 백그라운드(_gradingQueue, 순서 직렬)로 돌리고, 다음 문항을 즉시 보여준다
			_gradingQueue = GradeInBackgroundAsync(_gradingQueue, planItem, answerSnapshot, timeSpentSec, answeredAt, isAutoSubmit);

			// The index advances before grading finishes; the background work relies only on the
			// captured planItem and snapshot, never on _currentItemIndex.
			_currentItemIndex++;

			if (_currentItemIndex < _plan.Count)
			{
				ShowCurrentItem();
			}
			else
			{
				await CompleteReadingAsync();
			}
		}

		/// <summary>
		/// 문항 하나의 채점+로그를 백그라운드로 처리 (호출 시점의 문항 정보 기준)
		/// </summary>
		private async Task GradeInBackgroundAsync(Task previous, LevelTestReadingPlanItem planItem, string answerSnapshot, int timeSpentSec, string answeredAt, bool isAutoSubmit)
		{
			// A failure in an earlier item is caught inside that item's task, so awaiting it here
			// does not stop later items from being graded.
			await previous; // 이전 문항 채점·로그가 끝난 뒤 시작 (쓰기 겹침/순서 방지)

			if (_session == null) return;

			try
			{
				var grade = await _sessionService.GradeReadingAnswerAsync(planItem.Item, answerSnapshot);

				_session.Logs.Add(new LevelTestLogEntry
				{
					SubmissionId  = _session.SubmissionId,
					Phase         = "READING",
					Level         = planItem.Level,
					BatchNo       = (int)planItem.Tier,
					QuestionId    = planItem.Item.ReadingId,
					StudentAnswer = answerSnapshot,
					IsCorrect     = grade,
					TimeSpentSec  = timeSpentSec,
					AnsweredAt    = answeredAt,
				});

				await _dataDb.InsertLevelTestLogAsync(
					_session.SubmissionId,
					"READING",
					planItem.Level,
					(int)planItem.Tier,
					planItem.Item.ReadingId,
					answerSnapshot,
					grade,
					timeSpentSec);
			}
			catch (Exception ex)
			{
				AppLog.Warn($"[LevelTestReadingVM] bg-grading FAILED — readingId={planItem.Item.ReadingId} (줄은 계속 진행)", ex);
			}
		}

		/// <summary>
		/// 채점 큐가 모두 끝났는지 기다리기 위한 Task
		/// </summary>
		public Task WaitForPendingGradingsAsync() => _gradingQueue;

		private async Task CompleteReadingAsync()
		{
			if (_session == null) return;

			StopCountdown();

			// The saved level depends only on _centerBand; pending gradings are not awaited before
			// saving, so callers needing all logs should await WaitForPendingGradingsAsync.
			var finalLevel = LevelTestSessionService.ReadingCenterLevel(_centerBand);

			// 최종 수준을 DB에 저장한 뒤 결과 화면으로 넘어간다
			_session.ReadingFinalLevel = finalLevel;
			await _dataDb.UpdateLevelTestSubmissionReadingFinalLevelAsync(_session.SubmissionId, finalLevel);

			OnReadingCompleted?.Invoke();
		}
	}
}
