namespace Selmelin.Learning.Kit.Syntax;

/// <summary>
/// 구문 시범 대본의 꼴 — 문장 계획(덩어리·꼴 머리·형식)과 시범 단계, 그리고 대사에 쓰는 조사 붙이기.
/// 구문 모듈과 읽기 모듈의 대본이 이 꼴을 함께 쓰고, 계획 짓기와 단계 짓기는 각 모듈의 대사 규칙으로 한다.
/// </summary>
public abstract class SyntaxScript
{
    /// <summary>문장 성분 한 덩어리 — 단어 자리·역할·종류·영어·뜻.</summary>
    public sealed class Chunk
    {
        public string Role { get; init; } = "";
        public string Kind { get; init; } = "";
        /// <summary>라벨 칸 표기 — 예: V(과거형).</summary>
        public string Symbol { get; init; } = "";
        public string Eng { get; init; } = "";
        public string Kor { get; init; } = "";
        /// <summary>칸에 적어 보이는 뜻 — 끝 문장부호를 뗀 뜻.</summary>
        public string Base { get; init; } = "";
        /// <summary>수식어의 물음말(언제·어디에서 …). 없으면 "".</summary>
        public string Ask { get; init; } = "";
        public int[] WordIndices { get; init; } = [];
        /// <summary>성분 단추에 종류 메뉴가 있어 종류까지 고르는 덩어리인가.</summary>
        public bool HasKindMenu { get; init; }
    }

    /// <summary>형식의 앞머리 낱말(There·Let's) — 해석하지 않거나 따로 적는 낱말.</summary>
    public sealed record LeadWord(int WordIndex, string Eng, string Kor);

    /// <summary>문장 형식(명령문·권유문·There be).</summary>
    public sealed record PlanForm(string Kind, string Label);

    /// <summary>한 문장의 시범 계획.</summary>
    public sealed class Plan
    {
        public string Text { get; init; } = "";
        public string UnitTitle { get; init; } = "";
        public string[] Words { get; init; } = [];
        public Chunk[] Chunks { get; init; } = [];
        public PlanForm? Form { get; init; }
        public LeadWord? Lead { get; init; }
        public string SKind { get; init; } = "";
        public string ScKind { get; init; } = "";
        public string VKind { get; init; } = "";
        /// <summary>수식어의 물음말을 교재가 적어 주었는가.</summary>
        public bool AskFromBook { get; init; }

        /// <summary>그 역할의 첫 덩어리 — 없으면 null.</summary>
        public Chunk? Find(string role) => Chunks.FirstOrDefault(c => c.Role == role);
    }

    public enum StepKind
    {
        Load,
        Say,
        Wait,
        Think,
        Blink,
        ClickWords,
        ClickButton,
        PickSub,
        ButtonOn,
        Slash,
        Underline,
        FormUnderline,
        FormTag,
        Label,
    }

    /// <summary>시범 한 단계. 어느 칸을 쓰는지는 <see cref="Kind"/> 에 따른다.</summary>
    public sealed class Step
    {
        public StepKind Kind { get; init; }
        /// <summary>Say 의 말, PickSub 의 종류, FormTag 의 표기.</summary>
        public string Text { get; init; } = "";
        public string Role { get; init; } = "";
        /// <summary>덩어리 자리. -1 이면 덩어리 없음(Say 에 WriteKor 면 꼴 머리).</summary>
        public int ChunkIndex { get; init; } = -1;
        public int[]? WordIndices { get; init; }
        public int Ms { get; init; }
        /// <summary>Wait 의 조정 손잡이 이름표.</summary>
        public string Timing { get; init; } = "";
        public bool Ok { get; init; }
        public bool Append { get; init; }
        public bool Hint { get; init; }
        public bool HandTo { get; init; }
        public bool PressWords { get; init; }
        public bool WithLabel { get; init; }
        public bool WriteKor { get; init; }
        public bool WithButton { get; init; }
        public bool KeepButton { get; init; }
        public bool PressButton { get; init; }
        public int[]? BlinkChunks { get; init; }
        public int[]? BlinkMs { get; init; }
    }

    private static string Clean(string? s) => (s ?? "").Trim().TrimEnd('.', '!', '?', ',');

    /// <summary>한글 끝 글자에 받침이 있는가. 한글이 아니면 없음으로 본다.</summary>
    public static bool KorEndsClosed(string? word)
    {
        var w = Clean(word);
        if (w.Length == 0) return false;
        var last = w[^1];
        return last is >= '가' and <= '힣' && (last - 0xAC00) % 28 != 0;
    }

    /// <summary>영어 낱말을 우리말로 읽을 때 받침으로 끝나는가(book·cat·Tom·It 은 받침, she·is 는 아님).</summary>
    public static bool EngEndsClosed(string? eng)
    {
        var w = Clean(eng).ToLowerInvariant();
        if (w.Length == 0) return false;
        if (w.EndsWith("ng") || w.EndsWith("ck")) return true;
        return w[^1] is 'k' or 'l' or 'm' or 'n' or 'p' or 't';
    }

    public static string WithGa(string word) => word + (KorEndsClosed(word) ? "이" : "가");

    public static string WithWa(string word) => word + (KorEndsClosed(word) ? "과" : "와");

    public static string WithEngGa(string eng) => eng + (EngEndsClosed(eng) ? "이" : "가");

    public static string WithEngNeun(string eng) => eng + (EngEndsClosed(eng) ? "은" : "는");

    private static readonly string[] Particles = ["은", "는", "이", "가", "을", "를"];

    /// <summary>뜻 끝의 조사(은·는·이·가·을·를) 하나를 뗀다: '소년은' → '소년'. 한 글자 말은 그대로.</summary>
    public static string StripParticle(string? kor)
    {
        var k = Clean(kor);
        return k.Length >= 2 && Particles.Any(p => k.EndsWith(p, StringComparison.Ordinal)) ? k[..^1] : k;
    }

    public static string RoleName(string role) => role switch
    {
        "S" => "주어",
        "V" => "동사",
        "O" => "목적어",
        "SC" => "보어",
        "OC" => "목적격 보어",
        "M" => "수식어",
        "F" => "문장형태",
        _ => role,
    };

    /// <summary>문장 형식 번호: 목적격 보어 5, 목적어 둘 4, 목적어 3, 보어 2, 그 밖 1.</summary>
    public static int PatternOf(Plan p)
    {
        if (p.Find("OC") != null) return 5;
        var objects = p.Chunks.Count(c => c.Role == "O");
        if (objects >= 2) return 4;
        if (objects == 1) return 3;
        return p.Find("SC") != null ? 2 : 1;
    }

    private static readonly HashSet<string> TimeWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "now", "today", "tonight", "yesterday", "tomorrow", "soon", "later", "then", "early", "late",
        "always", "sometimes", "often", "usually", "never", "ago", "again",
    };

    private static readonly HashSet<string> PlaceWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "here", "there", "home", "outside", "inside", "upstairs", "downstairs", "abroad", "away", "everywhere",
    };

    /// <summary>부사(구)의 물음말 — 때는 '언제', 곳은 '어디에서', '-ly' 부사는 '어떻게'. 모르면 null.</summary>
    public static string? AdverbAskOf(string? eng, string? kor)
    {
        var words = Clean(eng).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        if (words.Any(TimeWords.Contains)) return "언제";
        if (words.Any(PlaceWords.Contains) || Clean(kor).EndsWith("에서", StringComparison.Ordinal)) return "어디에서";
        return words[^1].EndsWith("ly", StringComparison.OrdinalIgnoreCase) ? "어떻게" : null;
    }
}
