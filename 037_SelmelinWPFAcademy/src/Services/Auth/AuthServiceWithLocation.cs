using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Diagnostics.Poly;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Auth;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;

namespace Selmelin.WPF.Academy.Services.Auth;

/// <summary>
/// Logs in through the teacher's PC server, stores the returned student and UserLoc data locally,
/// then builds the session from the local row.
/// </summary>
public class AuthServiceWithLocation : IAuthService
{
    private readonly SessionService _sessionService;
    private readonly DataDatabaseService _dataService;
    private readonly IApiService _apiService;
    private readonly AcademyContext _academyContext;

    public AuthServiceWithLocation(
        SessionService sessionService,
        DataDatabaseService dataService,
        IApiService apiService,
        AcademyContext academyContext)
    {
        _sessionService = sessionService;
        _dataService = dataService;
        _apiService = apiService;
        _academyContext = academyContext;
    }

    // ── 로그인 ────────────────────────────────────────────────────────────
    // 서버에 코드를 보내 인증 + UserLoc 동기화를 한 번에 처리한다.
    // 서버가 돌려준 정보를 로컬 DB 에 저장하고 세션을 구성한다.

    // 서버 POST /api/auth/login 응답 스키마
    // 역직렬화 시 PropertyNameCaseInsensitive 로 대소문자 무관하게 매핑.
    private class AuthLoginResponse
    {
        public int StudentId { get; set; }
        public string? AcademyCode { get; set; }
        public string? StudentCode { get; set; }
        public string? Name { get; set; }
        public int Level { get; set; }
        public bool OrientationCompleted { get; set; }
        public string? AuthToken { get; set; }
        public string? TokenExpiresAt { get; set; }
        public List<UserLocSync>? UserLocs { get; set; }
    }

    /// <summary>
    /// Returns a failure result with a Korean message for every expected problem instead of
    /// throwing; only local DB calls can still throw.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return LoginResult.Fail("코드를 입력해 주세요.");

        HttpResponseMessage response;
        try
        {
            // 통합 POST(/api/auth/login)로 인증 + UserLoc 전체 동기화를 한 번에 처리.
            response = await _apiService.PostRawAsync("/api/auth/login", new { code });
        }
        catch (HttpRequestException)
        {
            // A refused or unreachable connection means the teacher PC is likely off.
            return LoginResult.Fail("선생님 PC 가 켜져 있는지 확인해 주세요.");
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its timeout as TaskCanceledException, so it gets the same message
            // as an unreachable server.
            return LoginResult.Fail("선생님 PC 가 켜져 있는지 확인해 주세요.");
        }

        // 서버가 응답했지만 인증 실패(401) 등 오류인 경우 — 네트워크 실패와 구분해 명시적 안내.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return LoginResult.Fail("등록되지 않은 코드입니다.");
        }
        if (!response.IsSuccessStatusCode)
        {
            return LoginResult.Fail("로그인 처리 중 오류가 발생했습니다.");
        }

        var responseText = await response.Content.ReadAsStringAsync();

        // ── DTO 방식 역직렬화 ────────────────────────────────────────────
        // 서버 스키마 구조를 그대로 반영한 명시적 클래스 + PropertyNameCaseInsensitive 로
        // 안전하게 역직렬화한다.
        AuthLoginResponse? dto;
        try
        {
            dto = JsonSerializer.Deserialize<AuthLoginResponse>(
                responseText,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            // Any parse failure, not only JsonException, is reported as a malformed response.
            return LoginResult.Fail("서버 응답 형식이 올바르지 않습니다.");
        }

        // A JSON "null" body or a missing or non-positive StudentId is treated as no student.
        if (dto == null || dto.StudentId <= 0)
            return LoginResult.Fail("서버에서 받은 학생 정보가 비어 있습니다.");

        // 이후 서버 API 호출을 위해 인증 토큰을 세션에 저장
        _apiService.SetAuthToken(dto.AuthToken);
        // 서버가 내려준 학원 코드를 컨텍스트에 즉시 저장
        _academyContext.SetCode(dto.AcademyCode ?? "");

        // 서버가 돌려준 UserLoc 전체를 로컬 users/user_loc 에 저장.
        await _dataService.UpsertStudentFromServerAsync(
            dto.StudentId,
            dto.AcademyCode ?? "",
            dto.StudentCode ?? "",
            dto.Name ?? "",
            dto.Level,
            dto.OrientationCompleted,
            dto.AuthToken ?? "",
            dto.TokenExpiresAt ?? "",
            dto.UserLocs);

        PolyConsole.Info($"[Auth] 로컬 적재 완료 — studentCode={PolyConsole.Mask(dto.StudentCode)}");

        // Reads the student back by code so the session holds the local row rather than the raw
        // response.
        var student = await _dataService.GetStudentByCodeAsync(dto.StudentCode ?? "");
        if (student == null)
            return LoginResult.Fail("로컬 DB 저장 후 학생 조회에 실패했습니다.");

        // 세션 구성 — 코드가 곧 학생 코드
        _sessionService.Login(student.StudentCode, "student", student);

        return LoginResult.Ok("student", student);
    }

    // ── 위치 확인 ─────────────────────────────────────────────────────────
    public async Task<bool> VerifyLocationAsync()
    {
        try
        {
            // word_id=0 으로 빠른 연결 확인
            var response = await _apiService.GetRawAsync("/api/wordresult/0");
            if (response.IsSuccessStatusCode)
            {
                await _dataService.UpdateLastVerifiedAtAsync();
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    // ── 로그아웃 ──────────────────────────────────────────────────────────
    public Task LogoutAsync()
    {
        // Clears token and academy code before ending the session so no later call goes out with
        // the old credentials.
        _apiService.SetAuthToken(null);
        // 로그아웃 시 학원 컨텍스트 초기화
        _academyContext.Clear();
        _sessionService.Logout();
        return Task.CompletedTask;
    }
}
