/*
 * Runs the video step of a Writing unit. InitializeAsync turns the unit's stored video path into a
 * signed CDN URL while IsLoading is true. The view then plays VideoUrl and calls OnVideoEndedAsync
 * when playback ends. That sets IsVideoEnded, which reveals the Next button, and records step 3
 * progress and the step 2 pass. Replay and Next only forward to callbacks that the view or parent
 * assigns.
 */
using System;
using System.Windows;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Academy.Services.Network;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Writing.Phases
{
    /// <summary>
    /// Writing 2단계: 슬라이드쇼 동영상 재생 + 끝나면 다음 버튼만 표시
    /// </summary>
    public class WritingStep2_VideoViewModel : BaseViewModel
    {
        private readonly WritingUnit _unit;
        private readonly int _studentId;
        private readonly DataDatabaseService _dataDb;
        private readonly CdnService _cdn;

        public Action? OnNextRequested { get; set; }

        public WritingStep2_VideoViewModel(
            WritingUnit unit,
            int studentId,
            DataDatabaseService dataDb,
            CdnService cdn)
        {
            _unit = unit ?? throw new ArgumentNullException(nameof(unit));
            _studentId = studentId;
            _dataDb = dataDb ?? throw new ArgumentNullException(nameof(dataDb));
            _cdn = cdn ?? throw new ArgumentNullException(nameof(cdn));
        }

        public string UnitTitle => _unit.UnitTitle;

        private string? _videoUrl;
        public string? VideoUrl
        {
            get => _videoUrl;
            private set => SetProperty(ref _videoUrl, value);
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        private bool _isVideoEnded;
        public bool IsVideoEnded
        {
            get => _isVideoEnded;
            private set => SetProperty(ref _isVideoEnded, value);
        }

        public async Task InitializeAsync()
        {
            // The finally block clears IsLoading even if loading throws.
            IsLoading = true;
            try
            {
                await LoadVideoUrlAsync();
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task LoadVideoUrlAsync()
        {
            // Without a stored path no CDN call is made and VideoUrl stays null.
            if (string.IsNullOrWhiteSpace(_unit.VideoUrl))
            {
                VideoUrl = null;
                return;
            }
            try
            {
                VideoUrl = await _cdn.GetSignedUrlAsync(_unit.VideoUrl);
            }
            catch (Exception ex)
            {
                // 예외 발생 시 UI 창으로 상세 에러 내용 송출
                MessageBox.Show($"LoadVideoUrl 예외!\n타입: {ex.GetType().Name}\n메시지: {ex.Message}\n\nInner: {ex.InnerException?.Message ?? "(없음)"}");
                // Errors are shown to the user and swallowed, so InitializeAsync still completes
                // and VideoUrl is null.
                VideoUrl = null;
            }
        }

        /// <summary>동영상 재생이 끝났을 때 호출 → 진도/합격 저장 후 다음 버튼 표시</summary>
        public async Task OnVideoEndedAsync()
        {
            // Set before the saves so the Next button appears even if they fail.
            IsVideoEnded = true;
            try
            {
                // Progress moves on to step 3 with word 0, and step 2 is then recorded as passed.
                await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId, 3, 0);
                await _dataDb.UpsertWritingStepPassedAsync(_studentId, _unit.CourseId, _unit.UnitId, 2);
            }
            catch (Exception)
            {
                // 저장 실패해도 다음 버튼은 표시
            }
        }


        /// <summary>
        /// Playback is restarted by whoever subscribes to this. IsVideoEnded is not reset, so the
        /// Next button stays visible during a replay.
        /// </summary>
        public Action? ReplayVideoRequested { get; set; }

        public void OnReplayClicked()
        {
            ReplayVideoRequested?.Invoke();
        }

        public void OnNextClicked()
        {
            // Does nothing if no handler is set.
            OnNextRequested?.Invoke();
        }
    }
}
