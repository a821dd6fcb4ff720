using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.App.Views;
using MelnoVel.Core.Academy;

namespace MelnoVel.App.ViewModels;

/// <summary>
/// "랭크 시험 시작" 신호. 멤버가 없어 모든 인스턴스가 같다고 비교되며,
/// 객체는 한 번만 만든다.
/// </summary>
public sealed record RankExamRequest
{
    /// <summary>
    /// One shared instance to send as the signal. Records compare by value and this one has no
    /// members, so any other RankExamRequest still equals it under Equals and ==.
    /// </summary>
    public static readonly RankExamRequest Instance = new();
}

/// <summary>
/// 학습 시작 버튼 하나. Id 로 분기하므로 호출자는 라벨 표기에 묶이지 않는다.
/// </summary>
public sealed record OptionButton(string Id, string Label);

/// <summary>
/// 예습 요약 한 줄(텍스트). 옵션명(Option)+값(Value) 쌍 형태는 <see cref="EvLine"/> 으로 분리한다.
/// </summary>
public sealed record FactLine(string Text);

/// <summary>
/// 예습 요약의 "옵션 — 값" 한 줄. Best 는 최적 조합인 줄을 표시한다.
/// </summary>
public sealed record EvLine(string Option, string Value, bool Best);

/// <summary>
/// 보조 스킬 선택 칩 하나.
/// </summary>
public sealed record SkillChoice(SkillId Id, string Name);

/// <summary>
/// 셀프 레벨 선택 칩 하나. <see cref="SelfLevelChoice.Description"/> 은 레벨 설명이다.
/// </summary>
public sealed record SelfLevelChoice(SelfLevel Id, string Name, string Description);
