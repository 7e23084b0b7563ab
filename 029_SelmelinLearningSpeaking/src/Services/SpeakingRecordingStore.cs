using System.IO;
using System.Text.RegularExpressions;
using Selmelin.Learning.Kit.Audio.Recording;

namespace Selmelin.Learning.Speaking.Services;

/// <summary>
/// 3.4 — simpan / tarik rekaman Speaking per murid × attempt (result).
/// Area "Speaking" = Speaking/{studentId}/r{resultId}_s{sentenceId}.wav.
/// Prefix "r" mencegah tabrakan "result-7" vs "result-70" (StartsWith polos).
/// Disk adalah ground truth — re-attempt tambah satu set berkas baru tanpa hapus lama.
/// </summary>
public sealed class SpeakingRecordingStore
{
    private const string Area = "Speaking";
    private readonly IRecordingStore _store;

    /// <summary>r{resultId}_s{sentenceId} → kedua id.</summary>
    private static readonly Regex NamePattern =
        new(@"^r(\d+)_s(\d+)$", RegexOptions.Compiled);

    public SpeakingRecordingStore(IRecordingStore store) => _store = store;

    public string GetStudentFolder(long studentId) => _store.Folder(Area, studentId);

    public string Save(long studentId, long resultId, long sentenceId, byte[] wavData)
        => _store.Save(Area, studentId, fileName: $"r{resultId}_s{sentenceId}", data: wavData);

    /// <summary>Berkas milik satu attempt: [(sentenceId, path)].</summary>
    public List<(long SentenceId, string Path)> GetFiles(long studentId, long resultId)
    {
        var prefix = $"r{resultId}_s";
        var files = new List<(long, string)>();
        foreach (var (name, path) in _store.Files(Area, studentId, prefix: prefix))
        {
            // The store filters by prefix, so the remainder after "r{resultId}_s" should be only
            // the sentence id; names with any other text after it fail TryParse and are skipped.
            var idText = name[prefix.Length..];
            if (long.TryParse(idText, out var sentenceId))
                files.Add((sentenceId, path));
        }
        return files;
    }

    /// <summary>Semua rekaman semua murid: [(studentId, resultId, sentenceId, path)] — untuk admin.</summary>
    public List<(long StudentId, long ResultId, long SentenceId, string Path)> GetAllFiles()
    {
        var list = new List<(long, long, long, string)>();
        foreach (var (sid, f1, name, path) in _store.AllFiles(Area))
        {
            // Files in nested folders under a learner are left out of the overview.
            if (f1.Length > 0) continue; // cuma di folder langsung per murid
            var m = NamePattern.Match(name);
            // Files not named r{resultId}_s{sentenceId} are skipped, so the long.Parse calls below
            // only see digit groups matched by the pattern.
            if (!m.Success) continue;
            list.Add((sid, long.Parse(m.Groups[1].Value), long.Parse(m.Groups[2].Value), path));
        }
        return list;
    }

    public void Delete(string path) => _store.Delete(path);
}
