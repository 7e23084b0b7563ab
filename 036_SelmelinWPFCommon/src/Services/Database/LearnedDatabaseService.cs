using System.IO;
using Microsoft.Data.Sqlite;
using Selmelin.WPF.Common.Constants;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>이 PC가 채점하며 배운 답을 모아 두는 DB(selmelin_learned.db).</summary>
public partial class LearnedDatabaseService
{
    public LearnedDatabaseService() : this(Path.Combine(AppConfig.AppDataFolder, "selmelin_learned.db")) { }

    public LearnedDatabaseService(string dbPath) => DbPath = dbPath;

    public string DbPath { get; }

    /// <summary>DB 파일이 없으면 만들고, 없는 테이블을 스키마(Schema/Learned)대로 짓는다.</summary>
    public Task InitializeAsync() => LocalSchema.CreateAsync(DbPath, "Learned");

    protected Task<SqliteConnection> OpenAsync() => LocalSchema.OpenAsync(DbPath);
}
