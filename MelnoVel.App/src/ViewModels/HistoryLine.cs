using System;

namespace MelnoVel.App.ViewModels;

/// <summary>
/// 历史表里一行, 同一张表装了三种记录: 习惯单项自测、情商游戏和锦标赛。
/// 时间线按 <see cref="At"/> 倒排。
/// </summary>
public sealed record HistoryLine(
    long Id,                  // 对应表里的 id
    string Kind,              // 记录种类: habit / eq / tournament
    string KindName,          // 「习惯」「情商」—— 工具行右侧那个中文标签
    string Title,             // 标题: 「内在行为 · A1 强化」/「练习 NO.2025002」
    string Date,              // 左上那一行日期, 已经排版好
    string Detail,            // 右下那一行: 得分 / 用时
    string Grade,             // 等级头像上的字母, 无记录则为空
    string Icon,              // 正方形图标区里那个符号
    bool Interrupted,         // 「没做完」的标记
    DateTimeOffset At)        // 排序键, 时间线按它倒排
{
    /// <summary>是不是锦标赛。</summary>
    public bool IsTournament => Kind == "tournament";
}
