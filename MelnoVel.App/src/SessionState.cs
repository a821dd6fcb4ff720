/*
 * Defines the four values a session state can take; Starting is the default.
 */
namespace MelnoVel.App;

public enum SessionState { Starting, SignedOut, SignedIn, Offline }
