namespace Selmelin.Learning.Library.Services;

/// <summary>탭 순서 — 동화책·논픽션이 있고, 다독책은 있으나 전면에 내지 않는다(내용 준비가 끝나면 true).</summary>
public static class LibraryAreas
{
    public const string Nonfiction = "NONFICTION", Story = "STORY", ReadBook = "READBOOK", Mock = "MOCK";
    public const string NonfictionName = "논픽션", StoryName = "동화책", ReadBookName = "다독책", MockName = "전국모의고사";
    public static readonly IReadOnlyList<(string Key, string Name, bool Ready)> All =
        [(Story, StoryName, true), (Nonfiction, NonfictionName, true), (ReadBook, ReadBookName, false)];
}

/// <summary>학생별 마지막으로 연 분야 — 메모리에만 둔다(기록으로 남기지 않는다).</summary>
public sealed class LibraryAreaMemory
{
    private readonly Dictionary<int, string> _last = [];
    /// <summary>
    /// A remembered area that is unknown or not ready falls back to the first entry, STORY; MOCK is
    /// not in All, so it is never returned here.
    /// </summary>
    public string AreaOf(int studentId) => _last.TryGetValue(studentId, out var a) && LibraryAreas.All.Any(x => x.Key == a && x.Ready) ? a : LibraryAreas.All[0].Key;
    /// <summary>
    /// Stores any string, even not-ready areas; AreaOf filters when reading.
    /// </summary>
    public void Remember(int studentId, string area) => _last[studentId] = area;

    /// <summary>전국모의고사의 학년 단 — 학생별로 메모리에 둔다(없으면 0).</summary>
    private readonly Dictionary<int, int> _mockLevel = [];
    /// <summary>
    /// A student with no stored level gets 0.
    /// </summary>
    public int MockLevelOf(int studentId) => _mockLevel.TryGetValue(studentId, out var l) ? l : 0;
    public void RememberMockLevel(int studentId, int level) => _mockLevel[studentId] = level;
}
