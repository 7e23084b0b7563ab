using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace Selmelin.Content;

/// <summary>
/// 이름→JSON 질문의 디스패처 본체.
/// 인자는 JsonElement 로 들어와 파라미터 이름별로 형식을 맞춰 호출한다.
/// </summary>
public static class ContentAskDispatcher
{
    /// <summary>
    /// 답. <see cref="Found"/>=false 면 교재에 그런 질문이 없다.
    /// <see cref="BadArgs"/>=true 는 이름은 있지만 받은 인자로 부를 수 없을 때.
    /// </summary>
    public sealed record Answer(bool Found, bool BadArgs, string Json, string Error)
    {
        /// <summary>
        /// NotFound and Bad both carry a null Json, so callers must check Found and BadArgs before
        /// reading it.
        /// </summary>
        public static Answer NotFound => new(Found: false, BadArgs: false, Json: null, Error: "그런 질문이 없다");
        public static Answer Bad(string why) => new(Found: true, BadArgs: true, Json: null, Error: why);
    }

    /// <summary>
    /// 질문 이름으로 <see cref="ContentAsk.Questions"/> 에서 메서드를 찾아 부르고, 답을 JSON 으로 돌린다.
    /// </summary>
    public static async Task<Answer> AskAsync(
        ContentDbReader reader, string name, JsonElement? args)
    {
        if (!ContentAsk.Questions.TryGetValue(name, out var method))
            return Answer.NotFound;

        object[] invokeArgs;
        try
        {
            // Only binding errors are turned into a BadArgs answer; an exception thrown by the
            // question itself is not caught here.
            invokeArgs = BindArgs(method, args);
        }
        catch (ArgumentException ex)
        {
            return Answer.Bad(ex.Message);
        }
        catch (JsonException ex)
        {
            return Answer.Bad("인자 모양이 틀렸다 — " + ex.Message);
        }

        // Invoke blocks nothing; the returned task is awaited next, and a faulted task rethrows
        // its exception here.
        var task = (Task)method.Invoke(reader, invokeArgs);
        await task.ConfigureAwait(false);

        var resultType = ContentAsk.ResultTypeOf(method);
        // Questions with no answer type reply with the JSON literal null.
        if (resultType == null)
            return new Answer(Found: true, BadArgs: false, Json: "null", Error: null);

        // Result is read by reflection because T is known only at run time; the task has already
        // completed, so this does not block.
        var result = task.GetType().GetProperty("Result").GetValue(task);   // Task<T>.Result
        return new Answer(
            Found: true, BadArgs: false,
            Json: JsonSerializer.Serialize(result, resultType, ContentAsk.Json),
            Error: null);
    }

    /// <summary>
    /// 한 호출의 인자 파라미터 바인딩.
    /// 인자 하나를 파라미터 형식에 맞춰 deserialize 한다. 인자가 없으면 기본값을 쓰고,
    /// 기본값도 없으면 <see cref="ArgumentException"/> 을 던진다.
    /// </summary>
    public static object[] BindArgs(MethodInfo method, JsonElement? args)
    {
        // Values are built in parameter order, so the array lines up with Invoke's arguments.
        var parameters = method.GetParameters();
        var values = new object[parameters.Length];

        // Argument names match parameters case-insensitively; with duplicate keys, the last one
        // wins.
        var byName = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // A missing, null or undefined argument body counts as an empty object, so defaults still
        // apply.
        if (args is { ValueKind: JsonValueKind.Object } obj)
            foreach (var prop in obj.EnumerateObject())
                byName[prop.Name] = prop.Value;
        else if (args is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) })
            throw new ArgumentException("인자는 JSON 한 덩어리({ ... })여야 한다");

        for (int i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            // A key whose value is undefined is treated as absent and falls through to the
            // default.
            if (byName.TryGetValue(p.Name, out var el) && el.ValueKind != JsonValueKind.Undefined)
            {
                // An explicit JSON null is passed as null even to value-type parameters, and
                // Invoke then rejects it.
                values[i] = el.ValueKind == JsonValueKind.Null
                    ? null
                    : JsonSerializer.Deserialize(el.GetRawText(), p.ParameterType, ContentAsk.Json);
            }
            else if (p.HasDefaultValue)
            {
                values[i] = p.DefaultValue;   // C# 기본값 존중
            }
            else
            {
                // A parameter with no value and no default fails the whole call, which comes back
                // as BadArgs.
                throw new ArgumentException("인자가 빠졌다 — " + p.Name);
            }
        }
        return values;
    }
}
