/*
 * Builds and opens local SQLite databases: CreateAsync creates the file's folder, then runs as SQL
 * every embedded resource whose name contains .Schema.{schema}., in ordinal name order, over one
 * connection from OpenAsync.
 */
using System.IO;
using System.Reflection;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>로컬 DB 스키마 — 이 어셈블리에 실린 Schema/{이름}/*.sql 을 이름 순으로 돌린다.</summary>
static class LocalSchema
{
    public static async Task CreateAsync(string dbPath, string schema)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        var asm = typeof(LocalSchema).Assembly;
        var part = $".Schema.{schema}.";
        await using var conn = await OpenAsync(dbPath);
        // Ordinal sorting fixes run order by resource name, so a script needing another's tables
        // must sort after it, e.g. a name with 01 runs before one with 02.
        foreach (var name in asm.GetManifestResourceNames().Where(n => n.Contains(part, StringComparison.Ordinal)).Order(StringComparer.Ordinal))
        {
            await using var stream = asm.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            await conn.ExecuteAsync(await reader.ReadToEndAsync());
        }
    }

    public static async Task<SqliteConnection> OpenAsync(string dbPath)
    {
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString());
        await conn.OpenAsync();
        return conn;
    }
}
