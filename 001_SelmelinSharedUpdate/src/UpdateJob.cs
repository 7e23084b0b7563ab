using System.Text.Json;

namespace Selmelin.Shared.Update;

/// <summary>
/// 갈아끼우는 일을 넘겨받는 쪽에 건네는 작업표.
/// 어느 폴더의 어떤 파일을 어떤 판으로 바꾸고, 끝난 뒤 무엇을 켜서 얼마나 지켜볼지를 적는다.
/// </summary>
public sealed class UpdateJob
{
    public string AppType     { get; set; } = "";
    public string FromVersion { get; set; } = "";
    public string ToVersion   { get; set; } = "";
    public string AppDir      { get; set; } = "";
    public string StageDir    { get; set; } = "";
    public string PrevDir     { get; set; } = "";
    public string LedgerPath  { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public List<string> Files  { get; set; } = new();
    public List<string> Delete { get; set; } = new();
    public string StartExe    { get; set; } = "";
    public string StartArgs   { get; set; } = "";
    /// <summary>
    /// Defaults to 60 seconds of watching when the job file omits it.
    /// </summary>
    public int    WatchSeconds { get; set; } = 60;

    /// <summary>새로 켜진 프로그램이 켜졌다는 표로 남기는 파일 — 안에 새 판 번호가 적힌다</summary>
    public string StartedMarkPath { get; set; } = "";

    public string LogPath    { get; set; } = "";
    public string ResultPath { get; set; } = "";

    /// <summary>표 파일이 있고 그 안의 판 번호가 새 판과 같은지</summary>
    public bool IsStartedMarked()
    {
        try
        {
            // Exact ordinal match after trimming, so a mark left by a different version counts as
            // not started; any read error also gives false.
            return StartedMarkPath.Length > 0 && File.Exists(StartedMarkPath)
                && string.Equals(File.ReadAllText(StartedMarkPath).Trim(), ToVersion, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>남아 있는 표 파일을 지움</summary>
    public void ClearStartedMark()
    {
        // Errors are swallowed so clearing a mark never fails the caller.
        try { if (StartedMarkPath.Length > 0 && File.Exists(StartedMarkPath)) File.Delete(StartedMarkPath); }
        catch { }
    }

    public static UpdateJob Load(string path) =>
        JsonSerializer.Deserialize(File.ReadAllText(path), UpdateJsonContext.Default.UpdateJob)
        ?? throw new InvalidDataException("작업표를 읽지 못함");

    public int WaitPid { get; set; }
}
