// Local stand-in for the academy's CDN: builds the content database at start from
// Data/content-schema.sql, Data/content-data.sql and each module's Data/content-*.sql, and gives its version and SHA-256
// and a syntax unit's seq_no.
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Selmelin.StandIn;

public sealed class ContentDb
{
    public const string FileName = "selmelin_content.db";

    public string Path { get; }
    public string Version { get; }
    public string Sha256 { get; }

    ContentDb(string path, string version, string sha256)
    {
        Path = path;
        Version = version;
        Sha256 = sha256;
    }

    public static ContentDb Build(string dataDir, string outDir)
    {
        Directory.CreateDirectory(outDir);
        var path = System.IO.Path.Combine(outDir, FileName);
        if (File.Exists(path)) File.Delete(path);

        string version;
        using (var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
        {
            conn.Open();
            var modules = Directory.GetFiles(dataDir, "content-*.sql").Select(System.IO.Path.GetFileName).Order()
                .Where(f => f is not ("content-schema.sql" or "content-data.sql"));
            foreach (var file in new[] { "content-schema.sql", "content-data.sql" }.Concat(modules))
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = File.ReadAllText(System.IO.Path.Combine(dataDir, file!));
                cmd.ExecuteNonQuery();
            }
            using var read = conn.CreateCommand();
            read.CommandText = "SELECT content_version FROM CONTENT_STAMP";
            version = (string)read.ExecuteScalar()!;
        }

        var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
        return new ContentDb(path, version, sha);
    }

    /// <summary>The syntax unit's seq_no, which DATA_USER_LOC.current_unit holds for SYNTAX; 0 when no such unit.</summary>
    public long SyntaxSeqOf(long unitId)
    {
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT seq_no FROM CONTENT_SYNTAX_UNIT WHERE unit_id = $unitId";
        cmd.Parameters.AddWithValue("$unitId", unitId);
        return cmd.ExecuteScalar() is long seq ? seq : 0;
    }
}
