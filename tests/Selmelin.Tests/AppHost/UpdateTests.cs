/*
 * Exercises UpdateService against a central client aimed either at a OneAnswerServer carrying a
 * chosen update answer or at loopback port 9, where no answer is expected. It checks the status
 * mapping, that a failed check installs nothing, and that downloads refuse plain or foreign
 * addresses and missing or malformed hashes. It also checks ContentDbFile.InstallAsync, which
 * replaces a content database only when the staged file's SHA-256 matches and keeps the old file
 * as .bak.
 */
using Microsoft.Data.Sqlite;
using Selmelin.Shared.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Tests.AppHost;

public class UpdateTests
{
    /// <summary>
    /// 64 hex digits, the shape of a SHA-256 digest, but it matches none of the files built here,
    /// so an install using it is refused.
    /// </summary>
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Theory]
    [InlineData(true, false, AppUpdateStatus.UpdateAvailable)]
    [InlineData(true, true, AppUpdateStatus.ForceUpdate)]
    [InlineData(false, false, AppUpdateStatus.UpToDate)]
    public async Task AppCheck_ReadsTheCentralAnswer(bool available, bool force, AppUpdateStatus expected)
    {
        // $$ raw strings take {{...}} as interpolation holes, so the JSON's single braces stand as
        // written.
        using var server = new OneAnswerServer(
            $$"""{"latestVersion":"99.0.0","updateAvailable":{{(available ? "true" : "false")}},"forceUpdate":{{(force ? "true" : "false")}},"downloadUrl":"https://cdn.example/setup.exe","sha256":"{{Sha}}"}""");
        var update = new UpdateService(Central.Log, Central.Client(server.BaseUrl));

        var check = await update.CheckAppUpdateAsync("academy");

        Assert.Equal(expected, check.Status);
        Assert.Equal("99.0.0", check.LatestVersion);
        Assert.Equal(available, check.HasUpdate);
        // The hash is reported only when an update is available. With updateAvailable false it
        // comes back null, even though the answer carried one.
        Assert.Equal(available ? Sha : null, check.Sha256);
    }

    [Fact]
    public async Task AppCheck_NoAnswer_IsCheckFailed_AndNeverInstalls()
    {
        // Port 9 on loopback is expected to give no answer, which yields CheckFailed.
        // TryInstallUpdateAsync then returns false for that check.
        var update = new UpdateService(Central.Log, Central.Client("http://127.0.0.1:9"));

        var check = await update.CheckAppUpdateAsync("academy");

        Assert.Equal(AppUpdateStatus.CheckFailed, check.Status);
        Assert.False(await update.TryInstallUpdateAsync(check));
    }

    /// <summary>
    /// The four refusals are plain http, a host other than cdn.example, no hash, and a hash that is
    /// not hex. Each must throw before anything is written to dest.
    /// </summary>
    [Theory]
    [InlineData("http://cdn.example/setup.exe", Sha)]
    [InlineData("https://elsewhere.example/setup.exe", Sha)]
    [InlineData("https://cdn.example/setup.exe", null)]
    [InlineData("https://cdn.example/setup.exe", "not-a-hash")]
    public async Task Download_RefusesUntrustedAddressOrMissingHash(string url, string? sha)
    {
        var update = new UpdateService(Central.Log, Central.Client("http://127.0.0.1:9"));
        var dest = Path.Combine(Path.GetTempPath(), "selmelin-apphost-tests", Guid.NewGuid() + ".exe");

        await Assert.ThrowsAsync<InvalidOperationException>(() => update.DownloadVerifiedAsync(url, sha, dest, null, "test"));
        Assert.False(File.Exists(dest));
    }

    [Fact]
    public async Task ContentDb_BadHashIsRefused_GoodHashReplaces()
    {
        var dir = Directory.CreateTempSubdirectory("selmelin-content-").FullName;
        var db = Path.Combine(dir, "selmelin_content.db");
        MakeContentDb(db, "1.0.0");
        // TempPathFor gives the path InstallAsync installs from, and a 2.0.0 database is written
        // there.
        var tmp = ContentDbFile.TempPathFor(db);
        MakeContentDb(tmp, "2.0.0");

        // Sha does not match the staged file, so the install fails, the staged file is deleted and
        // 1.0.0 stays in place.
        var refused = await ContentDbFile.InstallAsync(tmp, db, Sha);
        Assert.False(refused.Success);
        Assert.False(File.Exists(tmp));
        Assert.Equal("1.0.0", ContentDbStamp.TryRead(db, out _)!.ContentVersion);

        // Rebuilt because the refused install removed it.
        MakeContentDb(tmp, "2.0.0");
        // ToHexString gives upper case; the lower-cased form passed below still matches.
        var goodSha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(tmp)));
        var installed = await ContentDbFile.InstallAsync(tmp, db, goodSha.ToLowerInvariant());
        Assert.True(installed.Success);
        Assert.Equal("2.0.0", ContentDbStamp.TryRead(db, out _)!.ContentVersion);
        // The replaced 1.0.0 database is kept next to the new one under the .bak suffix.
        Assert.Equal("1.0.0", ContentDbStamp.TryRead(db + ".bak", out _)!.ContentVersion);
    }

    private static void MakeContentDb(string path, string version)
    {
        // Pooling=False releases the file on Dispose, so InstallAsync can move or delete it
        // afterwards.
        using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        // A one-row CONTENT_STAMP table holding the version that ContentDbStamp.TryRead reports.
        cmd.CommandText = "CREATE TABLE CONTENT_STAMP (content_version TEXT NOT NULL); INSERT INTO CONTENT_STAMP VALUES ($v);";
        cmd.Parameters.AddWithValue("$v", version);
        cmd.ExecuteNonQuery();
    }
}
