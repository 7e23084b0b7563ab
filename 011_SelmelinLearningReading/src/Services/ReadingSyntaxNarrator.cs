/*
 * Plays guide narration lines from an audio cache, turning each line into its path through
 * ReadingSyntaxNarrationKey. Paths found missing are remembered in _missing, which is shared by
 * preloading, checking and speaking, so a missing line is fetched once and after that stays text
 * only. Nothing in this class removes entries. Playback failures other than cancellation are
 * logged and swallowed.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Services.System;
using Selmelin.Shared.Logging;

namespace Selmelin.Learning.Reading.Services;

/// <summary>구문 길잡이 말 단계의 읽어 주기입니다.</summary>
// 읽어 주기의 실패는 운영을 중단시키지 않고, 가능한 동작만 계속합니다.
public sealed class ReadingSyntaxNarrator
{
    private readonly IAudioCache _cache;
    private readonly IAudioPlayer _player;
    private readonly HashSet<string> _missing = new(StringComparer.Ordinal);

    public ReadingSyntaxNarrator(IAudioCache cache, IAudioPlayer player)
    {
        _cache = cache;
        _player = player;
    }

    public async Task PreloadAsync(IEnumerable<string> texts, CancellationToken ct)
    {
        foreach (string text in texts)
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            string path = ReadingSyntaxNarrationKey.PathOf(text);
            if (_missing.Contains(path)) continue;
            await _cache.PreloadAsync(path, ct);
            // The warning fires only when the path is newly added, so each missing line is
            // reported once.
            if (_cache.GetCachedBytes(path) is null && _missing.Add(path))
                AppLog.Warn(LogPolicy.NoAudio("구문 길잡이 말(글자만)", text));
        }
    }

    public async Task<bool> HasAllAsync(IEnumerable<string> texts, CancellationToken ct)
    {
        foreach (string text in texts)
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            string path = ReadingSyntaxNarrationKey.PathOf(text);
            // Stops at the first missing line without logging it or checking the rest.
            if (_missing.Contains(path)) return false;
            await _cache.PreloadAsync(path, ct);
            if (_cache.GetCachedBytes(path) is null)
            {
                _missing.Add(path);
                return false;
            }
        }
        return true;
    }

    public async Task SpeakAsync(string text, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        string path = ReadingSyntaxNarrationKey.PathOf(text);
        if (_missing.Contains(path)) return;
        await _cache.PreloadAsync(path, ct);
        var bytes = _cache.GetCachedBytes(path);
        if (bytes is null)
        {
            _missing.Add(path);
            AppLog.Warn(LogPolicy.NoAudio("구문 길잡이 말", text));
            return;
        }

        try
        {
            await _player.PlayAsync(bytes, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation still reaches the caller so the surrounding sequence can stop; any
            // other playback error leaves this line as text only.
            throw;
        }
        catch (Exception ex)
        {
            AppLog.Warn("[ReadingSyntax] 읽어 주기 실패 — 이 줄은 글자만", ex);
        }
    }

    public void Pause()
    {
        // Pause, Resume and Cancel log player errors instead of throwing them to the caller.
        try { _player.Pause(); }
        catch (Exception ex) { AppLog.Warn("[ReadingSyntax] 읽어 주기 일시정지 실패", ex); }
    }

    public void Resume()
    {
        try { _player.Resume(); }
        catch (Exception ex) { AppLog.Warn("[ReadingSyntax] 읽어 주기 계속 실패", ex); }
    }

    public void Cancel()
    {
        try { _player.Stop(); }
        catch (Exception ex) { AppLog.Warn("[ReadingSyntax] 읽어 주기 멈춤 실패", ex); }
    }
}
