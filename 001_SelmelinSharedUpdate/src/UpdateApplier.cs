/*
 * Runs the file swap for an UpdateJob, then keeps a copy of the old ledger in the backup folder
 * and writes a new ledger. Rollback restores the files and that saved ledger together. WriteResult
 * leaves a verdict text at ResultPath.
 */
namespace Selmelin.Shared.Update;

/// <summary>갈아끼우는 일의 바탕일</summary>
public static class UpdateApplier
{
    public static FileSwapper.Journal Apply(UpdateJob job, Action<string>? log = null)
    {
        // If the swap throws, the ledger is left untouched.
        var journal = FileSwapper.Apply(job.AppDir, job.StageDir, job.PrevDir,
            job.Files, job.Delete, job.FromVersion, job.ToVersion, log);

        // 옛 장부를 같은 폴더에 적어 둔다 — 되돌릴 때 같이 돌아간다
        if (File.Exists(job.LedgerPath))
            File.Copy(job.LedgerPath, Path.Combine(job.PrevDir, "ledger_before.json"), overwrite: true);

        // The manifest is read after the swap, and the ledger is built from the files now in
        // AppDir.
        var manifest = UpdateManifest.Parse(File.ReadAllText(job.ManifestPath));
        LocalLedger.Build(manifest, job.AppDir).Write(job.LedgerPath);
        log?.Invoke($"[UpdateApplier] 장부 갱신 {manifest.Version} · {manifest.Files.Count} 파일");
        return journal;
    }

    public static bool Rollback(UpdateJob job, Action<string>? log = null)
    {
        // The ledger is restored even when no journal existed and this returns false.
        var ok = FileSwapper.Rollback(job.AppDir, job.PrevDir, log);
        var before = Path.Combine(job.PrevDir, "ledger_before.json");
        // Without a saved copy, the current ledger is deleted so it no longer describes the new
        // version.
        if (File.Exists(before)) File.Copy(before, job.LedgerPath, overwrite: true);
        else if (File.Exists(job.LedgerPath)) File.Delete(job.LedgerPath);
        return ok;
    }

    public static void WriteResult(UpdateJob job, string verdict)
    {
        try
        {
            // Any failure while writing the result is ignored.
            Directory.CreateDirectory(Path.GetDirectoryName(job.ResultPath)!);
            File.WriteAllText(job.ResultPath, verdict);
        }
        catch { }
    }
}
