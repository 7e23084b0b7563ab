/*
 * Keeps a per-unit sign-off ledger in a tab-separated UTF-8 text file. The constructor loads rows
 * keyed by unit number, and StateOf compares each stored print with the one given. Confirm and
 * Cancel change the in-memory rows and then rewrite the whole file. OpenInRepo finds the file by
 * walking up from the app base directory to the folder holding Selmelin.sln, and FingerprintOf
 * builds a print text from a plan and its steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Selmelin.Learning.Syntax.Services;

/// <summary>
/// 구문 시범 확정 장부 — <c>구문_시범_확정_V1.txt</c>.
/// 유닛마다 확정한 날과 그때의 대본 지문을 적고, 지금 대본 지문과 견주어 «확정»·«바뀜(!)»을 가린다.
/// 손으로 고치지 않는다 — 시범 화면의 확정 단추가 적고 지운다.
/// </summary>
public sealed class SyntaxDemoSignoff
{
    /// <summary>레포 안에서 선 자리.</summary>
    public static readonly string RelativePath = Path.Combine("docs", "04_작동원리및설계", "04_구문", "구문_시범_확정_V1.txt");

    private const string Header =
        "# 구문 시범 확정 장부 — 학생 앱 개발 직행 시범 화면의 [이 칸 확정] 이 적는다(손으로 고치지 않는다).\n" +
        "# 한 줄 = 유닛 번호(급×100+번호) <TAB> 확정한 날 <TAB> 그때 대본 지문 — 지금 대본 지문과 다르면 앱이 «바뀜(!)»으로 보인다.";

    private readonly string _path;
    /// <summary>
    /// Sorted by unit number, so Save writes rows in ascending unit order whatever order they were
    /// confirmed in.
    /// </summary>
    private readonly SortedDictionary<int, (string Day, string Print)> _rows = new();

    public SyntaxDemoSignoff(string path)
    {
        _path = path;
        // A missing file leaves the ledger empty; the file first appears on Save.
        if (!File.Exists(path)) return;
        foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
        {
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var cells = line.Split('\t');
            // Lines with fewer than three cells or a non-numeric unit are skipped, extra cells are
            // ignored, and a repeated unit keeps its last line.
            if (cells.Length >= 3 && int.TryParse(cells[0], out var unit)) _rows[unit] = (cells[1], cells[2]);
        }
    }

    /// <summary>프로그램이 도는 저장소에서 장부를 찾는다 — 못 찾으면 <c>null</c>.</summary>
    public static SyntaxDemoSignoff? OpenInRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Selmelin.sln"))) dir = dir.Parent;
        if (dir == null) return null;
        var path = Path.Combine(dir.FullName, RelativePath);
        // Returns null when the ledger's folder is missing, so Save never has to create
        // directories; the file itself may still be absent.
        return Directory.Exists(Path.GetDirectoryName(path)) ? new SyntaxDemoSignoff(path) : null;
    }

    /// <summary>
    /// Exact string equality: a stored print that differs in any character gives Changed.
    /// </summary>
    public State StateOf(int unitId, string print) =>
        !_rows.TryGetValue(unitId, out var r) ? State.None : r.Print == print ? State.Confirmed : State.Changed;

    public void Confirm(int unitId, string print, DateTime day)
    {
        // Re-confirming a unit overwrites its earlier day and print.
        _rows[unitId] = (day.ToString("yyyy-MM-dd"), print);
        Save();
    }

    public void Cancel(int unitId)
    {
        // Removing an unknown unit writes nothing.
        if (_rows.Remove(unitId)) Save();
    }

    private void Save()
    {
        var sb = new StringBuilder(Header).Append('\n');
        foreach (var (unit, r) in _rows) sb.Append(unit).Append('\t').Append(r.Day).Append('\t').Append(r.Print).Append('\n');
        // Header lines start with '#', so the constructor skips them when it reloads the file.
        File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false));
    }

    public enum State { None, Confirmed, Changed }

    /// <summary>
    /// 대본 지문 — 대본 문장·칸(역할·영어·뜻·표식)·창·첫머리 글·단계들을 한 줄씩 모아
    /// <c>SyntaxNarrationKey.Of</c>로 감싼다.
    /// </summary>
    public static string FingerprintOf(SyntaxDemoScript.Plan plan, IEnumerable<SyntaxDemoScript.Step> steps)
    {
        var sb = new StringBuilder();
        sb.Append(plan.Text).Append('\n');
        foreach (var k in plan.Chunks) sb.Append(k.Role).Append('|').Append(k.Eng).Append('|').Append(k.Kor).Append('|').Append(k.Symbol).Append('\n');
        sb.Append(plan.Form?.ToString() ?? "").Append('|').Append(plan.Lead?.Eng ?? "").Append('|').Append(plan.Lead?.Kor ?? "").Append('\n');
        foreach (var s in steps)
        {
            // Each flag is one letter or '-', and null index lists become empty fields, so any
            // change in step order, text, indices or flags changes the fingerprint.
            sb.Append(s.Kind).Append('|').Append(s.Text).Append('|').Append(s.Role).Append('|')
              .Append(s.WordIndices == null ? "" : string.Join(",", s.WordIndices)).Append('|').Append(s.ChunkIndex).Append('|')
              .Append(s.Ok ? 'o' : '-').Append(s.Append ? 'a' : '-').Append(s.Hint ? 'h' : '-').Append(s.HandTo ? 't' : '-').Append(s.PressWords ? 'p' : '-')
              .Append(s.WithLabel ? 'l' : '-').Append(s.WriteKor ? 'k' : '-').Append(s.WithButton ? 'b' : '-').Append(s.KeepButton ? 'e' : '-').Append(s.PressButton ? 'r' : '-')
              .Append('|').Append(s.BlinkChunks == null ? "" : string.Join(",", s.BlinkChunks))
              .Append('\n');
        }
        return SyntaxNarrationKey.Of(sb.ToString());
    }
}
