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
}
