using System.IO;
using Selmelin.Learning.Kit.Audio.Recording;

namespace Selmelin.Learning.Phonics.Services
{
    /// <summary>
    /// 파닉스 파이널 문항별 녹음 보관소.
    /// 과목마다 "course{courseId}" 폴더에 문항 녹음을 보관해 송신부가 찾아 올릴 수 있게 한다.
    /// </summary>
    public sealed class PhonicsFinalTestRecordingStore
    {
        public sealed class SaveResult
        {
            /// <summary>보관된 실제 파일 경로. 저장 실패면 빈 문자열.</summary>
            public string FilePath { get; set; } = "";

            /// <summary>실제로 저장된 파일이 MP3인지</summary>
            public bool IsMp3 { get; set; }

            /// <summary>
            /// The empty-string path is the only failure signal, since Save returning null yields a
            /// default SaveResult.
            /// </summary>
            public bool IsSaved => FilePath.Length > 0;
        }

        private const string Area = "PhonicsFinalTest";
        private const string CoursePrefix = "course";
        private readonly IRecordingStore _store;

        public PhonicsFinalTestRecordingStore(IRecordingStore store) => _store = store;

        /// <summary>녹음이 있는 과목 폴더 목록을 (학생, 과목, 폴더경로)로 반환한다.</summary>
        public List<(long StudentId, long CourseId, string FolderPath)> GetAllCourseFolders()
        {
            var folders = new List<(long StudentId, long CourseId, string FolderPath)>();
            foreach (var g in _store.AllFiles(Area)
                .Where(f => f.SubFolder.StartsWith(CoursePrefix, StringComparison.Ordinal))
                .GroupBy(f => (f.StudentId, f.SubFolder)))
            {
                // A folder whose suffix is not a number, such as "courseX", is skipped rather than
                // failing the scan.
                if (long.TryParse(g.Key.SubFolder.Substring(CoursePrefix.Length), out var courseId))
                {
                    // The folder path is taken from the first file's directory, so a group always
                    // has at least one file.
                    folders.Add((g.Key.StudentId, courseId, Path.GetDirectoryName(g.First().FilePath)!));
                }
            }
            return folders;
        }

        /// <summary>녹음 파일 하나를 지운다.</summary>
        public void Delete(string path) => _store.Delete(path);

        /// <summary>해당 학생·과목의 녹음 폴더 경로.</summary>
        public string GetCourseFolder(long studentId, long courseId) =>
            _store.Folder(Area, studentId, $"{CoursePrefix}{courseId}");

        /// <summary>해당 과목의 이전 녹음을 전부 지운다.</summary>
        public void ClearCourseFolder(long studentId, long courseId) =>
            _store.Clear(Area, studentId, $"{CoursePrefix}{courseId}");

        /// <summary>한 문항의 녹음을 보관한다.</summary>
        public SaveResult SaveQuestion(long studentId, long courseId, int questionNo, byte[] wavData)
        {
            // Question numbers are padded to two digits, so question 3 is stored under "q03".
            string? stored = _store.Save(Area, studentId, $"{CoursePrefix}{courseId}", $"q{questionNo:00}", wavData);
            return stored is null
                ? new SaveResult()
                : new SaveResult { FilePath = stored, IsMp3 = stored.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) };
        }
    }
}
