namespace ZalviLia.Auth;

/// <summary>What the pass check on the test server's login screen came back with.</summary>
public sealed class HomeEntry
{
    /// <summary>Nothing changes — the game running or no sign-in stored, or the probe failed and the login goes ahead.</summary>
    public static readonly HomeEntry NotNow = new(null, switchedOff: false);

    /// <summary>Home is switched off for shared logins — the sign-in stays put.</summary>
    public static readonly HomeEntry Off = new(null, switchedOff: true);

    /// <summary>
    /// Private so only the two fixed values and Entered can exist: Tokens is set only when entered,
    /// SwitchedOff only for Off.
    /// </summary>
    HomeEntry(TokenResponse? tokens, bool switchedOff)
    {
        Tokens = tokens;
        SwitchedOff = switchedOff;
    }

    /// <summary>The tokens the test server issued — its access and refresh, used from here on in place of a typed login.</summary>
    public TokenResponse? Tokens { get; }

    public bool SwitchedOff { get; }

    /// <summary>
    /// A null token set would read as NotNow, so it is refused here.
    /// </summary>
    public static HomeEntry Entered(TokenResponse tokens) => new(tokens ?? throw new ArgumentNullException(nameof(tokens)), false);
}
