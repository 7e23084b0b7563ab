/*
 * Plays short sound effects through NAudio. Play maps the effect to a file under the application
 * base directory and returns quietly if there is no mapping or no file. Otherwise a thread-pool
 * task opens the file, plays it, waits up to five seconds for playback to stop, then disposes
 * everything. Each call builds its own reader and output device, so calls share only the read-only
 * path table, and Play returns before any sound starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NAudio.Wave;

namespace Selmelin.Learning.Kit.Audio.Playback;

public sealed class SoundEffectPlayer : ISoundEffectPlayer, IDisposable
{
    /// <summary>
    /// Aliased effects resolve here because they share values with their originals, and every
    /// distinct enum value has an entry.
    /// </summary>
    private readonly Dictionary<SoundEffect, string> _filePaths = new()
    {
        { SoundEffect.Correct,        "Resources/Sounds/correct.mp3" },
        { SoundEffect.Wrong,          "Resources/Sounds/wrong.mp3" },
        { SoundEffect.Complete,       "Resources/Sounds/complete.mp3" },
        { SoundEffect.RecordingStart, "Resources/Sounds/siri.mp3" },
        { SoundEffect.RecordingStop,  "Resources/Sounds/recstop.mp3" },
        { SoundEffect.Progress,       "Resources/Sounds/progress.mp3" },
        { SoundEffect.Result,         "Resources/Sounds/result.mp3" },
        { SoundEffect.Submit,         "Resources/Sounds/submit.mp3" },
        { SoundEffect.WrongTap,       "Resources/Sounds/wrongtap.mp3" },
        { SoundEffect.RecordComplete, "Resources/Sounds/recordcomplete.mp3" },
        { SoundEffect.MissionSuccess, "Resources/Sounds/missionsuccess.mp3" },
        { SoundEffect.Beep,           "Resources/Sounds/beep.mp3" },
        { SoundEffect.BeepStart,      "Resources/Sounds/beepstart.mp3" },
    };

    public void Play(SoundEffect effect)
    {
        // An effect with no entry is ignored without logging.
        if (!_filePaths.TryGetValue(effect, out var relative)) return;
        var fullPath = Path.Combine(AppContext.BaseDirectory, relative);
        // A missing file is also skipped silently, before any task is started.
        if (!File.Exists(fullPath)) return;

        // Play does not wait for this task, and errors inside it are caught and logged as
        // warnings.
        Task.Run(() =>
        {
            WaveOutEvent? outDevice = null;
            MediaFoundationReader? reader = null;
            try
            {
                reader = new MediaFoundationReader(fullPath);
                outDevice = new WaveOutEvent();
                outDevice.Init(reader);
                var tcs = new TaskCompletionSource<bool>();
                outDevice.PlaybackStopped += (_, _) => tcs.TrySetResult(true);
                outDevice.Play();
                // The wait is capped at five seconds, so a longer clip is cut off when the finally
                // block disposes the device.
                tcs.Task.Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                Selmelin.WPF.Common.Services.System.AppLog.Warn("[SFX] Play failed", ex);
            }
            finally
            {
                // Each Dispose is wrapped separately so a failure in one still lets the other run.
                try { outDevice?.Dispose(); } catch { }
                try { reader?.Dispose(); } catch { }
            }
        });
    }

    /// <summary>
    /// Nothing is held between calls, so there is nothing to release here.
    /// </summary>
    public void Dispose() { }
}
