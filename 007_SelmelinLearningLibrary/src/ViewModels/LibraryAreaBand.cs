/*
 * Builds the tab strip above the library shelf: one tab for each ready area in LibraryAreas.All
 * order, then the mock-exam tab, with the current area marked as selected.
 */
using System.Windows.Input;
using Selmelin.Learning.Library.Services;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels;

/// <summary>책장 위 영역 띠 — 준비된 영역과 전국모의고사 탭, 지금 영역.</summary>
public sealed class LibraryAreaBand
{
    public LibraryAreaBand(string area, Func<string, Task> select)
    {
        Area = area;
        // Clicking the selected tab returns a completed task; any other tab calls select with its
        // key. With area set to Mock, only the last tab is selected.
        Tabs = LibraryAreas.All.Where(a => a.Ready).Select(a => (Key: a.Key, Name: a.Name))
            .Append((Key: LibraryAreas.Mock, Name: LibraryAreas.MockName))
            .Select(a => new LibraryAreaTab(a.Key, a.Name, a.Key == area,
                new RelayCommand(() => a.Key == area ? Task.CompletedTask : select(a.Key))))
            .ToList();
    }

    public string Area { get; }
    public IReadOnlyList<LibraryAreaTab> Tabs { get; }
}

public sealed record LibraryAreaTab(string Key, string Name, bool IsSelected, ICommand Command);
