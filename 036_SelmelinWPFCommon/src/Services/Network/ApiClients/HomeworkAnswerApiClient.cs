using Microsoft.Extensions.Logging;
using Selmelin.Shared.Academy;
using System.Text.Json;

namespace Selmelin.WPF.Common.Services.Network.ApiClients;

/// <summary>숙제 출력물 정답 API 클라이언트. <see cref="IApiService"/>를 그대로 쓴다.</summary>
public class HomeworkAnswerApiClient
{
    readonly IApiService _api;
    readonly ILogger<HomeworkAnswerApiClient>? _logger;

    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public HomeworkAnswerApiClient(IApiService api, ILogger<HomeworkAnswerApiClient>? logger = null)
    {
        _api = api;
        _logger = logger;
    }

    /// <summary>
    /// The month is formatted as yyyy-MM, so any day inside the month asks for the same month.
    /// </summary>
    public static string Endpoint(int studentId, DateTime month) =>
        $"/api/worksheet-prints/homework-answers/{studentId}?month={month:yyyy-MM}";

    /// <summary>한 달의 정답. 실패하면 <c>null</c>.</summary>
    public virtual async Task<HomeworkAnswerMonth?> GetMonthAsync(int studentId, DateTime month)
    {
        var endpoint = Endpoint(studentId, month);
        try
        {
            // Any non-success status, network error or bad JSON all become null, so callers cannot
            // tell the failures apart.
            using var res = await _api.GetRawAsync(endpoint);
            if (!res.IsSuccessStatusCode)
            {
                _logger?.LogWarning("[숙제정답] GET {Endpoint} — HTTP {Status}", endpoint, (int)res.StatusCode);
                return null;
            }
            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<HomeworkAnswerMonth>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "[숙제정답] GET {Endpoint} — 미니서버에 못 물음", endpoint);
            return null;
        }
    }

    /// <summary>
    /// 열린 본이 하나라도 있나. 14일까지는 이번 달·지난달 둘, 그 밖엔 이번 달만.
    /// </summary>
    public async Task<bool> HasOpenAsync(int studentId, DateTime today)
    {
        // Months are asked in order and it stops at the first one that has an open sheet, so the
        // previous month is often never fetched.
        foreach (var month in MonthsToAsk(today))
        {
            var got = await GetMonthAsync(studentId, month);
            if (got is not null && HasOpen(got))
                return true;
        }
        return false;
    }

    /// <summary>물을 달. 같은 달을 두 번 묻지 않는다.</summary>
    public static IEnumerable<DateTime> MonthsToAsk(DateTime today)
    {
        var first = new DateTime(today.Year, today.Month, 1);
        yield return first;
        // Through day 14 the previous month is also asked; e.g. 14 March asks March then February,
        // while 15 March asks only March.
        if (today.Day <= 14)
            yield return first.AddMonths(-1);
    }

    /// <summary>열린 본이 하나라도 있나. 공개만 되고 본이 없는 날은 세지 않는다.</summary>
    public static bool HasOpen(HomeworkAnswerMonth month) =>
        month.Days.Any(d => d.IsOpen && d.Sheets.Count > 0);
}
