/*
 * Lists the four states a session can report, carrying no behavior.
 */
namespace ZalviLia.Auth;

public enum SessionStatus
{
    SignedOut,
    SignedIn,
    Unverified,
    GameRunning,
}
