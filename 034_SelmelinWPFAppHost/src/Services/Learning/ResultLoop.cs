/*
 * Sends queued results to the server and gathers replies. SyncNowAsync runs one round at a time
 * under a one-slot semaphore. Outboxes are visited in Order: each one hands over letters, and each
 * letter is posted, reported back as accepted or rejected, and has its reply recorded and its
 * attachments uploaded. Every inbox is then pulled for the current student. Replies live in a
 * dictionary of TaskCompletionSource keyed by module and key, so a waiter can arrive before or
 * after the reply. A send that throws or gets a 5xx response is not reported to its outbox at all.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Selmelin.Learning.Contract;
using Selmelin.WPF.AppHost.Services.Realtime;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.AppHost.Services.Learning;

/// <summary>
/// 결과 루프 — 모든 IResultOutbox 의 편지를 Order 순으로 꺼내 서버의 각 경로로 보내고,
/// 답장을 모듈에 돌려준 뒤 첨부를 올리고, 모든 IResultInbox 를 당겨 온다.
/// SignalR 로 온 푸시는 PushEvent 가 같은 받은편지함이 반영한다.
/// </summary>
public sealed class ResultLoop
{
    /// <summary>
    /// Passed to every outbox through the SyncRound of each round.
    /// </summary>
    public const int Limit = 100;

    private readonly IReadOnlyList<IResultOutbox> _outboxes;
    private readonly IReadOnlyList<IResultInbox> _inboxes;
    private readonly IApiService _api;
    private readonly SessionService _session;
    private readonly LogService _log;
    /// <summary>
    /// One slot, so overlapping SyncNowAsync calls wait for the running round to finish.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ConcurrentDictionary<(string Module, string Key), TaskCompletionSource<ScoreReply>> _replies = new();

    public ResultLoop(IEnumerable<IResultOutbox> outboxes, IEnumerable<IResultInbox> inboxes, IApiService api,
        SessionService session, LogService log, ISignalRConnectionManager? signalR = null)
    {
        // Outboxes are sorted by Order once, here, and each round walks them in that order.
        _outboxes = outboxes.OrderBy(o => o.Order).ToList();
        _inboxes = inboxes.ToList();
        _api = api;
        _session = session;
        _log = log;
        if (signalR is null) return;
        // Only inboxes that name a PushEvent subscribe. The handler discards the task, and
        // ApplyPushedAsync logs its failures.
        foreach (var inbox in _inboxes.Where(i => i.PushEvent is not null))
            signalR.On<JsonElement>(inbox.PushEvent!, payload => _ = ApplyPushedAsync(inbox, payload));
    }

    /// <summary>한 회차 — 겹쳐 부르면 앞 회차가 끝난 뒤 이어서 돈다.</summary>
    public async Task SyncNowAsync(bool deviceSweep = false)
    {
        await _gate.WaitAsync();
        try
        {
            var studentId = _session.CurrentStudent?.StudentId ?? 0;
            // The student id is 0 with no one signed in. Outboxes still run in that case, but the
            // inbox pull below is skipped.
            var round = new SyncRound(Limit, deviceSweep, studentId);
            foreach (var outbox in _outboxes)
            {
                // Each outbox has its own try, so one failing module does not stop the rest of the
                // round.
                try
                {
                    foreach (var letter in await outbox.TakeAsync(round))
                        await SendAsync(outbox, letter);
                    foreach (var file in await outbox.LeftoverAttachmentsAsync())
                        await UploadAsync(file);
                }
                catch (Exception ex) { _log.Error($"[결과 루프] {outbox.Module} 회차 실패", ex); }
            }
            if (studentId <= 0) return;
            foreach (var inbox in _inboxes)
            {
                try { await inbox.PullAsync(studentId); }
                catch (Exception ex) { _log.Error($"[결과 루프] {inbox.Name} 받기 실패", ex); }
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>그 편지의 답장. 아직 오지 않았으면 올 때까지(최대 timeout) 기다리고, 끝내 없으면 0점.</summary>
    public async Task<ScoreReply> WaitReplyAsync(string module, string resultKey, TimeSpan timeout)
    {
        // If the waiter comes first, this creates an empty slot that Keep fills later.
        // Continuations run asynchronously, so waiting code does not run inside Keep during the
        // sync round. On timeout, 0 points are returned and the slot stays.
        var slot = _replies.GetOrAdd((module, resultKey), _ => new(TaskCreationOptions.RunContinuationsAsynchronously));
        var done = await Task.WhenAny(slot.Task, Task.Delay(timeout));
        return done == slot.Task ? slot.Task.Result : ScoreReply.Points(0);
    }

    private async Task SendAsync(IResultOutbox outbox, ResultLetter letter)
    {
        HttpResponseMessage response;
        try
        {
            // A letter carrying a file is posted as a file upload. Any other letter posts its body
            // to its route.
            response = letter.File is { } file
                ? await _api.PostFileRawAsync(file.Route, file.Path, file.Fields)
                : await _api.PostRawAsync(letter.Route, letter.Body);
        }
        catch (Exception ex)
        {
            // The outbox is told nothing about a send that throws.
            _log.Warning($"[결과 루프] {letter.Module} {letter.Key} 보내지 못함 — 다음 회차에", ex);
            return;
        }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            // Server errors (500 and up) are handled like a failed send and are not reported to
            // the outbox.
            if ((int)response.StatusCode >= 500)
            {
                _log.Warning($"[결과 루프] {letter.Module} {letter.Key} HTTP {(int)response.StatusCode} — 다음 회차에");
                return;
            }
            var reply = Parse(text);
            // Success only counts when the reply is a JSON object whose success value is the
            // literal true. A string "true" or 1 fails.
            var success = reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("success", out var s)
                && s.ValueKind == JsonValueKind.True;
            // A status below 500 that is not success (e.g. 400), or a missing success flag when
            // the letter requires one, marks the letter rejected.
            if (!response.IsSuccessStatusCode || (letter.RequireSuccessFlag && !success))
            {
                _log.Error($"[결과 루프] {letter.Module} {letter.Key} 거부 HTTP {(int)response.StatusCode} body={text}");
                await outbox.RejectedAsync(letter);
                return;
            }
            await outbox.AcceptedAsync(letter, reply);
            _log.Info($"[결과 루프] {letter.Module} {letter.Key} 보냄 {letter.Note}");
            Keep(letter, reply);
        }
        // Runs only for accepted letters, after the response is disposed. The sent file is deleted
        // and then the attachments are uploaded.
        if (letter.File is { } sent) DeleteFile(sent.Path);
        foreach (var attachment in letter.Attachments)
            await UploadAsync(attachment);
    }

    private async Task UploadAsync(LetterAttachment file)
    {
        try
        {
            using var response = await _api.PostFileRawAsync(file.Route, file.Path, file.Fields);
            if (!response.IsSuccessStatusCode)
            {
                _log.Warning($"[결과 루프] 첨부 {file.What} HTTP {(int)response.StatusCode} — 다음 회차에");
                return;
            }
            // The file is deleted only after a successful upload. On any failure it stays on disk.
            DeleteFile(file.Path);
        }
        catch (Exception ex) { _log.Warning($"[결과 루프] 첨부 {file.What} 올리지 못함 — 다음 회차에", ex); }
    }

    private void Keep(ResultLetter letter, JsonElement reply)
    {
        var points = 0;
        var extras = new Dictionary<string, int>();
        if (reply.ValueKind == JsonValueKind.Object)
        {
            // A missing or non-integer awardedPoints leaves 0. For extras, only integer values are
            // kept: {"a":2,"b":"x"} yields a=2.
            if (reply.TryGetProperty("awardedPoints", out var p) && p.TryGetInt32(out var n)) points = n;
            if (reply.TryGetProperty("extras", out var x) && x.ValueKind == JsonValueKind.Object)
                foreach (var e in x.EnumerateObject())
                    if (e.Value.TryGetInt32(out var v)) extras[e.Name] = v;
        }
        var answer = new ScoreReply(points, extras);
        var slot = _replies.GetOrAdd((letter.Module, letter.Key), _ => new(TaskCreationOptions.RunContinuationsAsynchronously));
        // If the slot already holds a reply that was not forgotten, it is replaced with a new
        // completed slot so later waiters see the newest reply.
        if (slot.TrySetResult(answer)) return;
        var fresh = new TaskCompletionSource<ScoreReply>();
        fresh.SetResult(answer);
        _replies[(letter.Module, letter.Key)] = fresh;
    }

    /// <summary>앞서 받은 답장을 잊는다 — 같은 편지를 다시 보낸 뒤의 답장을 기다리게.</summary>
    public void Forget(string module, string resultKey) => _replies.TryRemove((module, resultKey), out _);

    private async Task ApplyPushedAsync(IResultInbox inbox, JsonElement payload)
    {
        try { await inbox.ApplyPushedAsync(payload); }
        catch (Exception ex) { _log.Error($"[결과 루프] {inbox.Name} 푸시 반영 실패", ex); }
    }

    private static JsonElement Parse(string text)
    {
        // Blank or invalid text gives a default JsonElement. That fails every Object check, so
        // success is false and points are 0.
        try { return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<JsonElement>(text); }
        catch (JsonException) { return default; }
    }

    private void DeleteFile(string path)
    {
        // A failed delete is only logged. The upload has already counted as done.
        try { File.Delete(path); }
        catch (Exception ex) { _log.Warning($"[결과 루프] 올린 파일 지우기 실패 {path}", ex); }
    }
}
