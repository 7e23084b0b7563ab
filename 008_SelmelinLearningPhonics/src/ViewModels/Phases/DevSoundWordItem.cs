using System.Collections.Generic;
using System.ComponentModel;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.Learning.Phonics.Services;

namespace Selmelin.Learning.Phonics.ViewModels.Phases
{
    // IPA 소리 덩어리 표시용
    public class DevSoundGroup
    {
        public string Text { get; init; } = "";   // IPA 덩어리 스펠링 그대로 표시
        public bool IsVowel { get; init; }        // 모음 덩어리는 내부 색
    }

    // 스펠링 탐지 결과를 UI 리스트에 바인딩 - Status·IsWarn 변경 알림용 INPC 사용
    // Measured - 분석 원본
    // IsWarn - 확인이 필요한 단어 표시
    public class DevSoundWordItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Word, FileName, Source and Groups are init-only and stay fixed after the item is built.
        /// </summary>
        public string Word { get; init; } = "";
        public string FileName { get; init; } = "";
        public string Source { get; init; } = "";
        public List<DevSoundGroup> Groups { get; init; } = new();
        /// <summary>
        /// Measured raises no change notification, so a bound view doesn't see it update.
        /// </summary>
        public PhonicsSoundOnsetDetector.OnsetResult? Measured { get; set; }   // 분석 원본, 비어 있으면 분석 전
        private string _status = "";
        /// <summary>
        /// Status and IsWarn notify on every set, even when the value doesn't change.
        /// </summary>
        public string Status    { get => _status;  set { _status  = value; Raise(nameof(Status)); } }
        private bool _isWarn;
        public bool IsWarn      { get => _isWarn;  set { _isWarn  = value; Raise(nameof(IsWarn)); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
