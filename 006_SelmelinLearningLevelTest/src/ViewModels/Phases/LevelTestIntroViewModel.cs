using System;
using System.Collections.Generic;
using System.Linq;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.LevelTest.ViewModels.Phases
{
	/// <summary>
	/// 단계별 진행 카드 하나
	/// </summary>
	public class LevelTestIntroStep
	{
		public string Number { get; set; } = string.Empty;
		public bool IsDone { get; set; }
		public bool IsCurrent { get; set; }
		public bool IsLast { get; set; }
	}

	/// <summary>
	/// 수준 평가 영역(단어·문법·독해) 시작 전 안내 화면 ViewModel <br/>
	/// 영역 제목과 진행 단계 카드를 보여 주고, OK 버튼으로 시작한다
	/// </summary>
	public class LevelTestIntroViewModel : BaseViewModel
	{
		/// <summary>
		/// 시험 영역 순서 (앞으로 늘리려면 이 리스트에만 추가하면 된다)
		/// </summary>
		private static readonly (string BigTitle, string KoreanTitle)[] Areas =
		[
			(BigTitle: "VOCABULARY", KoreanTitle: "단어 시험"),
			(BigTitle: "GRAMMAR",    KoreanTitle: "문법 시험"),
			(BigTitle: "READING",    KoreanTitle: "독해 시험"),
		];

		private string _bigTitle = string.Empty;
		private string _koreanTitle = string.Empty;
		private List<LevelTestIntroStep> _steps = [];
		private int _areaIndex;

		/// <summary>
		/// OK 버튼으로 시작 확정(문제화면으로 이동)
		/// </summary>
		public Action? OnStartRequested { get; set; }

		/// <summary>
		/// 홈(대시보드)으로 돌아가기
		/// </summary>
		public Action? OnExitRequested { get; set; }

		/// <summary>
		/// 지금 보여주는 안내가 몇 번째 영역인지 (0=단어, 1=문법, 2=독해)
		/// </summary>
		public int AreaIndex => _areaIndex;

		/// <summary>
		/// 시험 영역 이름 (흰색 큰 글자) — 예: "READING"
		/// </summary>
		public string BigTitle
		{
			get => _bigTitle;
			private set => SetProperty(ref _bigTitle, value);
		}

		/// <summary>
		/// 시험 영역 한글 이름 (파란색 글자) — 예: "독해 시험"
		/// </summary>
		public string KoreanTitle
		{
			get => _koreanTitle;
			private set => SetProperty(ref _koreanTitle, value);
		}

		/// <summary>
		/// 전체 진행 단계 카드 리스트 (영역마다 한 칸 — 지난 영역은 완료, 현재 영역은 강조)
		/// </summary>
		public List<LevelTestIntroStep> Steps
		{
			get => _steps;
			private set => SetProperty(ref _steps, value);
		}

		public RelayCommand StartCommand { get; }
		public RelayCommand ExitCommand { get; }

		public LevelTestIntroViewModel()
		{
			StartCommand = new RelayCommand(Start);
			ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
		}

		/// <summary>
		/// 최초 진입 시 호출. 0=단어, 1=문법, 2=독해 영역 안내
		/// </summary>
		public void Initialize(int areaIndex)
		{
			// Out-of-range indexes are clamped rather than rejected, so -1 shows the vocabulary
			// intro and 5 shows the reading intro; an empty Areas array would make Math.Clamp
			// throw because the max would be -1.
			_areaIndex = Math.Clamp(areaIndex, 0, Areas.Length - 1);

			var area = Areas[_areaIndex];
			BigTitle    = area.BigTitle;
			KoreanTitle = area.KoreanTitle;
			// Steps is rebuilt as a new list on every call so SetProperty sees a different
			// reference and raises change; mutating the old list in place would not notify the
			// view.
			Steps = Enumerable.Range(0, Areas.Length)
				.Select(n => new LevelTestIntroStep
				{
					Number    = (n + 1).ToString(),
					IsCurrent = n == _areaIndex,
					IsDone    = n <  _areaIndex,
					IsLast    = n == Areas.Length - 1,
				})
				.ToList();
		}

		/// <summary>
		/// Start only raises the callback; moving to the question screen is left to whoever set
		/// OnStartRequested.
		/// </summary>
		private void Start()
		{
			OnStartRequested?.Invoke();
		}
	}
}
