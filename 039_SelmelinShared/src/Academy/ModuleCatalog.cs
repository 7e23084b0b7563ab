namespace Selmelin.Shared.Academy;

/// <summary>학습 영역 코드와 화면에 쓰는 이름. 모르는 코드는 코드 그대로 돌려준다.</summary>
public static class ModuleCatalog
{
    private static readonly (string Code, string Label)[] Entries =
    {
        ("WORD", "단어"),
        ("VOCAPHONICS", "파닉스 단어"),
        ("PHONICS", "파닉스"),
        ("GRAMMAR", "문법"),
        ("SYNTAX", "구문"),
        ("READING", "리딩"),
        ("WRITING", "영작"),
        ("SPEAKING", "말하기"),
        ("LISTENING", "듣기"),
    };

    public static string Label(string code)
    {
        foreach (var (c, label) in Entries)
            if (c == code) return label;
        return code;
    }

    /// <summary>카탈로그 순서상의 자리. 모르는 코드는 맨 뒤.</summary>
    public static int IndexOf(string code)
    {
        for (var i = 0; i < Entries.Length; i++)
            if (Entries[i].Code == code) return i;
        return Entries.Length;
    }

    /// <summary>카탈로그 표시 순서로 늘어놓는다. 같은 자리끼리는 들어온 순서 그대로.</summary>
    public static IEnumerable<T> SortByOrder<T>(IEnumerable<T> items, Func<T, string> code) =>
        items.OrderBy(x => IndexOf(code(x)));
}
