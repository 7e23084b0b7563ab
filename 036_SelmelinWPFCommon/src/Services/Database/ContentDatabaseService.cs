using System.IO;
using Selmelin.Content;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>배포용 교재 DB(selmelin_content.db)를 읽는 <see cref="ContentDbReader"/>. 경고는 앱 로그로 간다.</summary>
public partial class ContentDatabaseService : ContentDbReader
{
    public ContentDatabaseService(LogService log)
        : base(Path.Combine(AppConfig.ContentDbFolder, "selmelin_content.db"), (tag, ex) => log.Warning(tag, ex)) { }
}
