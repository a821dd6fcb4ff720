namespace MelnoVel.Core.Mental;

/// <summary>
/// A self-imposed play/study block <i>with a stop rule</i>: a goal, a clock,
/// and a money cap, declared before it starts. Closing it (<see cref="EndedAt"/>
/// set) records the end-of-session check-in (<see cref="Feeling"/>/<see cref="Tilt"/>)
/// and the limit and tilt reflection. Pure data.
/// </summary>
public sealed record MentalSession
{
    /// <summary>
    /// Properties set here are defaults only. Object initializers and deserialization assign
    /// afterwards and replace them.
    /// </summary>
    public MentalSession()
    {
        Goal = "";
        Intention = "";
        // Local time with its offset. Properties left out of an initializer, or missing from JSON
        // that System.Text.Json reads through this constructor, keep the construction time instead
        // of the real start.
        StartedAt = DateTimeOffset.Now;
    }

    /// <summary>What the block is.</summary>
    public SessionKind Kind { get; init; }

    /// <summary>What the player means to accomplish, declared up front
    /// ("revisar el spot", "no tocar el móvil después de la tercera mala").</summary>
    public string Goal { get; init; }

    /// <summary>The self-imposed cap in minutes; null when none was declared.</summary>
    public int? MaxMinutes { get; init; }

    /// <summary>The self-imposed money cap as the player worded it ("20 €").
    /// Free text on purpose, so no format is forced onto real money.</summary>
    public string MaxLoss { get; init; }

    /// <summary>The pre-start intention ("jugar como decidí, no por reaccionar").</summary>
    public string Intention { get; init; }

    public DateTimeOffset StartedAt { get; init; }

    /// <summary>When it was closed; null while the session is still open.</summary>
    public DateTimeOffset? EndedAt { get; init; }

    /// <summary>
    /// End-of-session feeling score; null until the closing check-in records it.
    /// </summary>
    public int? Feeling { get; init; }

    /// <summary>
    /// End-of-session tilt score; null until the closing check-in records it.
    /// </summary>
    public int? Tilt { get; init; }

    /// <summary>Did they hold the time and money limits they declared?</summary>
    public bool? RespectedLimits { get; init; }

    /// <summary>Did they play the way they intended?</summary>
    public bool? FollowedIntention { get; init; }

    /// <summary>The reflection note: what it felt like.</summary>
    public string Frustration { get; init; }

    /// <summary>The reflection's takeaway: what to do differently.</summary>
    public string Lesson { get; init; }

    /// <summary>Alarm flag: recovering the money through more play, by feel.</summary>
    public bool Chasing { get; init; }

    /// <summary>Alarm flag: went past the money cap they set.</summary>
    public bool OverLimit { get; init; }

    /// <summary>Alarm flag: screens off, stepping away, to outrun how they feel.</summary>
    public bool Escape { get; init; }

    /// <summary>True once a session has been closed.</summary>
    public bool Closed => EndedAt.HasValue;

    /// <summary>True when any alarm flag is set.</summary>
    public bool RiskSignal => Chasing || OverLimit || Escape;
}
