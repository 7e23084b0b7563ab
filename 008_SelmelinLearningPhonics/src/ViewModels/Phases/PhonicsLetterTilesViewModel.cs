/*
 * Runs the letter-tile phonics step. SetStepAsync picks a fixed tile layout from the study type,
 * flattens its rows into Tiles, resets the done count and starts background preloading of each
 * distinct letter sound. TileClickCommand plays one tile's sound at a time, marks the tile done
 * the first time it is pressed, and once every tile is done waits briefly and raises OnCompleted.
 * Tiles can be pressed in any order, and a single cancellation source, cancelled in Dispose, ends
 * both preloading and any click in progress.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases
{
    /// <summary>
    /// 글자 타일 음운 학습의 ViewModel.
    /// 글자 타일을 배치하고, 누르면 글자 소리가 나오며 완료 표시가 된다.
    /// 순서 없이 아무 타일이나 누를 수 있고, 전부 누르면 완료를 알린다.
    /// </summary>
    public class PhonicsLetterTilesViewModel : BaseViewModel
    {
        // 기본 타일 폭
        private const double TileSize = 230;
        // 보조 표기가 있는 타일 폭
        private const double WideTileWidth = 345;

        // 모든 글자를 다 누른 뒤 완료를 알리기까지의 시간 —
        // 마지막 소리 재생이 끝난 바로 다음에 넘어가지 않도록 한다.
        private const int PauseAfterAllMs = 800;

        private readonly IAudioCache _audioCache;
        private readonly IAudioPlayer _audioPlayer;
        private readonly LogService _log;

        /// <summary>
        /// Its token is shared by sound preloading and tile clicks; cancelling it in Dispose ends
        /// both.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private string _direction = "";
        private string _progressText = "";
        private string _counterText = "";
        /// <summary>
        /// Counts distinct tiles, because only a tile not yet IsDone increments it; replaying a
        /// tile never adds to it.
        /// </summary>
        private int _doneCount;
        /// <summary>
        /// Blocks a second click while a sound plays; such clicks are dropped, not queued.
        /// </summary>
        private bool _isPlaying;
        private List<PhonicsLetterTile> _tiles = new();
        private List<PhonicsLetterTileRow> _rows = new();
        private int _progressNo;
        private int _progressTotal;

        /// <summary>모든 글자를 누르면 알린다.</summary>
        public Action? OnCompleted { get; set; }
        public Action? OnExitRequested { get; set; }

        public RelayCommand ExitCommand { get; }
        public RelayCommand<PhonicsLetterTile> TileClickCommand { get; }

        public PhonicsLetterTilesViewModel(
            IAudioCache audioCache,
            IAudioPlayer audioPlayer,
            LogService log)
        {
            _audioCache = audioCache;
            _audioPlayer = audioPlayer;
            _log = log;

            ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
            // Fire-and-forget; OnTileClickedAsync catches its own failures.
            TileClickCommand = new RelayCommand<PhonicsLetterTile>(tile => { _ = OnTileClickedAsync(tile); });
        }

        /// <summary>
        /// Does no asynchronous work; the completed task is returned once the preload loop has been
        /// started.
        /// </summary>
        public Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
        {
            Direction = string.IsNullOrWhiteSpace(step.Direction)
                ? "글자를 클릭하고 소리를 따라하세요."
                : step.Direction;
            ProgressText = $"{stepNo} / {totalSteps}";
            ProgressNo = stepNo;
            ProgressTotal = totalSteps;

            // 학습 유형에 맞는 타일 배치를 만든다.
            Rows = BuildRows(step.StudyType);
            // Tiles holds the same objects as Rows, so IsDone set through a click also shows in
            // the row layout.
            Tiles = Rows.SelectMany(r => r.Tiles).ToList();
            // BuildRows makes new tile objects, so every tile starts not done and the count starts
            // at zero.
            _doneCount = 0;
            CounterText = $"0 / {Tiles.Count}";

            // 글자 소리를 미리 받아 둔다 — 누르면 바로 소리가 나도록.
            var ct = _cts.Token;
            // Distinct makes "ee" and "ea", which share "ee_e", preload only once.
            var keys = Tiles.Select(t => t.SoundKey).Distinct().ToList();
            _ = Task.Run(async () =>
            {
                foreach (var key in keys)
                {
                    if (ct.IsCancellationRequested) return;
                    await _audioCache.PreloadAsync(PhonicsMediaPaths.LetterSound(key), ct);
                }
            }, ct);

            return Task.CompletedTask;
        }

        /// <summary>
        /// 학습 유형에 맞는 타일 배치를 만든다. 그 밖의 유형은 기본 모음 배치다.
        /// </summary>
        private static List<PhonicsLetterTileRow> BuildRows(string studyType)
        {
            // Matching is exact and case-sensitive: "phonicsRotation1V2" gives vowels with keys
            // "a_e" to "u_e", "phonicsRotation1V3e" two vowel tiles, "phonicsRotation1V4" nine
            // consonant tiles, and any other value the plain vowel keys.
            switch (studyType)
            {
                case "phonicsRotation1V2":
                    return VowelRows("_e");
                case "phonicsRotation1V3e":
                    var charRows = new List<PhonicsLetterTileRow>();
                    charRows.Add(Row(
                        Tile("ee", "ee_e", vowel: true),
                        Tile("ea", "ee_e", vowel: true)));
                    return charRows;
                case "phonicsRotation1V4":
                    var consRows = new List<PhonicsLetterTileRow>();
                    consRows.Add(Row(new[]
                    {
                        Tile("sh", "sh"), Tile("ch", "ch"), Tile("th", "ths", sub: "/θ/"), Tile("th", "thd", sub: "/ð/"),
                    }));
                    consRows.Add(Row(new[]
                    {
                        Tile("ng", "ng"), Tile("wh", "wh"), Tile("ck", "ck"), Tile("kn", "kn"), Tile("mb", "mb"),
                    }));
                    return consRows;
            }

            return VowelRows("");
        }

        /// <summary>
        /// Five vowel tiles in two rows of three and two; the suffix changes only the sound key,
        /// not the displayed letter.
        /// </summary>
        private static List<PhonicsLetterTileRow> VowelRows(string suffix) => new()
        {
            Row(Tile("a", "a" + suffix, vowel: true), Tile("e", "e" + suffix, vowel: true), Tile("i", "i" + suffix, vowel: true)),
            Row(Tile("o", "o" + suffix, vowel: true), Tile("u", "u" + suffix, vowel: true)),
        };

        private static PhonicsLetterTileRow Row(params PhonicsLetterTile[] tiles) => new()
        {
            Tiles = tiles.ToList(),
        };

        /// <summary>
        /// For example, "th" with "/θ/" is 345 wide with glyph 130, "sh" is 230 wide with glyph
        /// 130, and "a" is 230 wide with glyph 160.
        /// </summary>
        private static PhonicsLetterTile Tile(string text, string soundKey, bool vowel = false, string sub = "") => new()
        {
            Text = text,
            SubText = sub,
            SoundKey = soundKey,
            IsVowel = vowel,
            TileWidth = sub.Length > 0 ? WideTileWidth : TileSize,
            GlyphSize = text.Length >= 2 ? 130 : 160,
        };

        // ========== 클릭 ==========

        private async Task OnTileClickedAsync(PhonicsLetterTile? tile)
        {
            // _isPlaying is set before the first await, so a click arriving while a sound still
            // plays returns here.
            if (tile == null || _isPlaying) return;

            _isPlaying = true;
            var ct = _cts.Token;
            try
            {
                _log.Info($"[PhonicsLetterTiles] 타일 클릭 — {tile.Text} ({tile.SoundKey}) " +
                          $"— 완료 {_doneCount}/{Tiles.Count}");

                tile.IsPlaying = true;
                // PlayLetterSoundAsync swallows everything but cancellation, so the tile is still
                // marked done when its sound is missing or fails.
                await PlayLetterSoundAsync(tile.SoundKey, ct);
                tile.IsPlaying = false;

                if (!tile.IsDone)
                {
                    tile.IsDone = true;
                    _doneCount++;
                    CounterText = $"{_doneCount} / {Tiles.Count}";

                    // Uses >= rather than ==, so completion fires as soon as the count reaches the
                    // tile total.
                    if (_doneCount >= Tiles.Count)
                    {
                        _log.Info("[PhonicsLetterTiles] 타일 전부 완료 — 다음 스텝으로");
                        // Cancellation during this pause skips OnCompleted.
                        await Task.Delay(PauseAfterAllMs, ct);
                        OnCompleted?.Invoke();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // 화면 벗어남 — 조용히 종료
            }
            catch (Exception ex)
            {
                _log.Error("[PhonicsLetterTiles] 타일 진행 오류", ex);
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so neither the click guard nor
                // the tile's playing state can stay stuck.
                _isPlaying = false;
                tile.IsPlaying = false;
            }
        }

        /// <summary>
        /// 글자 소리 하나를 끝까지 재생한다(대기).
        /// </summary>
        private async Task PlayLetterSoundAsync(string soundKey, CancellationToken ct)
        {
            var soundPath = PhonicsMediaPaths.LetterSound(soundKey);
            try
            {
                await _audioCache.PreloadAsync(soundPath, ct);
                var bytes = _audioCache.GetCachedBytes(soundPath);
                // A missing sound returns quietly; the caller still counts the tile as done.
                if (bytes == null)
                {
                    _log.Info($"[PhonicsLetterTiles] 음원 없음 — {soundPath} (건너뜀)");
                    return;
                }

                var playTask = _audioPlayer.PlayAsync(bytes, ct);
                // 재생 완료 신호가 오지 않아도 다음 타일 진행이 멎지 않도록 8초에서 끊는다.
                var completed = await Task.WhenAny(playTask, Task.Delay(TimeSpan.FromSeconds(8), ct));
                // If the 8-second delay finishes first, the player is stopped so the next click is
                // not held up by a play task that never completes.
                if (completed != playTask)
                {
                    _log.Info($"[PhonicsLetterTiles] 재생 완료 신호 8초 초과 — 강제 정지 후 진행: {soundPath}");
                    _audioPlayer.Stop();
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so OnTileClickedAsync ends the click quietly instead of this method
                // logging it as a playback failure.
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[PhonicsLetterTilesViewModel] 재생 실패 — {soundPath}", ex);
            }
        }

        // ========== 바인딩 속성 ==========

        public string Direction
        {
            get => _direction;
            set => SetProperty(ref _direction, value);
        }

        public string ProgressText
        {
            get => _progressText;
            set => SetProperty(ref _progressText, value);
        }

        public int ProgressNo
        {
            get => _progressNo;
            set => SetProperty(ref _progressNo, value);
        }

        public int ProgressTotal
        {
            get => _progressTotal;
            set => SetProperty(ref _progressTotal, value);
        }

        public string CounterText
        {
            get => _counterText;
            set => SetProperty(ref _counterText, value);
        }

        public List<PhonicsLetterTile> Tiles
        {
            get => _tiles;
            set => SetProperty(ref _tiles, value);
        }

        public List<PhonicsLetterTileRow> Rows
        {
            get => _rows;
            set => SetProperty(ref _rows, value);
        }

        /// <summary>
        /// Cancels preloading and any click in progress, then stops a sound that is still playing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _cts.Cancel();
                _cts.Dispose();
                _audioPlayer.Stop();
            }
            base.Dispose(disposing);
        }
    }
}
