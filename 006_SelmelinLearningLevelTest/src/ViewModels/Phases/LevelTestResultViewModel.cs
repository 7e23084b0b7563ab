using System;

using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.LevelTest.ViewModels.Phases
{
	/// <summary>
	/// 수준 평가 종료 화면 ViewModel — 「수고했어요」 안내와
	/// 「로그인 화면으로 돌아가기」 버튼만 처리한다. 결과는 선생님이 확인한 뒤 알려 준다
	/// </summary>
	public class LevelTestResultViewModel : BaseViewModel
	{
		/// <summary>
		/// 「로그인 화면으로 돌아가기」 버튼 클릭 시 호출
		/// </summary>
		public Action? OnReturnRequested { get; set; }

		/// <summary>
		/// 학생 이름 — 마무리 문구에 쓰인다
		/// </summary>
		public string StudentName
		{
			get => _studentName;
			set
			{
				// Headline is computed from StudentName, so it must be re-announced whenever the
				// name changes.
				SetProperty(ref _studentName, value);
				OnPropertyChanged(nameof(Headline));
			}
		}

		private string _studentName = string.Empty;

		/// <summary>
		/// 마무리 문구 — 학생 이름이 있으면 「수고하셨습니다, N님!」, 없으면 「수고하셨습니다!」
		/// </summary>
		public string Headline
			=> string.IsNullOrWhiteSpace(StudentName) ? "수고하셨습니다!" : "수고하셨습니다, " + StudentName.Trim() + "님!";

		public string NoteLine1 => "결과는 선생님이 확인한 후 알려드릴 거예요";
		public string NoteLine2 => "오늘은 여기까지예요. 편하게 자리에서 일어나셔도 좋아요.";

		/// <summary>
		/// 화면 맨 아래의 돌아가기 버튼
		/// </summary>
		public RelayCommand ReturnToLoginCommand { get; }

		public LevelTestResultViewModel()
		{
			ReturnToLoginCommand = new RelayCommand(OnReturnToLoginClicked);
		}

		private void OnReturnToLoginClicked()
		{
			OnReturnRequested?.Invoke();
		}
	}
}
