/*
 * Keeps each student's answer recordings in the "Portfolio" area of an IRecordingStore, naming
 * every file by the stem that Stem builds from the unit id and the result uid. Save and Find use
 * that stem directly, while GetAllFiles works backwards: it lists every student's files and
 * recovers the student, unit id and uid from each name. Because Save always writes with a null
 * subPath, files that sit in a subfolder are not treated as results.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Selmelin.Learning.Kit.Audio.Recording;

namespace Selmelin.Learning.Portfolio.Services;

/// <summary>
/// 실제 학생 답안 음성 파일을 학생별 폴더에 보관한다 — 파일명 u{UnitId}_{ResultUid}.
/// </summary>
public sealed class PortfolioRecordingStore
{
    /// <summary>
    /// A name is accepted only if it is the whole stem: "u", one or more digits, an underscore,
    /// then exactly 32 lowercase hex characters. Names with uppercase hex or any extra text are
    /// skipped.
    /// </summary>
    private static readonly Regex NamePattern = new(@"^u(\d+)_([0-9a-f]{32})$", RegexOptions.Compiled);
    private const string Area = "Portfolio";
    private readonly IRecordingStore _store;

    public PortfolioRecordingStore(IRecordingStore store)
    {
        _store = store;
    }

    public static string Stem(int unitId, string resultUid) => $"u{unitId}_{resultUid}";

    /// <summary>이 기기에 저장하고 전체 경로를 돌려준다.</summary>
    public string Save(long studentId, int unitId, string resultUid, byte[] wavData) =>
        _store.Save(Area, studentId, subPath: null, Stem(unitId, resultUid), wavData);

    /// <summary>이 결과의 녹음 파일 전체 경로(없으면 null).</summary>
    public string? Find(long studentId, int unitId, string resultUid)
    {
        var stem = Stem(unitId, resultUid);
        // The stem is passed to the store as a filter, but the name is still compared exactly
        // below. The first listed file whose name equals the stem wins; if none does, the result
        // is null.
        foreach (var (name, path) in _store.Files(Area, studentId, subPath: null, stem))
        {
            if (name == stem)
            {
                return path;
            }
        }

        return null;
    }

    /// <summary>모든 학생의 녹음 파일(학생, unitId, resultUid, 전체 경로).</summary>
    public List<(long StudentId, int UnitId, string ResultUid, string Path)> GetAllFiles()
    {
        var list = new List<(long StudentId, int UnitId, string ResultUid, string Path)>();
        foreach (var (studentId, subPath, name, path) in _store.AllFiles(Area))
        {
            // Only files at the student's top level count, matching the null subPath that Save
            // writes with.
            if (subPath.Length != 0)
            {
                continue;
            }

            var m = NamePattern.Match(name);
            if (m.Success)
            {
                // Group 1 holds the unit id digits and group 2 the uid; files with non-matching
                // names are left out of the list.
                list.Add((studentId, int.Parse(m.Groups[1].Value), m.Groups[2].Value, path));
            }
        }

        return list;
    }

    public void Delete(string path) => _store.Delete(path);
}
