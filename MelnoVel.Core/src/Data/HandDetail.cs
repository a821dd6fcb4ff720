/*
 * Groups one hand row with its lists of player, action and card-observation rows.
 */
using System.Collections.Generic;
using MelnoVel.Core.Data;
namespace MelnoVel.Core.Data;

public sealed record HandDetail(
    HandRow Hand,
    IReadOnlyList<HandPlayerRow> Players,
    IReadOnlyList<ActionRow> Actions,
    IReadOnlyList<CardObservationRow> Cards);
