/*
 * Plays a word's sound by first caching it from its AudioUrl and then playing the cached bytes. A
 * missing URL or missing cached bytes ends the call quietly, and any exception is logged as a
 * warning.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.VocaPhonics;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.VocaPhonics.Services;

/// <summary>단어 소리 재생 — 받아 둔 소리가 없으면 받아서 튼다. 소리가 없거나 못 받으면 조용히 넘어간다.</summary>
public sealed class VocaPhonicsWordSound
{
    private readonly IAudioCache _cache;
    private readonly IAudioPlayer _player;

    public VocaPhonicsWordSound(IAudioCache cache, IAudioPlayer player)
    {
        _cache = cache;
        _player = player;
    }

    public async Task PlayAsync(VocaPhonicsWord? word)
    {
        if (string.IsNullOrEmpty(word?.AudioUrl)) return;
        try
        {
            await _cache.PreloadAsync(word.AudioUrl);
            var bytes = _cache.GetCachedBytes(word.AudioUrl);
            if (bytes == null) return;
            // Stops whatever the player is playing before starting this word.
            _player.Stop();
            await _player.PlayAsync(bytes);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[VocaPhonics] 단어 소리 재생 실패 word={word.WordId}", ex);
        }
    }
}
