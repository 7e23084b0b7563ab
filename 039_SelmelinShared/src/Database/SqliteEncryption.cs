using Microsoft.Data.Sqlite;

namespace Selmelin.Shared.Database;

/// <summary>SQLite 연결 문자열.</summary>
public static class SqliteEncryption
{
    /// <summary>배포용 Content.db 를 읽기 전용으로 여는 연결 문자열.</summary>
    public static string ForContentReadOnly(string path) => new SqliteConnectionStringBuilder
    {
        DataSource = path,
        Mode = SqliteOpenMode.ReadOnly,
    }.ToString();
}
