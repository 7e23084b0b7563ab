/*
 * Builds the intro unit list. Each SyntaxIntroUnit is looked up in the content database one after
 * another, in input order, to form a label and a title. Each item gets a command that calls
 * onStart with that unit's id. The finished list is assigned to Units in one step, so the view is
 * notified once.
 */
using Selmelin.Learning.Kit.Controls;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Collections.Generic;

namespace Selmelin.Learning.Syntax.ViewModels.Phases;

/// <summary>Intro: session start (unit list, single screen) state.</summary>
/// <param name="UnitId">UnitId</param>
/// <param name="State">State</param>
/// <param name="DoneSteps">DoneSteps</param>
public readonly record struct SyntaxIntroUnit(int UnitId, IntroUnitState State, int DoneSteps);

public class SyntaxSessionStartViewModel : BaseViewModel
{
    private IReadOnlyList<IntroUnitItem> _units = Array.Empty<IntroUnitItem>();
    public IReadOnlyList<IntroUnitItem> Units
    {
        get => _units;
        private set => SetProperty(ref _units, value);
    }

    public async Task InitializeAsync(
        IReadOnlyList<SyntaxIntroUnit> units,
        ContentDatabaseService contentDb,
        Action<int> onStart,
        string? fallbackTitle = null)
    {
        var items = new List<IntroUnitItem>();
        foreach (var u in units)
        {
            var unit = await contentDb.GetSyntaxUnitByIdAsync(u.UnitId);
            // Each command captures the id of its own unit.
            var unitId = u.UnitId;
            // The label is empty when the unit is not found or its UnitNo is not positive. The
            // title falls back to fallbackTitle, then to an empty string.
            items.Add(new IntroUnitItem(
                Label: unit is { UnitNo: > 0 } ? $"Unit {unit.UnitNo}" : "",
                Title: unit?.UnitTitle?.Length > 0 ? unit.UnitTitle : fallbackTitle ?? "",
                State: u.State,
                Command: new RelayCommand(() => { onStart(unitId); return Task.CompletedTask; }),
                DoneSteps: u.DoneSteps));
        }
        Units = items;
    }
}
