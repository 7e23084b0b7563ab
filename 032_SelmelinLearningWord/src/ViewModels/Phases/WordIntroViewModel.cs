using System.Collections.Generic;
using System.Linq;
using Selmelin.Learning.Kit.Controls;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Word.ViewModels.Phases
{
    // 단어 성취도 한 줄 — fn: Units = [{unit_id, unit_title}, ...] + (c) 유닛별 성취도 + (d) DoneSteps(진행 단계 수 = 10 − 막힌 단계).
    public readonly record struct WordIntroUnit(int UnitId, string UnitTitle,
        IntroUnitState State, int DoneSteps);

    // 단어 시험 도입부 ViewModel
    public class WordIntroViewModel : BaseViewModel
    {
        private IReadOnlyList<IntroUnitItem> _units = System.Array.Empty<IntroUnitItem>();
        public IReadOnlyList<IntroUnitItem> Units
        {
            get => _units;
            private set => SetProperty(ref _units, value);
        }

        // fn: Model=Units — 동기화 후 호출: 유닛 한 줄마다 fn 의 title 규칙(`unit_title` 이 있으면 쓰고, 비면/null 이면 `Unit {unit_id}`)으로 내용을 채워 화면에 그린다. 주어진 순서 그대로(재정렬 없음).
        public void SetUnits(IReadOnlyList<WordIntroUnit> units, System.Action<int> onStart)
        {
            // IntroUnitRule.TitleOf 로 한 줄의 제목을 결정한다(fn: data fn01 @2 + control fn18 @3) —
            // 이 ViewModel 은 거기에 위임만 한다.
            Units = units.Select(u =>
            {
                // unitId is copied into a local so each Start command captures its own unit's id.
                var unitId = u.UnitId;
                return new IntroUnitItem(
                    $"Unit {unitId}",
                    TitleOf(unitId, u.UnitTitle),
                    u.State,
                    new RelayCommand(() => { onStart(unitId); return Task.CompletedTask; }),
                    u.DoneSteps);
            }).ToList();
        }

        // fn: Model=Units — 테스트의 기존 진입점: 규칙 자체는 Kit(fn18)가 공유한다. (Unit 번호는 단어 도메인의 키 이름.)
        public static string TitleOf(int unitId, string unitTitle)
            => IntroUnitRule.TitleOf($"Unit {unitId}", unitTitle);
    }
}
