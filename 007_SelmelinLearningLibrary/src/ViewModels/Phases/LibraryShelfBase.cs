using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media;
using Selmelin.WPF.Common.ViewModels.Base;


namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>책장 뷰모델 공용 로직.</summary>
public abstract class LibraryShelfBase : BaseViewModel
{
    /// <summary>책 목록을 읽지 못했을 때(서버 장애·응답 실패) 책장에 띄우는 문구.</summary>
    public const string MessageNotLoaded = "책장을 불러오지 못했어요. 잠시 뒤 다시 들어와 주세요.";
    /// <summary>정상으로 응답했지만 꽂힌 책이 없을 때의 문구 — 장애와 구분하기 위해 따로 둔다.</summary>
    public const string MessageEmpty = "아직 책장에 꽂힌 책이 없어요";

    private readonly Func<int, Task, Task<bool>> _openBook;
    private readonly Func<string, Task<ImageSource?>> _loadImage;
    /// <summary>
    /// The task is cached rather than the image, so several requests for one path while it is
    /// loading share a single read.
    /// </summary>
    private readonly Dictionary<string, Task<ImageSource?>> _images = [];
    private string? _message;
    private bool _isOpening;

    /// <summary>초기화한다. openBook은 책을 펼치는 일을, loadImage는 책 사진을 읽는 일을 맡는다.</summary>
    protected LibraryShelfBase(Func<int, Task, Task<bool>> openBook, Action exit,
        Func<string, Task<ImageSource?>> loadImage, int? myLevel)
    {
        _openBook = openBook;
        _loadImage = loadImage;
        MyLevel = myLevel;
        ExitCommand = new RelayCommand(exit);
    }

    /// <summary>책장이 최소 몇 단까지 그리는지 — 빈 줄은 이 값까지 채운다.</summary>
    public const int MinTiers = 2;

    public abstract string AreaName { get; }
    public abstract string HeadingEn { get; }
    public abstract string HeadingKo { get; }

    /// <summary>그 단원 학년 — 그 레벨 칩만 활성이고 나머지는 잠긴다. null이면 전부 연다.</summary>
    public int? MyLevel { get; }

    /// <summary>꽂힌 장르가 하나라도 있는지.</summary>
    public bool HasGenres => Genres.Count > 0;

    /// <summary>10레벨 레일.</summary>
    public ObservableCollection<LibraryLevelChip> Levels { get; } = [];

    /// <summary>이 책장에 붙은 장르 표지.</summary>
    public ObservableCollection<LibraryGenreSign> Genres { get; } = [];

    /// <summary>이 책장의 단.</summary>
    public ObservableCollection<LibraryShelfRow> Rows { get; } = [];

    /// <summary>책 목록을 읽지 못했을 때(서버 장애·응답 실패)와 꽂힌 책이 없을 때를 구분해 책장 위에 띄우는 문구.</summary>
    public string? Message
    {
        get => _message;
        protected set { SetProperty(ref _message, value); OnPropertyChanged(nameof(HasMessage)); }
    }

    /// <summary>`Message`가 들어 있는지.</summary>
    public bool HasMessage => !string.IsNullOrEmpty(Message);

    /// <summary>책장을 나가는 명령.</summary>
    public ICommand ExitCommand { get; }

    /// <summary>책장 표시 묶음.</summary>
    public LibraryAreaBand AreaBand { get; init; }

    /// <summary>책을 펼치기 직전에 부른다 — 펼침 소리를 데이터 읽기와 겹쳐 돌린다.</summary>
    public Func<Task>? PlayOpening { get; set; }

    /// <summary>책을 펼치지 못했을 때 건 소리를 되돌린다.</summary>
    public Action? CancelOpening { get; set; }

    /// <summary>책을 펼치는 중인지 — 겹쳐 펼치지 않는다.</summary>
    public bool IsOpening { get => _isOpening; private set => SetProperty(ref _isOpening, value); }

    /// <summary>레벨 칩 10개를 만든다 — 그 단원 학년이 아닌 레벨은 잠근다.</summary>
    protected void BuildLevels(ISet<int> levelsWithBooks, Action<int> select)
    {
        // All ten chips are always created, including levels with no books.
        for (var i = 1; i <= 10; i++)
        {
            Levels.Add(new LibraryLevelChip(i, levelsWithBooks.Contains(i), select)
            {
                IsMine = i == MyLevel,
                IsLocked = IsLockedLevel(i)
            });
        }
    }

    /// <summary>학년으로 잠긴 레벨인지.</summary>
    protected bool IsLockedLevel(int level) => MyLevel is { } n && level != n;

    /// <summary>단이 <see cref="MinTiers"/>보다 적으면 빈 단으로 채운다 — 책이 하나도 없어도 판이 무너지지 않는다.</summary>
    protected void PadRows()
    {
        while (Rows.Count < MinTiers)
            Rows.Add(LibraryShelfRow.Empty);
    }

    /// <summary>책을 펼친다.</summary>
    protected async Task OpenAsync(int id)
    {
        // One book opens at a time; further taps are ignored until the current open finishes.
        if (_openBook is null || IsOpening) return;
        IsOpening = true;
        try
        {
            /* 펼침 소리와 데이터 읽기를 겹쳐 돌린다. */
            var opening = PlayOpening?.Invoke() ?? Task.CompletedTask;
            if (!await _openBook(id, opening))
            {
                // Wait for the sound to finish before undoing it, so CancelOpening does not cut it
                // off part way.
                await opening;               /* 못 펴도 재생 중인 소리는 마저 끝난다 */
                CancelOpening?.Invoke();     /* 건 소리를 되돌린다 */
            }
        }
        finally { IsOpening = false; }
    }

    /// <summary>같은 경로의 사진은 한 번만 읽는다 — 책마다 디스크를 다시 읽지 않는다.</summary>
    protected Task<ImageSource?>? LoadImage(string path)
    {
        if (_loadImage is null) return null;
        if (!_images.TryGetValue(path, out var image))
            _images[path] = image = _loadImage(path);
        return image;
    }
}
