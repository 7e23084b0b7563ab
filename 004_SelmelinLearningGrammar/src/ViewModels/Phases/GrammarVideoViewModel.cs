/*
 * Backs the lecture video step of a grammar unit. It shows the unit title and fetches a signed CDN
 * URL for a fixed video key, which the view binds through VideoUrl. NextCommand only forwards to
 * OnNextRequested, which the host sets.
 */
using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Selmelin.Learning.Grammar.ViewModels.Phases
{
    public class GrammarVideoViewModel : BaseViewModel
    {
        private readonly GrammarUnit       _unit;
        private readonly ICdnService        _cdnService;

        // ── Callbacks ─────────────────────────────────────────────
        public Action? OnNextRequested { get; set; }

        // ── Properties ────────────────────────────────────────────
        private string _unitName = "";
        public string UnitName
        {
            get => _unitName;
            set => SetProperty(ref _unitName, value);
        }

        private string _videoUrl = "";
        public string VideoUrl
        {
            get => _videoUrl;
            set => SetProperty(ref _videoUrl, value);
        }

        // ── Commands ──────────────────────────────────────────────
        public ICommand NextCommand => new RelayCommand(() =>
        {
            OnNextRequested?.Invoke();
            return Task.CompletedTask;
        });

        // ── Constructor ───────────────────────────────────────────
        public GrammarVideoViewModel(
            GrammarUnit unit,
            ICdnService cdnService)
        {
            _unit       = unit;
            _cdnService = cdnService;

            UnitName = unit.UnitTitle;

            // The load starts without being awaited, so construction returns at once and VideoUrl
            // is set when the request completes. An exception in it goes unobserved and leaves
            // VideoUrl empty.
            _ = LoadVideoUrlAsync();
        }


        // ── Video URL 로딩 ────────────────────────────────────────
        private async Task LoadVideoUrlAsync()
        {
            string key = "videos/grammar/SG_S1001.mp4";
            VideoUrl = await _cdnService.GetSignedUrlAsync(key);
        }
    }
}
