using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.Security;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Academy.Services.Network
{
    // -------------------------------------------------------------
    // CdnService — CDN 보안 URL 생성기
    // -------------------------------------------------------------
    // 목적:
    //   서버 발급 통행증(쿼리 문자열)을 붙인 보안 주소를 돌려준다.
    //
    // 방식:
    //   항상 CDN 주소 + 서버 발급 통행증을 붙인다.
    //   통행증은 중앙 서버에서 기기의 활성화 코드를 확인하고 받아온다.
    //   받아온 통행증은 만료(100분) 전까지 보관·재사용한다.
    //
    //   통행증을 받지 못하면 통행증 없는 주소를 돌려준다.
    //   fail-soft: 중앙 서버 통신 중 예외가 나도 앱은 멈추지 않는다.
    // -------------------------------------------------------------
    public class CdnService
    {
        private const string CloudFrontDomain = "https://cdn.example";

        // 통행증 발급 요청에 쓰는 응용 프로그램 구분값
        private const string ThisAppType = "academy";
        /// <summary>
        /// A fetched pass is reused for 100 minutes, counted from the moment it was received on
        /// this device.
        /// </summary>
        private const int PassUseMinutes = 100;

        private readonly ICentralServerApiService _centralApi;
        private readonly LogService _log;

        // 받아온 통행증(재사용)과 만료 시각(UTC)
        private string? _passQuery;
        private DateTime _passExpiresUtc = DateTime.MinValue;
        private readonly SemaphoreSlim _gate = new(1, 1);

        public CdnService(ICentralServerApiService centralApi, LogService log)
        {
            _centralApi = centralApi;
            _log = log;
        }

        /// <summary>
        /// 상대 경로를 보안 주소로 바꾼다.
        /// 예) GetSignedUrlAsync("data/ebooks/handbook/title.jpg")
        /// </summary>
        public async Task<string> GetSignedUrlAsync(string s3RelativePath)
        {
            if (string.IsNullOrWhiteSpace(s3RelativePath)) return string.Empty;
            // 이미 완성된 외부 주소라면 그대로 전달
            if (s3RelativePath.StartsWith("http")) return s3RelativePath;

            // A leading slash is trimmed so the URL never has a double slash after the domain.
            string url = $"{CloudFrontDomain}/{s3RelativePath.TrimStart('/')}";

            string pass = await GetPassAsync();
            // With no pass the bare URL is still returned, so a failed pass request does not stop
            // the caller.
            if (!string.IsNullOrEmpty(pass))
                url = $"{url}?{pass}";

            return url;
        }

        private async Task<string> GetPassAsync()
        {
            // This fast path avoids taking the lock while a cached pass is still valid.
            if (IsPassUsable()) return _passQuery!;

            await _gate.WaitAsync();
            try
            {
                // A second check after taking the lock stops concurrent callers from each
                // requesting a pass from the server.
                if (IsPassUsable()) return _passQuery!; // 대기 중 다른 호출이 받아왔을 수 있음

                var code = ActivationStore.Load(ThisAppType)?.Code;
                if (string.IsNullOrWhiteSpace(code))
                {
                    // 코드가 없으면 통행증을 받을 수 없다
                    _log.Info("[CdnService] 활성화 메모지에 코드가 없어 통행증을 받지 못했습니다.");
                    // Failures are not cached, so each later call tries again.
                    return string.Empty;
                }

                var pass = await _centralApi.GetCdnPassAsync(
                    code, ThisAppType, DeviceFingerprint.Get());

                if (pass == null)
                {
                    _log.Info("[CdnService] 통행증 요청 실패 — 중앙 서버 연결 불가");
                    return string.Empty;
                }
                if (!pass.Success || string.IsNullOrWhiteSpace(pass.Query))
                {
                    _log.Info($"[CdnService] 통행증 거부 — status={pass.Status}");
                    return string.Empty;
                }

                _passQuery = pass.Query;
                _passExpiresUtc = DateTime.UtcNow.AddMinutes(PassUseMinutes);
                _log.Info($"[CdnService] 통행증 발급 완료");

                // 응답에 콘텐츠 키가 포함된 경우 저장소에 보관한다.
                if (!string.IsNullOrWhiteSpace(pass.ContentKey))
                    ContentKeyStore.Save(pass.ContentKey);

                return _passQuery;
            }
            catch (Exception ex)
            {
                // fail-soft: 중앙 서버가 죽어도 앱은 계속 굴러간다
                _log.Error("[CdnService] 통행증 처리 중 오류", ex);
                // Any exception here, including one from the key store, results in an unsigned URL
                // rather than an error.
                return string.Empty;
            }
            finally
            {
                // The lock is released in finally so that every return path frees it.
                _gate.Release();
            }
        }

        private bool IsPassUsable()
        {
            return !string.IsNullOrEmpty(_passQuery) && DateTime.UtcNow < _passExpiresUtc;
        }
    }
}
