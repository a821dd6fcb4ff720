using MelnoVel.Core.Contracts;
using MelnoVel.Core.Engine;
using MelnoVel.Core.Models;
using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Training;

/// <summary>
/// One scored option for a trainer decision.
/// </summary>
public sealed record OptionEv(AdviceKind Kind, string Label, double Ev);
