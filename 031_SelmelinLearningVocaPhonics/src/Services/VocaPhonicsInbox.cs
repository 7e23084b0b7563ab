/*
 * Applies score corrections made elsewhere to the local database, by two routes. PullAsync asks
 * the server for every correction for one student and applies each row, while ApplyPushedAsync
 * applies a single correction delivered as a push payload. Both deserialize into the private
 * Correction shape and hand its fields to ApplyVocaPhonicsCorrectionAsync, whose true result they
 * treat as a local change. Exceptions become false, logged as Info on the pull and as Error on the
 * push.
 */
using System.Text.Json;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.VocaPhonics.Services
{
    /// <summary>
    /// VOCAPHONICS — 선생님/운영팀이 만든 정정을 받아 로컬에 반영한다(PLAN-009).
    /// 미니서버에 올라간 정정을 main이 궁금해하면 직접 묻는다 + 원격 푸시도 받는다.
    /// </summary>
    public sealed class VocaPhonicsInbox : IResultInbox
    {
        private readonly IApiService _api;
        private readonly DataDatabaseService _dataDb;
        private readonly LogService _log;

        public VocaPhonicsInbox(IApiService api, DataDatabaseService dataDb, LogService log)
        {
            _api = api; _dataDb = dataDb; _log = log;
        }

        public string Name => "VOCAPHONICS";
        public string PushEvent => "VocaPhonicsCorrected";

        /// <summary>
        /// Case-insensitive matching lets camelCase JSON such as "unitId" bind to UnitId.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

        /// <summary>내 정정 묶음 — sync_vocaphonics.php의 rows 원소와 모양이 맞물린다.</summary>
        private sealed class Correction
        {
            /// <summary>
            /// Read only on the push path; PullAsync uses its own studentId argument instead.
            /// </summary>
            public int StudentId { get; set; }
            public long UnitId { get; set; }
            public int Inning { get; set; }
            public int TotalCount { get; set; }
            public int CorrectCount { get; set; }
            public int Score { get; set; }
            /// <summary>
            /// Stays an empty list when the JSON omits the field.
            /// </summary>
            public List<long> CorrectWordIds { get; set; } = new();
        }

        /// <summary>정정 반영 따라잡기 — 미니서버에 올라간 내 정정을 직접 묻는다.</summary>
        public async Task<bool> PullAsync(int studentId)
        {
            try
            {
                var json = await _api.GetAsync($"/api/vocaphonicsresult/student/{studentId}");
                // A JSON null body deserializes to null, so it is replaced with an empty list; the
                // loop then runs zero times and the method returns false.
                var rows = JsonSerializer.Deserialize<List<Correction>>(json, JsonOpts) ?? new();
                // Becomes true if at least one row reports a change, and later rows are still
                // applied after that.
                var changed = false;
                foreach (var r in rows)
                {
                    if (await _dataDb.ApplyVocaPhonicsCorrectionAsync(
                            studentId, r.UnitId, r.Inning, r.TotalCount, r.CorrectCount, r.Score, r.CorrectWordIds))
                    {
                        changed = true;
                        _log.Info($"[정정 반영-파닉스단어] unit={r.UnitId} inning={r.Inning} → {r.Score}점");
                    }
                }
                return changed;
            }
            catch (System.Exception e)
            {
                // 미니서버 없는 장비에서 실패해도 상관없는 시도 — 그래서 Error가 아니라 Info.
                _log.Info($"[정정 반영-파닉스단어] 따라잡기 건너뜀 (미니서버 없음?) — {e.Message}");
                // A failed pull returns the same false as a pull with nothing to change, so
                // callers cannot tell the two apart.
                return false;
            }
        }

        /// <summary>원격 푸시 — 구독 중 정정 푸시를 받아 반영한다.</summary>
        public async Task<bool> ApplyPushedAsync(JsonElement payload)
        {
            try
            {
                var r = JsonSerializer.Deserialize<Correction>(payload, JsonOpts);
                // A JSON null payload yields null and ends here without touching the database.
                if (r == null) return false;
                var changed = await _dataDb.ApplyVocaPhonicsCorrectionAsync(
                    r.StudentId, r.UnitId, r.Inning, r.TotalCount, r.CorrectCount, r.Score, r.CorrectWordIds);
                // Logged whether or not anything changed, unlike the pull, which logs only rows
                // that changed.
                _log.Info($"[정정 반영-파닉스단어] 푸시 student={r.StudentId} unit={r.UnitId} inning={r.Inning} → {r.Score}점 (changed={changed})");
                return changed;
            }
            catch (System.Exception e)
            {
                _log.Error("[정정 반영-파닉스단어] 푸시 처리 실패", e);
                return false;
            }
        }
    }
}
