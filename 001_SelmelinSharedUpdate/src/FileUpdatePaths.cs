/*
 * Derives every path the file-swap update uses from three values. The staging, previous-copy,
 * ledger, job, started-mark, result and log paths sit under UpdateFolder, the staged manifest sits
 * inside StageDir, and only the updater executable sits in AppDir. Each property recomputes its
 * path on every read.
 */
namespace Selmelin.Shared.Update;

/// <summary>파일 갈아 끼우기가 쓰는 자리들 — 앱 폴더와 업데이트 폴더 아래에 둔다.</summary>
public sealed record FileUpdatePaths(string AppType, string AppDir, string UpdateFolder)
{
    public string StageDir        => Path.Combine(UpdateFolder, "stage");
    public string PrevDir         => Path.Combine(UpdateFolder, "prev");
    public string ManifestPath    => Path.Combine(StageDir, "manifest.json");
    public string LedgerPath      => Path.Combine(UpdateFolder, "ledger.json");
    public string JobPath         => Path.Combine(UpdateFolder, "job.json");
    public string StartedMarkPath => Path.Combine(UpdateFolder, "started.txt");
    public string ResultPath      => Path.Combine(UpdateFolder, "result.txt");
    public string LogPath         => Path.Combine(UpdateFolder, "updater.log");
    public string UpdaterExe      => Path.Combine(AppDir, "Selmelin.Updater.exe");
}
