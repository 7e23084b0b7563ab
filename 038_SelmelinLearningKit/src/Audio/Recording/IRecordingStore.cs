namespace Selmelin.Learning.Kit.Audio.Recording;

/// <summary>
/// 녹음 파일 보관소 — 영역(area)마다, 학생마다 폴더를 두고, 그 아래 하위 폴더(subPath)를 둘 수 있다.
/// 파일 이름(name)은 확장자를 뺀 이름이다.
/// </summary>
public interface IRecordingStore
{
    string Folder(string area, long studentId, string? subPath = null);

    /// <summary>저장한 파일의 전체 경로 — 저장하지 못하면 null.</summary>
    string? Save(string area, long studentId, string fileName, byte[] data);

    string? Save(string area, long studentId, string? subPath, string fileName, byte[] data);

    /// <summary>한 폴더에서 이름이 prefix 로 시작하는 파일들.</summary>
    IReadOnlyList<(string Name, string Path)> Files(string area, long studentId, string? subPath = null, string prefix = "");

    /// <summary>영역의 모든 학생 파일 — SubFolder 는 학생 폴더에서 본 하위 폴더(바로 아래면 "").</summary>
    IReadOnlyList<(long StudentId, string SubFolder, string Name, string FilePath)> AllFiles(string area);

    void Delete(string path);

    /// <summary>한 폴더의 파일을 모두 지운다.</summary>
    void Clear(string area, long studentId, string? subPath = null);
}
