/*
 * Holds the list of units shown on the word-session start screen for one level. SetUnits refills a
 * single observable collection in place, so bound lists get Clear and Add notifications instead of
 * a new collection.
 */
using System.Collections.ObjectModel;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Word.Phases;

/// <summary>
/// 단어 학습 유닛 목록 표시 전용 ViewModel.
/// </summary>
public class WordSessionStartViewModel : BaseViewModel
{
    private readonly SessionService _session;

    private int _currentLevel;
    private bool _isLoading;

    public int CurrentLevel
    {
        get => _currentLevel;
        set => SetProperty(ref _currentLevel, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public ObservableCollection<WordUnitStartItem> UnitItems { get; } = [];

    public WordSessionStartViewModel(SessionService session)
    {
        _session = session;
    }

    /// <summary>
    /// Clears the old units, then adds the new ones in the given order; an empty list leaves the
    /// collection empty. IsLoading is set true and back to false around the copy within the same
    /// call.
    /// </summary>
    public void SetUnits(int level, IReadOnlyList<WordUnitStartItem> items)
    {
        IsLoading = true;
        CurrentLevel = level;
        UnitItems.Clear();
        foreach (var item in items)
            UnitItems.Add(item);
        IsLoading = false;
    }
}
