/*
 * Shows a unit's video. InitializeAsync turns the unit's stored video path into a signed URL
 * through the CDN service while IsLoading is true. VideoUrl stays null when the path is blank or
 * the lookup fails. When the view reports the end of the video, IsVideoEnded is set and progress
 * is saved as step 3 with 0. Replay and next clicks are passed on through the two callbacks.
 */
using System;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Writing.ViewModels.Phases
{
    public class WritingStep2_VideoViewModel : BaseViewModel
    {
        private readonly WritingUnit _unit;
        private readonly int _studentId;
        private readonly DataDatabaseService _dataDb;
        private readonly ICdnService _cdn;

        private string _videoUrl;
        private bool _isLoading;
        private bool _isVideoEnded;

        public Action OnNextRequested { get; set; }
        public Action ReplayVideoRequested { get; set; }

        public WritingStep2_VideoViewModel(WritingUnit unit, int studentId, DataDatabaseService dataDb, ICdnService cdn)
        {
            _unit = unit ?? throw new ArgumentNullException(nameof(unit));
            _studentId = studentId;
            _dataDb = dataDb ?? throw new ArgumentNullException(nameof(dataDb));
            _cdn = cdn ?? throw new ArgumentNullException(nameof(cdn));
        }

        public string UnitTitle => _unit.UnitTitle;
        public string VideoUrl { get => _videoUrl; private set => SetProperty(ref _videoUrl, value); }
        public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }
        public bool IsVideoEnded { get => _isVideoEnded; private set => SetProperty(ref _isVideoEnded, value); }

        public async Task InitializeAsync()
        {
            IsLoading = true;
            // The finally clears IsLoading on every exit, including an exception thrown before the
            // inner catch.
            try { await LoadVideoUrlAsync(); }
            finally { IsLoading = false; }
        }

        private async Task LoadVideoUrlAsync()
        {
            // A blank path skips the CDN call entirely and leaves no video URL.
            if (string.IsNullOrWhiteSpace(_unit.VideoUrl)) { VideoUrl = null; return; }
            try 
            { 
                VideoUrl = await _cdn.GetSignedUrlAsync(_unit.VideoUrl); 
            }
            catch (Exception ex) 
            { 
                MessageBox.Show($"LoadVideoUrl 예외!\n타입: {ex.GetType().Name}\n메시지: {ex.Message}\n\nInner: {ex.InnerException?.Message ?? "(없음)"}");
                AppLog.Warn("[WritingStep2] Signed URL 변환 실패", ex); 
                VideoUrl = null; 
            }
        }

        public async Task OnVideoEndedAsync()
        {
            // IsVideoEnded is set before the save, so the view updates even if the save fails; a
            // failure is only logged.
            IsVideoEnded = true;
            try { await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId, 3, 0); }
            catch (Exception ex) { AppLog.Warn("[ERROR] WritingStep2 진도 저장 실패", ex); }
        }

        /// <summary>
        /// Both handlers do nothing when no callback has been assigned.
        /// </summary>
        public void OnReplayClicked() => ReplayVideoRequested?.Invoke();
        public void OnNextClicked() => OnNextRequested?.Invoke();
    }
}
