/*
 * Tests portfolio results and recordings against a fresh SQLite file and a temp recording folder.
 * Saved results are drained as letters, and each letter carries its recording as an attachment
 * when a file exists. Tests also check recording file naming, splitting one recorded take into
 * pieces, and the audio timings in the served content and the seeded book.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Selmelin.Content;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Portfolio.Services;
using Selmelin.Learning.Portfolio.ViewModels;
using Selmelin.Shared.Academy;
using Selmelin.Tests.Content;
using Selmelin.Tests.Points;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network.ApiClients;

namespace Selmelin.Tests.Portfolio;

public sealed class PortfolioTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-portfolio-").FullName;
    private readonly DataDatabaseService _db;
    private readonly PortfolioRecordingStore _recordings;

    public PortfolioTests()
    {
        _db = new DataDatabaseService(Path.Combine(_dir, "data.db"));
        // Recordings go to a rec folder beside data.db, inside the same temp directory, so Dispose
        // removes both.
        _recordings = new PortfolioRecordingStore(new FileRecordingStore(Path.Combine(_dir, "rec")));
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Saves a result for student 201 and story 12, and returns the new result uid that letters use
    /// as their key. The unit's own number is derived as unitId - 100.
    /// </summary>
    private Task<string> SaveAsync(int unitId) =>
        _db.SavePortfolioResultAsync(201, 7, 12, unitId, unitId - 100, 3, 95, new DateTime(2025, 6, 3, 10, 0, 0));

    [Fact]
    public async Task Recording_is_taken_with_its_file_and_accepted_or_refused_letters_are_not_retaken()
    {
        await _db.InitializeAsync();
        var outbox = new PortfolioResultOutbox(_db, _recordings);
        var withFile = await SaveAsync(101);
        var path = _recordings.Save(201, 101, withFile, new byte[100]);
        var noFile = await SaveAsync(102);

        var letters = await outbox.TakeAsync(new SyncRound(10, false, 201));
        // Letters come out in save order, and the key of each is its result uid.
        Assert.Equal([withFile, noFile], letters.Select(l => l.Key));
        var sent = letters[0];
        var attachment = Assert.Single(sent.Attachments);
        // The attachment carries the file path, the upload route and the result uid as a form
        // field.
        Assert.Equal((path, "/api/portfolio/recording", withFile), (attachment.Path, attachment.Route, attachment.Fields["resultUid"]));
        Assert.Empty(letters[1].Attachments);
        var body = JsonSerializer.SerializeToElement(sent.Body);
        Assert.Equal((12, 101, 95), (body.GetProperty("StoryId").GetInt32(), body.GetProperty("UnitId").GetInt32(), body.GetProperty("DurationSec").GetInt32()));

        await outbox.AcceptedAsync(sent, default);
        await outbox.RejectedAsync(letters[1]);
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 201)));

        // After acceptance, the recording file stays behind as a leftover attachment until it is
        // deleted.
        Assert.Equal(path, Assert.Single(await outbox.LeftoverAttachmentsAsync()).Path);
        _recordings.Delete(path!);
        Assert.Empty(await outbox.LeftoverAttachmentsAsync());
        // The accepted result's row is gone, but the refused one's row remains.
        Assert.Null(await _db.GetPortfolioResultByUidAsync(withFile));
        Assert.NotNull(await _db.GetPortfolioResultByUidAsync(noFile));
    }

    [Fact]
    public void Recording_store_finds_only_exact_names_and_lists_only_result_files()
    {
        var store = new FileRecordingStore(Path.Combine(_dir, "rec"));
        var recordings = new PortfolioRecordingStore(store);
        const string uid = "0123456789abcdef0123456789abcdef";
        var path = recordings.Save(201, 101, uid, new byte[10]);
        // These files have near-miss names: an extra suffix, an extra draft argument, another
        // student and a name with no valid uid. None of them may be found or listed.
        store.Save("Portfolio", 201, PortfolioRecordingStore.Stem(101, uid) + "_old", new byte[10]);
        store.Save("Portfolio", 201, "draft", PortfolioRecordingStore.Stem(102, uid), new byte[10]);
        store.Save("Portfolio", 202, "u103_NOT-A-UID", new byte[10]);

        Assert.Equal(path, recordings.Find(201, 101, uid));
        Assert.Null(recordings.Find(201, 102, uid));
        // Only the exactly named file is listed, and its name decodes back into student, unit and
        // uid.
        Assert.Equal((201L, 101, uid, path), Assert.Single(recordings.GetAllFiles()));
    }

    [Fact]
    public void Bundle_take_is_split_at_each_cut_and_a_cut_past_the_end_gives_an_empty_last_piece()
    {
        // A 44-byte header plus 5 s of audio at 32,000 bytes per second.
        var wav = new byte[44 + 5 * 32_000];
        // The cuts are given out of order, yet the pieces follow 0–1.5, 1.5–3.0 and 3.0–5.0 s.
        // Seconds are whole numbers, so the 1.5 s pieces show as 1.
        var pieces = PortfolioRecordViewModel.Split(wav, [3.0, 1.5]);
        Assert.Equal([1, 1, 2], pieces.Select(p => p.Seconds));
        // The first piece is 1.5 s, 48,000 bytes after its own header.
        Assert.Equal(44 + 48_000, pieces[0].Wav.Length);
        // The header's size field at offset 40 records the 64,000 bytes of the last 2 s piece.
        Assert.Equal(44 + 2 * 32_000, BitConverter.ToInt32(pieces[2].Wav, 40) + 44);

        var late = PortfolioRecordViewModel.Split(wav, [9.0]);
        // A cut past the 5 s end keeps the whole take in the first piece and leaves an empty
        // second piece.
        Assert.Equal([5, 0], late.Select(p => p.Seconds));
    }

    [Fact]
    public async Task Book_list_on_the_served_content_has_a_story_per_level_and_every_chapter_and_the_seeded_book_have_timed_lines()
    {
        var content = new ContentDbReader(ServedContent.DbPath);
        var books = (await content.GetReadingBooksAsync()).ToDictionary(b => b.BookId);
        var stories = await content.GetReadingStoriesAllAsync();
        // The fiction stories cover levels 1 and 2, one each.
        Assert.Equal([1, 2], stories.Where(s => books[s.BookId].IsFiction).Select(s => books[s.BookId].Level).Order());
        foreach (var story in stories)
            foreach (var unit in await content.GetReadingUnitsByStoryAsync(story.StoryId))
                Assert.All(await content.GetReadingSentencesByUnitAsync(unit.UnitId), s => Assert.True(s.AudioEnd > s.AudioStart));

        var book = (await new LibraryShelfClient(PointVaultTests.StandInApi.Create()).GetBookAsync(7001))!;
        Assert.All(book.Sentences, s => Assert.True(s.AudioEnd > s.AudioStart));
    }
}
