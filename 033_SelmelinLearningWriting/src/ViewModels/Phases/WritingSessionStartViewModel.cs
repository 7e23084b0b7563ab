/*
 * Turns a list of writing intro units into display items. For each entry it looks up the unit in
 * the content database one at a time, then builds a label, a title and a start command that passes
 * the unit id to onStart. The finished list replaces Units in a single assignment, so bindings see
 * one change and not one per item.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selmelin.Learning.Kit.Controls;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Writing.ViewModels.Phases
{
    public readonly record struct WritingIntroUnit(int UnitId, IntroUnitState State, int DoneSteps);

    public class WritingSessionStartViewModel : BaseViewModel
    {
        private IReadOnlyList<IntroUnitItem> _units = Array.Empty<IntroUnitItem>();
        public IReadOnlyList<IntroUnitItem> Units
        {
            get => _units;
            private set => SetProperty(ref _units, value);
        }

        public async Task InitializeAsync(
            IReadOnlyList<WritingIntroUnit> units,
            ContentDatabaseService contentDb,
            Action<int> onStart,
            string? fallbackTitle = null)
        {
            var items = new List<IntroUnitItem>();

            foreach (var u in units)
            {
                var unit = await contentDb.GetWritingUnitByIdAsync(u.UnitId);
                // The command lambda captures this local, so each item's command reports its own
                // unit id to onStart.
                var unitId = u.UnitId;

                // Label is empty when the unit is not found or UnitNo is 0 or less; UnitNo 3 gives
                // "Unit 3". Title uses the unit's non-empty title, else fallbackTitle, else an
                // empty string.
                items.Add(new IntroUnitItem(
                    Label: unit is not null && unit.UnitNo > 0 ? $"Unit {unit.UnitNo}" : "",
                    Title: unit?.UnitTitle is { Length: > 0 } title ? title : (fallbackTitle ?? ""),
                    State: u.State,
                    Command: new RelayCommand(() => { onStart(unitId); return Task.CompletedTask; }),
                    DoneSteps: u.DoneSteps));
            }

            Units = items;
        }
    }
}
