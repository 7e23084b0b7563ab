/*
 * Collects a student's name, four survey choices and optional reference info through a seven-step
 * wizard, then builds a LevelTestSession from them. Step decides which question, option list and
 * progress-bar state the view shows, and every change to it raises notifications for all of those
 * derived properties. Picking an option stores its Value in the matching Selected* property, which
 * marks that option as selected, and then a 260 ms timer moves the wizard forward one step.
 * StartAsync maps the answers to a word start level, reads the academy code and a count of
 * existing submission codes to build a unique submission code, fills Session and only then invokes
 * OnStartRequested.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

using Selmelin.Learning.LevelTest.Services;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.LevelTest.ViewModels.Phases
{
	/// <summary>
	/// 설문지 선택지 항목 하나 (1년 이하, 중, 3년 이상 등)
	/// </summary>
	public class LevelTestSurveyOption : BaseViewModel
	{
		private bool _isSelected;

		/// <summary>
		/// 사용자에게 보이는 문구
		/// </summary>
		public string Label { get; }

		/// <summary>
		/// LevelTestSession 에 저장되는 값
		/// </summary>
		public string Value { get; }

		/// <summary>
		/// Set only by SyncSelection, so the highlight follows the Selected* value rather than the
		/// click itself.
		/// </summary>
		public bool IsSelected
		{
			get => _isSelected;
			set => SetProperty(ref _isSelected, value);
		}

		/// <summary>
		/// <paramref name="value"/> 생략 시 <paramref name="label"/> 과 같은 값으로 저장
		/// </summary>
		public LevelTestSurveyOption(string label, string? value = null)
		{
			Label = label;
			// Every option in this class is built from a label alone, so the stored values are the
			// same strings as the labels shown.
			Value = value ?? label;
		}
	}

	/// <summary>
	/// 수준 평가 시작 화면 ViewModel — 학생 정보 + 간단 설문 입력
	/// </summary>
	public class LevelTestSessionStartViewModel : BaseViewModel
	{
		private readonly DataDatabaseService _dataDb;

		/// <summary>
		/// 「시작하기」 확정(학원 코드 조회와 세션 생성까지 끝난 시점) — 실제 화면 전환은 호출자가 맡는다
		/// </summary>
		public Action? OnStartRequested { get; set; }

		/// <summary>
		/// 시작하기 확정 시 채워지는 세션 값(호출자가 세션 객체로 이어받는다)
		/// </summary>
		public LevelTestSession? Session { get; private set; }

		private string _studentName = string.Empty;
		/// <summary>
		/// These stay null until picked; CanStart and LabelOf test them with IsNullOrEmpty, so null
		/// counts as not chosen.
		/// </summary>
		private string _selectedGrade;
		private string _selectedStudyPeriod;
		private string _selectedSelfLevel;
		private string _selectedGrammarPeriod;
		private string _prevAcademy = string.Empty;
		private string _prevClass = string.Empty;
		private string _friendName = string.Empty;

		/// <summary>
		/// One option per SchoolGrade label, with the label also used as the stored value.
		/// </summary>
		public ObservableCollection<LevelTestSurveyOption> Grades { get; } = new(
			SchoolGrade.Labels.Select(g => new LevelTestSurveyOption(g)));

		public ObservableCollection<LevelTestSurveyOption> StudyPeriods { get; } =
		[
			new("1년 이하"),
			new("1년 초과 ~ 2년 이하"),
			new("2년 초과 ~ 3년 이하"),
			new("3년 초과 이상"),
		];

		public ObservableCollection<LevelTestSurveyOption> SelfLevels { get; } =
		[
			new("상"),
			new("중"),
			new("하"),
		];

		public ObservableCollection<LevelTestSurveyOption> GrammarPeriods { get; } =
		[
			new("없음"),
			new("1년"),
			new("2년"),
			new("3년 이상"),
		];

		public string StudentName
		{
			get => _studentName;
			set
			{
				SetProperty(ref _studentName, value);
				OnPropertyChanged(nameof(CanStart));
				// Step 1's Next depends only on the name, so NextCommand must be re-queried
				// whenever the name changes.
				OnPropertyChanged(nameof(CanGoNext));
				OnPropertyChanged(nameof(SummaryName));
				StartCommand?.RaiseCanExecuteChanged();
				NextCommand?.RaiseCanExecuteChanged();
			}
		}

		public string SelectedGrade
		{
			get => _selectedGrade;
			set
			{
				SetProperty(ref _selectedGrade, value);
				// Runs even when the value is unchanged, so picking the same option again keeps
				// the highlight correct and still restarts the advance timer.
				SyncSelection(Grades, value);
				OnPropertyChanged(nameof(CanStart));
				OnPropertyChanged(nameof(SummaryGrade));
				StartCommand?.RaiseCanExecuteChanged();
			}
		}

		public string SelectedStudyPeriod
		{
			get => _selectedStudyPeriod;
			set
			{
				SetProperty(ref _selectedStudyPeriod, value);
				SyncSelection(StudyPeriods, value);
				OnPropertyChanged(nameof(CanStart));
				OnPropertyChanged(nameof(SummaryStudyPeriod));
				StartCommand?.RaiseCanExecuteChanged();
			}
		}

		public string SelectedSelfLevel
		{
			get => _selectedSelfLevel;
			set
			{
				SetProperty(ref _selectedSelfLevel, value);
				SyncSelection(SelfLevels, value);
				OnPropertyChanged(nameof(CanStart));
				OnPropertyChanged(nameof(SummarySelfLevel));
				StartCommand?.RaiseCanExecuteChanged();
			}
		}

		public string SelectedGrammarPeriod
		{
			get => _selectedGrammarPeriod;
			set
			{
				SetProperty(ref _selectedGrammarPeriod, value);
				SyncSelection(GrammarPeriods, value);
				OnPropertyChanged(nameof(CanStart));
				OnPropertyChanged(nameof(SummaryGrammarPeriod));
				StartCommand?.RaiseCanExecuteChanged();
			}
		}

		public string PrevAcademy
		{
			get => _prevAcademy;
			set
			{
				SetProperty(ref _prevAcademy, value);
				OnPropertyChanged(nameof(SummaryExtra));
			}
		}

		public string PrevClass
		{
			get => _prevClass;
			set
			{
				SetProperty(ref _prevClass, value);
				OnPropertyChanged(nameof(SummaryExtra));
			}
		}

		public string FriendName
		{
			get => _friendName;
			set
			{
				SetProperty(ref _friendName, value);
				OnPropertyChanged(nameof(SummaryExtra));
			}
		}

		/// <summary>
		/// Whitespace-only names fail here; PrevAcademy, PrevClass and FriendName are optional and
		/// are not checked.
		/// </summary>
		public bool CanStart =>
			!string.IsNullOrWhiteSpace(StudentName)
			&& !string.IsNullOrEmpty(SelectedGrade)
			&& !string.IsNullOrEmpty(SelectedStudyPeriod)
			&& !string.IsNullOrEmpty(SelectedSelfLevel)
			&& !string.IsNullOrEmpty(SelectedGrammarPeriod);

		/// <summary>
		/// 입력 단계 1=이름, 2~5=선택 단계, 6=참고 정보, 7=요약 화면
		/// </summary>
		private int _step = 1;

		public int Step
		{
			get => _step;
			private set
			{
				// Returns early so the long list of notifications and StepChanged fire only on a
				// real change.
				if (_step == value) return;
				SetProperty(ref _step, value);
				OnPropertyChanged(nameof(StepBadge));
				OnPropertyChanged(nameof(Kicker));
				OnPropertyChanged(nameof(QuestionText));
				OnPropertyChanged(nameof(HintText));
				OnPropertyChanged(nameof(IsQuestionStep));
				OnPropertyChanged(nameof(IsNameStep));
				OnPropertyChanged(nameof(IsChoiceStep));
				OnPropertyChanged(nameof(IsGradeStep));
				OnPropertyChanged(nameof(IsExtraStep));
				OnPropertyChanged(nameof(IsDoneStep));
				OnPropertyChanged(nameof(CanGoBack));
				OnPropertyChanged(nameof(CurrentOptions));
				OnPropertyChanged(nameof(Bar1Width));
				OnPropertyChanged(nameof(Bar2Width));
				OnPropertyChanged(nameof(Bar3Width));
				OnPropertyChanged(nameof(Bar4Width));
				OnPropertyChanged(nameof(Bar5Width));
				OnPropertyChanged(nameof(Bar6Width));
				OnPropertyChanged(nameof(Bar1On));
				OnPropertyChanged(nameof(Bar2On));
				OnPropertyChanged(nameof(Bar3On));
				OnPropertyChanged(nameof(Bar4On));
				OnPropertyChanged(nameof(Bar5On));
				OnPropertyChanged(nameof(Bar6On));
				BackCommand?.RaiseCanExecuteChanged();
				NextCommand?.RaiseCanExecuteChanged();
				// Raised last, so handlers already see the new Step and its refreshed bindings.
				StepChanged?.Invoke();
			}
		}

		/// <summary>
		/// 단계가 바뀌었음을 화면에 알리는 신호
		/// </summary>
		public event Action? StepChanged;

		/// <summary>
		/// Steps 1–6 are numbered questions and 7 is the summary; Step 3 gives "3 / 6" and Step 7
		/// gives "완료".
		/// </summary>
		public string StepBadge => Step <= 6 ? $"{Step} / 6" : "완료";
		public string Kicker => Step <= 6 ? $"STEP {Step} OF 6" : string.Empty;

		public string QuestionText => Step switch
		{
			1 => "이름을 알려주세요",
			2 => "지금 몇 학년인가요?",
			3 => "영어를 공부한 기간은 얼마나 되나요?",
			4 => "내가 생각하는 나의 영어 수준은?",
			5 => "문법을 얼마나 배웠나요?",
			6 => "참고할 정보가 있으면 알려주세요",
			_ => string.Empty,
		};

		public string HintText => Step switch
		{
			1 => "이름을 입력한 뒤 Enter 또는 다음 버튼을 눌러 주세요",
			6 => "선택 항목입니다 — 비워 두고 다음을 눌러도 됩니다",
			7 => "입력한 내용이 맞으면 시작하기를 눌러 주세요",
			_ => "선택하면 자동으로 다음 단계로 넘어갑니다",
		};

		public bool IsQuestionStep => Step <= 6;
		public bool IsNameStep => Step == 1;
		public bool IsChoiceStep => Step is >= 2 and <= 5;
		public bool IsGradeStep => Step == 2;
		public bool IsExtraStep => Step == 6;
		public bool IsDoneStep => Step == 7;

		public bool CanGoBack => Step > 1;

		/// <summary>
		/// Null on steps 1, 6 and 7, which have no option list.
		/// </summary>
		public ObservableCollection<LevelTestSurveyOption>? CurrentOptions => Step switch
		{
			2 => Grades,
			3 => StudyPeriods,
			4 => SelfLevels,
			5 => GrammarPeriods,
			_ => null,
		};

		/// <summary>
		/// The current step's bar is widened from 16 to 36, while BarNOn stays true for the current
		/// step and every earlier one. For example, at Step 4 bars 1–4 are on and only bar 4 is
		/// wide.
		/// </summary>
		public double Bar1Width => Step == 1 ? 36 : 16;
		public double Bar2Width => Step == 2 ? 36 : 16;
		public double Bar3Width => Step == 3 ? 36 : 16;
		public double Bar4Width => Step == 4 ? 36 : 16;
		public double Bar5Width => Step == 5 ? 36 : 16;
		public double Bar6Width => Step == 6 ? 36 : 16;

		public bool Bar1On => Step >= 1;
		public bool Bar2On => Step >= 2;
		public bool Bar3On => Step >= 3;
		public bool Bar4On => Step >= 4;
		public bool Bar5On => Step >= 5;
		public bool Bar6On => Step >= 6;

		public bool CanGoNext => !string.IsNullOrWhiteSpace(StudentName);

		public string SummaryName => string.IsNullOrWhiteSpace(StudentName) ? "-" : StudentName.Trim();
		public string SummaryGrade => LabelOf(Grades, SelectedGrade);
		public string SummaryStudyPeriod => LabelOf(StudyPeriods, SelectedStudyPeriod);
		public string SummarySelfLevel => LabelOf(SelfLevels, SelectedSelfLevel);
		public string SummaryGrammarPeriod => LabelOf(GrammarPeriods, SelectedGrammarPeriod);

		public string SummaryExtra
		{
			get
			{
				// Each part is trimmed and empty ones are dropped. For example, "A ", "" and "B"
				// give "A · B", and three empty parts give "-".
				var parts = new[] { PrevAcademy.Trim(), PrevClass.Trim(), FriendName.Trim() }
					.Where(p => p.Length > 0)
					.ToList();
				return parts.Count == 0 ? "-" : string.Join(" · ", parts);
			}
		}

		public RelayCommand StartCommand { get; }
		public RelayCommand NextCommand { get; }
		public RelayCommand BackCommand { get; }
		public RelayCommand<LevelTestSurveyOption> PickCommand { get; }

		public Action? OnExitRequested { get; set; }
		public RelayCommand ExitCommand { get; }

		public LevelTestSessionStartViewModel(DataDatabaseService dataDb)
		{
			_dataDb = dataDb;

			// Works as a one-shot timer: each tick stops it before advancing, and Step is capped
			// at 7.
			_advanceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
			_advanceTimer.Tick += (_, _) =>
			{
				_advanceTimer.Stop();
				if (Step < 7)
				{
					Step++;
				}
			};

			ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
			StartCommand = new RelayCommand(StartAsync, () => CanStart);
			// Manual Next is active only on step 1 with a name, or on step 6. Steps 2–5 move
			// forward through the pick timer instead.
			NextCommand = new RelayCommand(() =>
			{
				// Cancels a pending auto-advance so it cannot add a second step after this manual
				// move.
				StopAdvanceTimer();
				if (Step == 1 && CanGoNext)
				{
					Step = 2;
				}
				else if (Step == 6)
				{
					Step = 7;
				}
			}, () => (Step == 1 && CanGoNext) || Step == 6);
			BackCommand = new RelayCommand(() =>
			{
				// Without this, a pick made just before Back would tick afterwards and undo the
				// Back.
				StopAdvanceTimer();
				if (Step > 1)
				{
					Step--;
				}
			}, () => Step > 1);
			// Null options and steps other than 2–5 return before the timer is touched, so no
			// advance is scheduled for them.
			PickCommand = new RelayCommand<LevelTestSurveyOption>(option =>
			{
				if (option == null)
				{
					return;
				}
				switch (Step)
				{
					case 2:
						SelectedGrade = option.Value;
						break;
					case 3:
						SelectedStudyPeriod = option.Value;
						break;
					case 4:
						SelectedSelfLevel = option.Value;
						break;
					case 5:
						SelectedGrammarPeriod = option.Value;
						break;
					default:
						return;
				}
				// Stopping before starting restarts the 260 ms delay, so several quick picks
				// advance only once, counted from the last click.
				_advanceTimer.Stop();
				_advanceTimer.Start();
			});
		}

		private readonly DispatcherTimer _advanceTimer;

		/// <summary>
		/// 보기 클릭 직후 예약된 자동 다음 단계 이동을 취소
		/// </summary>
		public void StopAdvanceTimer()
		{
			_advanceTimer.Stop();
		}

		/// <summary>
		/// Keeps every option whose Value matches selected and clears all others, so only one
		/// option in a list shows as chosen.
		/// </summary>
		private static void SyncSelection(ObservableCollection<LevelTestSurveyOption> options, string value)
		{
			foreach (var option in options)
			{
				option.IsSelected = option.Value == value;
			}
		}

		/// <summary>
		/// Gives "-" when nothing is chosen, and returns the raw value if no option has that Value.
		/// </summary>
		private static string LabelOf(ObservableCollection<LevelTestSurveyOption> options, string value)
		{
			if (string.IsNullOrEmpty(value)) return @"-";
			foreach (var option in options)
			{
				if (option.Value == value) return option.Label;
			}
			return value;
		}

		private async Task StartAsync()
		{
			// Stops any pending step change while the asynchronous start is running.
			StopAdvanceTimer();

			var startLevel = LevelTestSessionService.MapWordStartLevel(
				SelectedGrade, SelectedStudyPeriod, SelectedSelfLevel);

			// The academy code is read first because the sequence query is scoped to it.
			var academyCode = await _dataDb.GetAcademyCodeAsync();

			// 수험 번호: 날짜(yyMMdd)-학생이름, 같은 번호가 이미 있으면 뒤에 -N
			var today = AppClock.Now.ToString("yyMMdd");
			var trimmedName = StudentName.Trim();
			var basePrefix = $"{today}-{trimmedName}";
			// The count of codes already using this prefix decides the suffix. With 0 the bare
			// prefix is used; with 2 the code becomes prefix + "-3".
			var existingCount = await _dataDb.GetLevelTestSubmissionSequenceAsync(academyCode, basePrefix);
			var submissionCode = existingCount == 0
				? basePrefix
				: $"{basePrefix}-{existingCount + 1}";

			Session = new LevelTestSession
			{
				AcademyCode    = academyCode,
				SubmissionCode = submissionCode,
				StudentName    = StudentName.Trim(),
				Grade          = SelectedGrade,
				StudyPeriod    = SelectedStudyPeriod,
				SelfLevel      = SelectedSelfLevel,
				GrammarPeriod  = SelectedGrammarPeriod,
				PrevAcademy    = PrevAcademy.Trim(),
				PrevClass      = PrevClass.Trim(),
				FriendName     = FriendName.Trim(),
				StartLevel     = startLevel,
				StartedAt      = AppClock.Now.ToString("o"),
			};

			// Session is assigned before this call so the caller can read it inside the callback.
			OnStartRequested?.Invoke();
		}

		/// <summary>
		/// Nothing is loaded here; the method returns an already-completed task.
		/// </summary>
		public Task InitializeAsync()
		{
			return Task.CompletedTask;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Stops the advance timer so a pending tick cannot change Step after disposal.
				StopAdvanceTimer();
			}
			base.Dispose(disposing);
		}
	}
}
