/*
 * Runs a listening test one question at a time. InitializeAsync sorts the questions by QueNo, may
 * clear earlier logs, moves to the start question, fetches the audio clips and plays the first
 * question. Each answer writes a log row and a progress row, advances _index, and then either
 * plays the next question's clips or finishes. FinishAsync scores from the stored logs, saves the
 * score and then invokes OnNextRequested. _index is the shared position: CurrentQuestion, the
 * progress text and playback all read it, and it equals the question count once the test is done.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.AppHost.Services.Network;
using Selmelin.WPF.Common.Models.Content.Listening;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Listening.Phases
{
    /// <summary>
    /// STEP 1. 듣기 시험: 문항마다 그 단문의 음원을 듣고 보기 번호를 고른다.
    /// 답마다 기록과 진도를 남기고, 끝나면 점수를 결과행에 적는다.
    /// </summary>
    public class ListeningStep1_TestViewModel : BaseViewModel
    {
        /// <summary>
        /// Choices are the numbers 1 through ChoiceCount, so 1 to 5.
        /// </summary>
        public const int ChoiceCount = 5;

        private readonly DataDatabaseService _dataDb;
        private readonly ContentDatabaseService _contentDb;
        private readonly CdnService _cdn;
        private readonly IAudioPlayer _audioPlayer;
        private readonly IAudioCache _audioCache;

        private ListeningUnit? _unit;
        private int _studentId;
        private long _resultId;
        private List<ListeningQuestion> _questions = new();
        private int _index;
        /// <summary>
        /// Clip bytes per ListId, kept in sentence order; a list whose audio could not be fetched
        /// has no entry and plays nothing.
        /// </summary>
        private readonly Dictionary<int, List<byte[]>> _clipsByListId = new();

        /// <summary>
        /// Invoked only after the score row is written, so the owner can move on to the result
        /// step.
        /// </summary>
        public System.Action? OnNextRequested { get; set; }

        public IReadOnlyList<int> Choices { get; } = Enumerable.Range(1, ChoiceCount).ToList();
        public RelayCommand<int> SelectAnswerCommand { get; }
        public RelayCommand PlayAudioCommand { get; }

        public ListeningStep1_TestViewModel(
            DataDatabaseService dataDb,
            ContentDatabaseService contentDb,
            CdnService cdn,
            IAudioPlayer audioPlayer,
            IAudioCache audioCache)
        {
            _dataDb = dataDb;
            _contentDb = contentDb;
            _cdn = cdn;
            _audioPlayer = audioPlayer;
            _audioCache = audioCache;

            // The returned task is discarded, so the command returns before the log writes and the
            // next playback finish.
            SelectAnswerCommand = new RelayCommand<int>(choice => _ = AnswerAsync(choice));
            PlayAudioCommand = new RelayCommand(PlayCurrentAsync);
        }

        public string UnitTitle => _unit?.UnitTitle ?? "";
        /// <summary>
        /// Null once _index passes the last question; every method uses this to detect the end of
        /// the test.
        /// </summary>
        public ListeningQuestion? CurrentQuestion => _index < _questions.Count ? _questions[_index] : null;
        public string Direction => CurrentQuestion?.Direction ?? "";
        /// <summary>
        /// Min keeps the shown number within range: with 3 questions, _index becomes 3 after the
        /// last answer and still shows "3 / 3".
        /// </summary>
        public string QuestionProgress =>
            _questions.Count == 0 ? "0 / 0" : $"{Math.Min(_index + 1, _questions.Count)} / {_questions.Count}";

        /// <summary>startQueNo 가 1 이면 이 결과의 이전 시험 기록을 지우고 처음부터 푼다.</summary>
        public async Task InitializeAsync(ListeningUnit unit, int studentId, long resultId,
            List<ListeningQuestion> questions, int startQueNo = 1)
        {
            _unit = unit;
            _studentId = studentId;
            _resultId = resultId;
            _questions = questions.OrderBy(q => q.QueNo).ToList();

            // Clearing the old logs first means a restart from question 1 cannot count earlier
            // answers when FinishAsync scores.
            if (startQueNo <= 1)
                await _dataDb.DeleteListeningLogsByResultIdAsync(resultId);

            // Resumes at the first question whose QueNo is at least startQueNo. With numbers 1, 2,
            // 4 and startQueNo 3, it lands on 4. If none qualifies, the index becomes the count
            // and the test finishes at once.
            _index = _questions.FindIndex(q => q.QueNo >= startQueNo);
            if (_index < 0) _index = _questions.Count;
            RaiseQuestionChanged();

            if (CurrentQuestion == null)
            {
                await FinishAsync();
                return;
            }

            // Clips must be fetched before playing, because PlayCurrentAsync only plays what
            // PrefetchClipsAsync stored.
            await PrefetchClipsAsync();
            await PlayCurrentAsync();
        }

        /// <summary>고른 번호를 채점해 적고 다음 문항으로 간다. 마지막 문항이면 점수를 적고 끝낸다.</summary>
        public async Task AnswerAsync(int choice)
        {
            var question = CurrentQuestion;
            if (question == null) return;

            // Stops the current clip so it does not run on into the next question.
            _audioPlayer.Stop();
            await _dataDb.InsertListeningLogAsync(_resultId, _studentId, question.ListId, question.QueNo,
                choice.ToString(), IsCorrect(question, choice));
            await _dataDb.UpdateListeningProgressAsync(_studentId, _unit!.UnitId, 1, question.QueNo);

            _index++;
            RaiseQuestionChanged();
            if (CurrentQuestion == null)
            {
                await FinishAsync();
                return;
            }
            await PlayCurrentAsync();
        }

        public static bool IsCorrect(ListeningQuestion question, int choice) => choice == question.AnswerNo;

        /// <summary>맞힌 비율을 0~100 으로 반올림한다. 문항이 없으면 0.</summary>
        public static int Score(int correctCount, int totalCount) =>
            totalCount == 0 ? 0 : (int)Math.Round(correctCount * 100.0 / totalCount, MidpointRounding.AwayFromZero);

        /// <summary>문항마다 마지막 답으로 센다.</summary>
        private async Task FinishAsync()
        {
            var logs = await _dataDb.GetListeningLogsByResultIdAsync(_resultId);
            // Groups the logs by question and keeps only the last log's correctness. A question
            // answered wrong and then right counts once, as correct.
            var correct = logs.GroupBy(l => l.QueNo).Count(g => g.Last().IsCorrect);
            // The divisor is the question count rather than the number of logged questions, so an
            // unanswered question lowers the score. For example, 7 correct out of 9 gives 77.8,
            // which rounds to 78.
            await _dataDb.UpdateListeningTestScoreAsync(_resultId, Score(correct, _questions.Count), _questions.Count, correct);
            OnNextRequested?.Invoke();
        }

        /// <summary>음원을 받지 못한 단문은 소리 없이 푼다.</summary>
        private async Task PrefetchClipsAsync()
        {
            _clipsByListId.Clear();
            try
            {
                var listIds = _questions.Select(q => q.ListId).Distinct().ToList();
                var sentences = await _contentDb.GetListeningSentencesByListIdsAsync(listIds);
                // Ordering by ListId and then SentenceNo adds each list's clips in sentence order,
                // so they play in that order.
                foreach (var s in sentences.OrderBy(s => s.ListId).ThenBy(s => s.SentenceNo))
                {
                    if (string.IsNullOrWhiteSpace(s.AudioClipUrl)) continue;
                    var url = await _cdn.GetSignedUrlAsync(s.AudioClipUrl);
                    if (string.IsNullOrEmpty(url)) continue;
                    await _audioCache.PreloadAsync(url);
                    // Skips a sentence if the cache holds no bytes or empty bytes after the
                    // preload.
                    if (_audioCache.GetCachedBytes(url) is not { Length: > 0 } bytes) continue;
                    if (!_clipsByListId.TryGetValue(s.ListId, out var clips))
                        _clipsByListId[s.ListId] = clips = new List<byte[]>();
                    clips.Add(bytes);
                }
            }
            catch
            {
                // 음원 준비 실패는 무시
            }
        }

        private async Task PlayCurrentAsync()
        {
            var question = CurrentQuestion;
            if (question == null || !_clipsByListId.TryGetValue(question.ListId, out var clips)) return;
            try
            {
                foreach (var clip in clips)
                {
                    // If the student answered during playback, the question has changed, so the
                    // remaining clips of the old question are dropped.
                    if (CurrentQuestion != question) return;
                    await _audioPlayer.PlayAsync(clip);
                }
            }
            catch
            {
                // 재생 실패는 무시
            }
        }

        /// <summary>
        /// Called after every change of _index so that all bound texts refresh together.
        /// </summary>
        private void RaiseQuestionChanged()
        {
            OnPropertyChanged(nameof(UnitTitle));
            OnPropertyChanged(nameof(CurrentQuestion));
            OnPropertyChanged(nameof(Direction));
            OnPropertyChanged(nameof(QuestionProgress));
        }
    }
}
