/*
 * Distinguishes live play, study and replay when permissions are checked.
 */
namespace MelnoVel.Core.Permissions;

public enum UsageContext { Live, Study, Replay }
