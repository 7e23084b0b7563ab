using System.IO;
using System.Text.RegularExpressions;
using Selmelin.Learning.Kit.Audio.Recording;

namespace Selmelin.Learning.VocaPhonics.Services
{
    /// <summary>
    /// VOCAPHONICS 문항 녹음 저장소.
    /// 파일 이름은 r{결과번호}_w{단어번호}. 폴더·저장·목록·삭제는 IRecordingStore에 맡긴다.
    /// </summary>
    public sealed class VocaPhonicsRecordingStore
    {
        /// <summary>저장소 안에서 이 과정이 쓰는 영역 이름.</summary>
        private const string Area = "VocaPhonics";

        /// <summary>
        /// Folders, file writes, listing and deletion are all delegated to this store; this class
        /// only builds and parses names.
        /// </summary>
        private readonly IRecordingStore _store;

        public VocaPhonicsRecordingStore(IRecordingStore store)
        {
            _store = store;
        }

        /// <summary>이 학생의 폴더.</summary>
        public string GetStudentFolder(long studentId)
            => _store.Folder(Area, studentId, null);

        // r{결과번호}_w{단어번호}
        private static readonly Regex NamePattern =
            new(@"^r(\d+)_w(\d+)$", RegexOptions.Compiled);

        /// <summary>문항 하나의 녹음을 저장하고 전체 경로를 돌려준다.</summary>
        public string Save(long studentId, long resultId, long wordId, byte[] wavData)
            => _store.Save(Area, studentId, null, $"r{resultId}_w{wordId}", wavData);

        /// <summary>이 결과의 문항별 녹음 경로 목록.</summary>
        public List<(long WordId, string Path)> GetFiles(long studentId, long resultId)
        {
            // The trailing _w keeps result 1 from matching result 12: prefix r1_w does not match
            // r12_w5.
            var prefix = $"r{resultId}_w";
            var list = new List<(long, string)>();
            foreach (var (name, path) in _store.Files(Area, studentId, null, prefix))
                if (long.TryParse(name[prefix.Length..], out var wordId))
                    list.Add((wordId, path));
            return list;
        }

        /// <summary>모든 학생의 녹음 파일 — 하위 폴더에 있는 것과 이름 형식이 다른 것은 건너뛴다.</summary>
        public List<(long StudentId, long ResultId, long WordId, string Path)> GetAllFiles()
        {
            var list = new List<(long, long, long, string)>();
            foreach (var (studentId, relative, name, path) in _store.AllFiles(Area))
            {
                // Only files directly in the student folder count; anything under a subfolder has
                // a non-empty relative path and is skipped.
                if (relative.Length > 0) continue;
                var m = NamePattern.Match(name);
                if (m.Success)
                    list.Add((studentId, long.Parse(m.Groups[1].Value), long.Parse(m.Groups[2].Value), path));
            }
            return list;
        }

        /// <summary>경로의 파일을 지운다.</summary>
        public void Delete(string path) => _store.Delete(path);
    }
}
