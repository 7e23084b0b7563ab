/*
 * Stores recordings as .wav files under a root folder laid out as area/studentId/optional subPath.
 * Save creates folders and writes bytes, returning the path, or null on IO or access errors. Files
 * lists one folder, AllFiles walks every student folder of an area, and Delete and Clear remove
 * files. Folder is where the per-student paths are built, so Save, Files and Clear agree on the
 * layout.
 */
using System.IO;

namespace Selmelin.Learning.Kit.Audio.Recording;

/// <summary>
/// 녹음을 이 기기의 {root}/{area}/{studentId}/{subPath}/{name}.wav 로 보관한다.
/// 기본 root 는 %LocalAppData%/Selmelin/Recordings.
/// </summary>
public sealed class FileRecordingStore : IRecordingStore
{
    private const string Extension = ".wav";
    private readonly string _root;

    public FileRecordingStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selmelin", "Recordings"))
    {
    }

    public FileRecordingStore(string root)
    {
        _root = root;
    }

    public string Folder(string area, long studentId, string? subPath = null)
    {
        // The student id becomes the folder name as a decimal string, which AllFiles parses back.
        var folder = Path.Combine(_root, area, studentId.ToString());
        // A null or empty subPath means the student folder itself.
        return string.IsNullOrEmpty(subPath) ? folder : Path.Combine(folder, subPath);
    }

    public string? Save(string area, long studentId, string fileName, byte[] data)
        => Save(area, studentId, null, fileName, data);

    public string? Save(string area, long studentId, string? subPath, string fileName, byte[] data)
    {
        try
        {
            var folder = Folder(area, studentId, subPath);
            Directory.CreateDirectory(folder);
            // ".wav" is appended to fileName, and saving the same name again overwrites the file.
            var path = Path.Combine(folder, fileName + Extension);
            File.WriteAllBytes(path, data);
            return path;
        }
        catch (IOException)
        {
            // Only IO and access errors become null; other exceptions reach the caller.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }

    public IReadOnlyList<(string Name, string Path)> Files(string area, long studentId, string? subPath = null, string prefix = "")
    {
        var folder = Folder(area, studentId, subPath);
        // A missing folder yields an empty list rather than an error.
        if (!Directory.Exists(folder)) return Array.Empty<(string, string)>();
        // Looks only at the top level of the folder. Prefix matching and sorting are ordinal, so
        // the prefix "q1" also matches "q10".
        return Directory.GetFiles(folder, "*" + Extension)
            .Select(p => (Name: Path.GetFileNameWithoutExtension(p), Path: p))
            .Where(f => f.Name.StartsWith(prefix, StringComparison.Ordinal))
            .OrderBy(f => f.Name, StringComparer.Ordinal)
            .ToList();
    }

    public IReadOnlyList<(long StudentId, string SubFolder, string Name, string FilePath)> AllFiles(string area)
    {
        var list = new List<(long, string, string, string)>();
        var areaFolder = Path.Combine(_root, area);
        if (!Directory.Exists(areaFolder)) return list;
        foreach (var studentFolder in Directory.GetDirectories(areaFolder))
        {
            // Folders whose names do not parse as a long are skipped.
            if (!long.TryParse(Path.GetFileName(studentFolder), out var studentId)) continue;
            foreach (var path in Directory.GetFiles(studentFolder, "*" + Extension, SearchOption.AllDirectories))
            {
                // The subfolder is relative to the student folder: "." for direct files becomes
                // "", and backslashes become '/', so "unit3\day1" is returned as "unit3/day1".
                var sub = Path.GetRelativePath(studentFolder, Path.GetDirectoryName(path)!);
                list.Add((studentId, sub == "." ? "" : sub.Replace('\\', '/'), Path.GetFileNameWithoutExtension(path), path));
            }
        }
        return list;
    }

    public void Delete(string path)
    {
        // Does nothing if the file is already gone.
        if (File.Exists(path)) File.Delete(path);
    }

    public void Clear(string area, long studentId, string? subPath = null)
    {
        var folder = Folder(area, studentId, subPath);
        if (!Directory.Exists(folder)) return;
        // Deletes only the top-level .wav files, leaving subfolders and other files in place.
        foreach (var path in Directory.GetFiles(folder, "*" + Extension))
            File.Delete(path);
    }
}
