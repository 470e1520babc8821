namespace Norvizo.Terminal;

/// <summary>
/// A built-in theme's colour slots ({F} frame, {T} title, {K} key, {X} text, {M} muted, {O} ok,
/// {H} sysop, {G} sl, {A} accent) and the words its painted screens use.
/// </summary>
public sealed record ThemeSkin(
    string Id, string Name, string Blurb,
    string F, string T, string K, string X, string M,
    string O, string H, string G, string A,
    string ConnectKicker, string WelcomeTag, string WelcomeLine, string MainTitle, string Goodbye);

/// <summary>A theme as the settings picker lists it: built-in or dropped into the theme root.</summary>
public sealed record ThemePack(string Id, string Name, string Blurb, bool BuiltIn);
