using Selmelin.WPF.Common.ViewModels.Base;
using System;

namespace Selmelin.WPF.Academy.ViewModels.Academy.LevelTest
{
    /// <summary>
    /// The closing screen. It shows a fixed message and only raises OnReturnRequested.
    /// </summary>
    public class LevelTestResultViewModel : BaseViewModel
    {
        // =========================
        // View 전환 통지용
        // =========================

        /// <summary>
        /// "로그인으로 돌아가기" 클릭 시 발생한다.
        /// </summary>
        public Action OnReturnRequested { get; set; }

        // =========================
        // UI 바인딩 프로퍼티
        // =========================

        /// <summary>
        /// 완료 화면에 표시되는 고정 메시지
        /// </summary>
        public string Message => "수고하셨습니다.\n결과는 선생님이 확인 후 연락드립니다.";

        // =========================
        // 커맨드
        // =========================

        public RelayCommand ReturnToLoginCommand { get; }

        // =========================
        // 생성자
        // =========================

        public LevelTestResultViewModel()
        {
            // No canExecute condition is passed, so the command is not tied to any state here.
            ReturnToLoginCommand = new RelayCommand(OnReturnToLoginClicked, null);
        }
        private void OnReturnToLoginClicked()
        {
            OnReturnRequested?.Invoke();
        }
    }
}
