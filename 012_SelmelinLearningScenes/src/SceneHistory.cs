/*
 * Keeps up to three recent scene keys, newest first, one per line in a text file, by default
 * login_scenes.txt under the app data folder. Read and write failures are logged and ignored.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Scenes;

public sealed class SceneHistory(string file)
{
    private readonly string _file = file;

    public SceneHistory() : this(Path.Combine(AppConfig.AppDataFolder, "login_scenes.txt")) { }

    public IReadOnlyList<string> Recent()
    {
        try
        {
            return File.Exists(_file)
                ? File.ReadAllLines(_file).Select(l => l.Trim()).Where(l => l.Length > 0).Take(3).ToList()
                : [];
        }
        catch (Exception ex)
        {
            AppLog.Warn("[장면] 최근 장면 기록을 못 읽음 — 기록 없이 고른다", ex);
            return [];
        }
    }

    public void Remember(string key)
    {
        try
        {
            // The new key goes first and any older copy of it is dropped, so with [a, b, c],
            // remembering b writes [b, a, c].
            IEnumerable<string> next = new[] { key }.Concat(Recent().Where(k => k != key)).Take(3);
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllLines(_file, next);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[장면] 최근 장면 기록을 못 씀 — 넘어감", ex);
        }
    }
}
