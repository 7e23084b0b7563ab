using Microsoft.Extensions.Logging;
using Selmelin.WPF.Academy.Services.Network.ApiClients;

namespace Selmelin.WPF.Academy.Services.Learning.Sessions
{
    /// <summary>
    /// 모듈 페이지 단위 session 수명 관리 헬퍼.
    ///
    /// 사용법 (페이지 클래스 필드):
    ///   private readonly LearningSessionScope _scope;
    ///   public WordMasteryPage(... LearningSessionScope scope ...) {
    ///       _scope = scope;
    ///       _scope.StartAsync(_academyCode, _studentId, "word_mastery");
    ///   }
    ///
    /// 사용법 (결과 팝업 표시 직후):
    ///   await _scope.CompleteAsync();
    ///
    /// 페이지 UnloadedEvent 에서 Dispose (별도 null 체크 불필요):
    ///   this.Unloaded += (_, _) => _scope.Dispose();
    ///
    /// 설계 원칙:
    /// - CompleteAsync 가 먼저 끝나야 Dispose 가 no-op (이중 알림 차단)
    /// - Dispose 가 먼저면 fire-and-forget 으로 abandoned 호출 — UI thread 블록 방지
    /// - abandoned 전송 예외는 내부에서 삼킨다 (세션 기록 실패가 UX 를 깨지 않도록)
    /// </summary>
    public sealed class LearningSessionScope : IDisposable
    {
        private readonly LearningSessionApiClient _client;
        private readonly ILogger<LearningSessionScope>? _logger;

        /// <summary>
        /// 0 means no session exists. StartAsync refuses to restart once this is positive, and
        /// Dispose skips reporting while it is not.
        /// </summary>
        private long _sessionId;
        private bool _completed;   // EndAsync(completed) 호출 완료
        private bool _disposed;

        /// <summary>외부에서 sessionId 가 필요하면 읽기 가능</summary>
        public long SessionId => _sessionId;

        public LearningSessionScope(LearningSessionApiClient client, ILogger<LearningSessionScope>? logger = null)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _logger = logger;
        }

        /// <summary>페이지 진입(Start) 시점에 호출. 동일 인스턴스로 두 번 Start 방지.</summary>
        public async Task StartAsync(string academyCode, int studentId, string moduleName)
        {
            if (_disposed)
            {
                _logger?.LogWarning(
                    "[LearningSessionScope] StartAsync called after Dispose — ignored (student={StudentId} module={Module})",
                    studentId, moduleName);
                return;
            }
            if (_sessionId > 0)
            {
                _logger?.LogWarning(
                    "[LearningSessionScope] StartAsync called twice — ignored (existing sessionId={SessionId})",
                    _sessionId);
                return;
            }

            // 예외는 호출자에게 그대로 전파
            _sessionId = await _client.StartAsync(academyCode, studentId, moduleName);
        }

        /// <summary>결과 팝업에서 "완료" 누를 때 호출. Dispose 가 후속으로 호출돼도 중복 전송 안 함.</summary>
        public async Task CompleteAsync()
        {
            if (_completed) return;
            if (_disposed) return;          // Dispose 가 먼저면 completed 호출 시도 안 함
            // The flag is set before the await. A Dispose during the call then skips "abandoned",
            // and a repeat call does not resend. If EndAsync throws, the exception reaches the
            // caller and the session is still treated as completed.
            _completed = true;
            await _client.EndAsync(_sessionId, "completed");
        }

        /// <summary>
        /// 페이지 Unloaded 이벤트에서 호출. CompleteAsync 가 이미 완료됐으면 no-op.
        /// 그렇지 않으면 fire-and-forget 으로 abandoned 전송. UI thread 블록 금지.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // This is set before the other checks, so a second Dispose returns at once even when
            // the first sent nothing.
            _disposed = true;

            if (_completed) return;           // 완료 보고 이미 끝남 → 추가 호출 불필요
            if (_sessionId <= 0) return;      // Start 가 실패/미호출 → 보고할 세션 없음

            // fire-and-forget: 예외는 메서드 내부에서 self-swallow
            _ = FireAndForgetEndAsync(_sessionId);
        }

        /// <summary>
        /// The id is passed in, not read from the field. The returned task is discarded, so every
        /// exception must be caught here.
        /// </summary>
        private async Task FireAndForgetEndAsync(long sessionId)
        {
            try
            {
                await _client.EndAsync(sessionId, "abandoned");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex,
                    "[LearningSessionScope] fire-and-forget abandoned end failed sessionId={SessionId}",
                    sessionId);
            }
        }
    }
}
