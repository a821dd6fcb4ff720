namespace MelnoVel.Account;

/// <summary>Live poker table over the internet: authoritative relay (server side).</summary>
public sealed record LiveRegisterRequest(string Pseudonym);
/// <summary>
/// No range checks on Amount or Hand happen in this record.
/// </summary>
public sealed record LiveActRequest(string Action, int Amount, int Hand);
