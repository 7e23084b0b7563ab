using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Selmelin.WPF.Common.Models.Result;

namespace Selmelin.WPF.Common.Services.Network.ApiClients;

/// <summary>
/// 내기록(나의 수학 여행) — GET /api/results/record/{studentId}/units
///   ?module=resonance&level=3를 묻는다. 웹의 내기록 판이 그리려고 묻는 그 물음이다.
///   이 PC는 Result_Session_Log 본줄을 못 읽으니(RO에 EXECUTE만 있다) '지나갔는가'(LastInning)·
///   '얻은 점수'(BestScore)는 미니서버가 읽어 준다.
/// </summary>
public class StudentRecordApiClient
{
    private readonly IApiService _api;
    private readonly ILogger<StudentRecordApiClient>? _logger;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public StudentRecordApiClient(IApiService api, ILogger<StudentRecordApiClient>? logger = null)
    {
        _api = api;
        _logger = logger;
    }

    /// <summary>서버 sp_get_results_unit 행(= 웹 sp_get_results_unit 모양, PascalCase). 웹·아이폰은
    /// unit_no/last_inning 스네이크로 읽지만 여기는 C#라 이 매퍼로 고정한다.</summary>
    public sealed class UnitRecord
    {
        public string   Module     { get; set; } = "";
        public int      Level      { get; set; }
        public long     UnitNo     { get; set; }
        public int      LastInning { get; set; }
        public int      BestScore  { get; set; }
        public bool     Completed  { get; set; }
        public int?     WriteScore { get; set; }
        public int?     SpeakScore { get; set; }
    }

    /// <summary>module = resonance|syntax|pattern|route|vocab, level = 0(전체)·1·2(초급)·3·4(중급).</summary>
    public Task<List<UnitRecord>?> GetUnitsAsync(int studentId, string module, int? level = null, long? unit = null)
    {
        // The module value goes into the query unescaped, so callers must pass one of the plain
        // module names listed above.
        var endpoint = $"/api/results/record/{studentId}/units?module={module}";
        // A level of null, 0 or a negative number adds no level filter, so 0 means every level.
        if (level is > 0) endpoint += $"&level={level}";
        // A unit of 0 is still sent, because only null leaves the unit filter out.
        if (unit != null) endpoint += $"&unit={unit}";
        return GetAsync<List<UnitRecord>>(endpoint);
    }

    /// <summary>(성공 여부, 행) — 성공만 true이고, 못 물었을 때 행은 "시작 안 함" 빈 행.
    /// 호출부는 board.units[unit] = row로 그대로 넣는다.</summary>
    public async Task<(bool ok, UnitRecord row)> GetUnitAsync(int studentId, string module, int? level, long unit)
    {
        var list = await GetUnitsAsync(studentId, module, level, unit);
        if (list == null)
        {
            // On failure the caller still gets a blank row carrying the requested module, level
            // and unit, so it can be stored without a null check; a null level becomes 0.
            return (false, new UnitRecord
            {
                Module = module, Level = level ?? 0, UnitNo = unit,
            });
        }

        // 웹 getJSON(...).catch(() => ({ completed:false })) — 어떤 실패든 '시작 안 함'으로 얼버무린다.
        return (true, list.FirstOrDefault() ?? new UnitRecord
        {
            Module = module, Level = level ?? 0, UnitNo = unit,
        });
    }

    /// <summary>이 모듈에서 진행이 있는 과 → 지나간 관문. 못 물었으면 null(호출부가 로컬로 셈).</summary>
    public async Task<Dictionary<long, int>?> GetUnitInningsAsync(int studentId, string module)
    {
        var list = await GetUnitsAsync(studentId, module);
        // ToDictionary throws on a duplicate UnitNo, for example the same unit returned for two
        // levels when no level filter is sent.
        return list?.ToDictionary(u => u.UnitNo, u => u.LastInning);
    }

    /// <summary>이 모듈에서 3단계까지 깬 과(unit_id). 못 물었으면 null.</summary>
    public async Task<HashSet<long>?> GetCompletedUnitsAsync(int studentId, string module)
    {
        var list = await GetUnitsAsync(studentId, module);
        // Only rows flagged Completed are kept, and duplicate unit numbers collapse into one
        // entry.
        return list?.Where(u => u.Completed).Select(u => u.UnitNo).ToHashSet();
    }

    /// <summary>자연이 다음 덩이를 정할 때의 좌표(= 웹·아이폰 모양) — 서버 바(bar) 한 줄.</summary>
    public sealed class ReadingNext
    {
        public int  Seq    { get; set; }
        public int  Level  { get; set; }
        public int  SlotNo { get; set; }
        public int  Chapter { get; set; }
        public int? BookId { get; set; }
    }

    /// <summary>이 PC가 깬 덩이의 번호(= 웹 readingSeqOf, 아이폰 gNite.ReadingSeqOf)다.
    /// '지금' 덩이는 로그인 때의 determineCurrent가 BookRead에서 미리 셈 — 이어짐은 이 물음이 맡는다.</summary>
    public Task<ReadingNext?> GetReadingNextAsync(int studentId, int afterSeq)
        => GetAsync<ReadingNext>($"/api/students/{studentId}/reading-next?after={afterSeq}");

    /// <summary>내기록 묶음 — 기간 안에 마친 산책을 최근 것부터 돌린다. 못 물었으면 null.</summary>
    public async Task<List<StudentHistoryEntry>?> GetHistoryAsync(int studentId, DateTime from, DateTime to)
    {
        var raw = await GetAsync<List<HistoryEntryDto>>(
            $"/api/results/record/{studentId}/history?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}");
        if (raw == null)
            return null;
        var list = new List<StudentHistoryEntry>();
        foreach (var r in raw)
        {
            // A row whose CompletedAt is null or cannot be parsed is dropped without any log, so
            // the list can hold fewer entries than the server sent.
            if (!DateTime.TryParse(r.CompletedAt, out var dt))
                continue;
            list.Add(new StudentHistoryEntry
            {
                ModuleName   = r.ModuleName,
                ResultId     = r.ResultId,
                UnitNo       = r.UnitNo,
                Inning       = r.Inning,
                Score        = r.Score,
                TotalCount   = r.TotalCount,
                CorrectCount = r.CorrectCount,
                CompletedAt  = dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt,
                IsExtra      = r.IsExtra,
            });
        }
        // Newest first. Entries with equal times keep no guaranteed order between them beyond what
        // the server sent.
        return list.OrderByDescending(e => e.CompletedAt).ToList();
    }

    private sealed class HistoryEntryDto
    {
        public string ModuleName   { get; set; } = "";
        public long   ResultId     { get; set; }
        public int    UnitNo       { get; set; }
        public int    Inning       { get; set; }
        public int?   Score        { get; set; }
        public int    TotalCount   { get; set; }
        public int    CorrectCount { get; set; }
        public string? CompletedAt { get; set; }
        public bool   IsExtra      { get; set; }
    }

    /// <summary>구문 문장 id와 마지막으로 본 구성 한 줄.</summary>
    private sealed class SyntaxSeenDto
    {
        public int     SentenceId { get; set; }
        public string? LastSeen   { get; set; }
    }

    /// <summary>구문 문장 id → '내가 가장 최근에 고른 구성'(Question_Instance.instance_code).
    /// 쓰기판(syntax_write.go)이 sentences.json 구성 대신 이 구성을 냄 —
    /// _pro_units.go(_proUnitFiles)가 ..._구성001.syx로 돌려 보내, 푼 문장이 새로고침해도 같은 글이다.</summary>
    public async Task<Dictionary<int, string>?> GetSyntaxSeenAsync(int studentId)
    {
        var raw = await GetAsync<List<SyntaxSeenDto>>($"/api/results/record/{studentId}/syntax-seen");
        // A null LastSeen becomes an empty string, and a duplicate SentenceId makes ToDictionary
        // throw, which surfaces as an exception rather than null.
        return raw?.ToDictionary(r => r.SentenceId, r => r.LastSeen ?? "");
    }

    /// <summary>성공해도 빈 JSON("null")으로 오면 Deserialize가 null을 낸다 — NRE 없이 null 경로로
    /// 떨어진다(웹도 JSON.parse 결과가 null이면 그대로 멈춘다).</summary>
    private async Task<T?> GetAsync<T>(string endpoint) where T : class
    {
        try
        {
            using var response = await _api.GetRawAsync(endpoint);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("[내기록] GET {Endpoint} — HTTP {Status}", endpoint, (int)response.StatusCode);
                return null;
            }
            // The case-insensitive option lets the server's PascalCase or camelCase keys fill
            // these properties.
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), JsonOpts);
        }
        catch (Exception ex)
        {
            // Every failure returns null; callers such as GetUnitInningsAsync pass that null on so
            // the caller can work from local rows instead.
            _logger?.LogWarning(ex, "[내기록] GET {Endpoint} — 미니서버에 못 물음(이 PC 오늘 줄로 셈)", endpoint);
            return null;
        }
    }
}
