/*
 * Moves staged files into the app folder one at a time, first parking each overwritten or removed
 * file under the backup folder at the same relative path. Before every move, Apply adds the entry
 * to a journal and saves it as swap.json in that backup folder, so the journal on disk lists every
 * file already touched. Rollback reads that journal, moves parked files back, and moves newly
 * added files aside into a _failed subfolder. Rollback only works on the backup folder of the last
 * Apply.
 */
using System.Text.Json;

namespace Selmelin.Shared.Update;

/// <summary>
/// 파일 교체기.
///
/// 한 번에 전부 갈아치우지 않는다. 덮어쓰기 전에 옛 파일을 장부 폴더로 옮기고,
/// 교체·추가·치움을 일지에 적는다. 일지가 적히기 시작하는 순간부터는
/// 도중에 끊겨도 Rollback 으로 되돌릴 수 있다.
/// </summary>
public static class FileSwapper
{
    /// <summary>
    /// Serialized as swap.json; holds relative paths grouped by what happened to them, and Count
    /// sums all three groups.
    /// </summary>
    public sealed class Journal
    {
        public string FromVersion { get; set; } = "";
        public string ToVersion   { get; set; } = "";
        public DateTime AtUtc     { get; set; }
        public List<string> Replaced { get; set; } = new();
        public List<string> Added    { get; set; } = new();
        public List<string> Deleted  { get; set; } = new();

        public int Count => Replaced.Count + Added.Count + Deleted.Count;
    }

    public static Journal Apply(
        string appDir,
        string stageDir,
        string prevDir,
        IEnumerable<string> files,
        IEnumerable<string> deletions,
        string fromVersion,
        string toVersion,
        Action<string>? log = null)
    {
        // Wipes any earlier backup and journal, so only the latest swap can be undone.
        if (Directory.Exists(prevDir)) Directory.Delete(prevDir, recursive: true);
        Directory.CreateDirectory(prevDir);
        var journal = new Journal { FromVersion = fromVersion, ToVersion = toVersion, AtUtc = DateTime.UtcNow };
        var journalPath = Path.Combine(prevDir, "swap.json");

        foreach (var rel in files)
        {
            var src = Path.Combine(stageDir, rel);
            // Files handled before this throw are already swapped and journaled, so Rollback can
            // still undo them.
            if (!File.Exists(src)) throw new FileNotFoundException("대기실에 파일이 없음", src);

            var dst = Path.Combine(appDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);

            if (File.Exists(dst))
            {
                journal.Replaced.Add(rel);
                // Saved before the old file leaves. If Apply stops between the two steps, Rollback
                // finds no parked copy, skips the entry, and the old file is still in place.
                Save(journal, journalPath);
                MoveTo(dst, Path.Combine(prevDir, rel));
            }
            else
            {
                journal.Added.Add(rel);
            }

            Save(journal, journalPath);       // ← 여기서부터 되돌릴 수 있다
            // The destination is free at this point, because an existing file was just parked. The
            // staged copy leaves the stage folder.
            File.Move(src, dst);
        }

        foreach (var rel in deletions)
        {
            var path = Path.Combine(appDir, rel);
            // Listed deletions that are absent from the app folder are not recorded.
            if (File.Exists(path))
            {
                journal.Deleted.Add(rel);
                Save(journal, journalPath);
                MoveTo(path, Path.Combine(prevDir, rel));   // 되살릴 수 있게 보관
            }
        }

        Save(journal, journalPath);
        log?.Invoke($"[FileSwapper] {fromVersion} → {toVersion} · 교체 {journal.Replaced.Count} · 추가 {journal.Added.Count} · 치움 {journal.Deleted.Count}");
        return journal;
    }

    /// <summary>장부 폴더를 거꾸로 돌린다. 되돌릴 때 밀려난 파일은 _failed 폴더에 남긴다.</summary>
    public static bool Rollback(string appDir, string prevDir, Action<string>? log = null)
    {
        var journalPath = Path.Combine(prevDir, "swap.json");
        if (!File.Exists(journalPath)) return false;

        // A null result becomes an empty journal, so nothing moves but true is still returned.
        var journal = JsonSerializer.Deserialize(File.ReadAllText(journalPath),
                          UpdateJsonContext.Default.Journal) ?? new Journal();

        // 옛 파일로 되돌리기 — 되살려야 할 건 교체된 것과 치워진 것
        foreach (var rel in journal.Replaced.Concat(journal.Deleted))
        {
            var saved = Path.Combine(prevDir, rel);
            if (!File.Exists(saved)) continue;
            var dst = Path.Combine(appDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // A file sitting at the destination, usually the new version, is kept under _failed
            // rather than deleted.
            if (File.Exists(dst)) MoveTo(dst, Path.Combine(prevDir, "_failed", rel));
            File.Move(saved, dst);
        }
        // 새로 들어온 파일은 치운다
        foreach (var rel in journal.Added)
        {
            var path = Path.Combine(appDir, rel);
            // New files are moved aside, not deleted.
            if (File.Exists(path)) MoveTo(path, Path.Combine(prevDir, "_failed", rel));
        }

        log?.Invoke($"[FileSwapper] {journal.ToVersion} → {journal.FromVersion} 되돌림 · {journal.Count} 파일");
        return true;
    }

    /// <summary>
    /// Creates parent folders and deletes an existing destination first, so the move cannot
    /// collide.
    /// </summary>
    private static void MoveTo(string src, string dst)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        if (File.Exists(dst)) File.Delete(dst);
        File.Move(src, dst);
    }

    /// <summary>
    /// Rewrites the whole journal on every call.
    /// </summary>
    private static void Save(Journal journal, string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(journal, UpdateJsonContext.Default.Journal));
}
