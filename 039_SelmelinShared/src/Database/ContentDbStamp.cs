using System.IO;
using Microsoft.Data.Sqlite;

namespace Selmelin.Shared.Database;

/// <summary>교재 DB 의 도장 — CONTENT_STAMP 표 한 줄에 적힌 교재 판.</summary>
public sealed record ContentDbStamp(string ContentVersion)
{
    /// <summary>도장을 읽는다. 파일이 없거나 도장을 못 읽으면 null 과 그 까닭.</summary>
    public static ContentDbStamp? TryRead(string dbPath, out string? error)
    {
        error = null;
        if (!File.Exists(dbPath))
        {
            error = "파일 없음";
            return null;
        }
        try
        {
            using var conn = new SqliteConnection(SqliteEncryption.ForContentReadOnly(dbPath) + ";Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT content_version FROM CONTENT_STAMP LIMIT 1";
            if (cmd.ExecuteScalar() is string v && v.Trim().Length > 0)
                return new ContentDbStamp(v.Trim());
            error = "도장 없음";
            return null;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }
}
