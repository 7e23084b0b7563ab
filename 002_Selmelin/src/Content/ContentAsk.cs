using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Selmelin.Content;

/// <summary>
/// 교재 엔진의 단일 진입점. 질문 이름 + 인자 JSON → 답(JSON) 한 통.
///
///   - <see cref="Questions"/> : 경계 있는 질문 — 리플렉션으로 모은다
///   - <see cref="OpenNames"/> : 자유 질문 이름
///
/// 받는 인자에 대한 스키마는 없다 — 시그니처(<see cref="ContentAskDispatcher.BindArgs"/>)가 유일한 진실이다.
/// </summary>
public static class ContentAsk
{
    /// <summary>URL 기반 호출 라우트. 본문은 인자 JSON({ ... }, 없으면 {}), 응답은 답 JSON.</summary>
    public const string Route = "api/content/ask";

    /// <summary>자유 질문(open) 라우트.</summary>
    public const string OpenRoute = "api/content/ask-open";

    /// <summary>자유 질문 이름인가.</summary>
    public static bool IsOpen(string name) => Array.IndexOf(OpenNames, name) >= 0;

    /// <summary>질문 메서드 → 답 record 타입. 무답(Task)이면 null.</summary>
    public static Type ResultTypeOf(MethodInfo question)
    {
        // A non-generic Task has no answer type, so null here means the question returns nothing.
        if (!question.ReturnType.IsGenericType) return null;
        // Takes the first generic argument, so for Task<T> this is T.
        return question.ReturnType.GetGenericArguments()[0];
    }

    // ---- 자유 질문 ------------------------------------------------------------
    public static readonly string[] OpenNames =
    {
        nameof(ContentDbReader.GetLevelTestWordsByLevelAndBatchAsync),
        nameof(ContentDbReader.GetLevelTestGrammarByLevelAndBatchAsync),
        nameof(ContentDbReader.GetLevelTestReadingByLevelAsync),
        nameof(ContentDbReader.TryOpenAsync),
    };

    /// <summary>
    /// 경계 있는 질문표 — 이름→메서드. <see cref="ContentDbReader"/> 의 공개 인스턴스 Task 메서드를
    /// 리플렉션으로 모은다.
    /// </summary>
    public static IReadOnlyDictionary<string, MethodInfo> Questions { get; } = BuildQuestions();

    /// <summary>
    /// Only public instance methods declared on the reader itself and returning a Task become
    /// questions.
    /// </summary>
    private static Dictionary<string, MethodInfo> BuildQuestions()
    {
        var map = new Dictionary<string, MethodInfo>(StringComparer.Ordinal);
        foreach (var m in typeof(ContentDbReader).GetMethods(
                     BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            // Synchronous methods are left out, so only awaitable methods can be asked.
            if (!typeof(Task).IsAssignableFrom(m.ReturnType)) continue;
            if (m.IsSpecialName) continue;      // get_Questions 프로퍼티 잔재 가드
            // Overloads would share a name, so a duplicate fails when the table is built rather
            // than one silently replacing the other.
            if (map.ContainsKey(m.Name))
                throw new InvalidOperationException(
                    $"교재 질문 이름이 겹친다 — {m.Name} (읽기 부품의 메서드 이름은 하나씩이어야 한다)");
            map[m.Name] = m;
        }
        return map;
    }

    // ---- 공유 직렬화 설정 ------------------------------------------------------
    // JsonStringEnumConverter 를 넣지 않았다: enum 은 숫자로 직렬화된다.

    /// <summary>프로토콜 JSON — 인자 역직렬화와 답 직렬화에 같이 쓴다.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        IncludeFields = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };
}
