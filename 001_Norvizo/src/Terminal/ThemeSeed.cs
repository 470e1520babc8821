/*
 * Builds and serves the ANSI menu screen packs: a fixed set of built-in skins plus any pack
 * folders dropped under a theme root directory. Ensure writes each built-in skin's twelve screen
 * files into root/<id>. Cyberpunk gets hand-written text and every other skin gets shared
 * templates filled with its color slot strings. Catalog lists the built-ins first and then valid
 * dropped folders, with optional theme.json names; Resolve picks one by id and Load reads one
 * screen file with fallbacks. Every path comes from Root, so Ensure, Catalog and Load agree on a
 * location only when they get options with the same ThemesPath.
 */
using System.Text.Json;
using Norvizo.Options;

namespace Norvizo.Terminal;

public static class ThemeSeed
{
    /// <summary>
    /// Load falls back to this folder name, and Screens matches it to send a skin to the
    /// hand-written screens instead of the templates; it equals the id of the first entry in All.
    /// </summary>
    public const string DefaultId = "Cyberpunk";

    public static IReadOnlyList<ThemePack> Catalog(BbsOptions opt)
    {
        // The extra 8 is only an initial capacity guess for dropped packs; the list grows past it
        // as needed.
        List<ThemePack> list = new(All.Length + 8);
        // Case-insensitive so a dropped folder named "cyberpunk" or "COPPER" is treated as the
        // built-in it collides with and skipped, not listed twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ThemeSkin s in All)
        {
            // Built-ins go in unconditionally and first, flagged true, so they appear even if
            // Ensure never ran and the picker always starts with All in its declared order.
            list.Add(new ThemePack(s.Id, s.Name, s.Blurb, true));
            seen.Add(s.Id);
        }

        try
        {
            // Root can throw on a malformed ThemesPath; being inside the try means that failure
            // just leaves the built-in list.
            string root = Root(opt);
            if (!Directory.Exists(root)) return list;
            // Sorting by folder name, ignoring case, gives the picker a stable order instead of
            // whatever order the file system enumerates in.
            foreach (string dir in Directory.EnumerateDirectories(root).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                string id = Path.GetFileName(dir);
                // Hidden, dot-prefixed or oddly named folders are skipped, as is any folder whose
                // name matches a built-in id, so the built-in entry wins over a dropped folder
                // with the same name.
                if (!IsSafeId(id) || seen.Contains(id)) continue;
                // A folder counts as a pack only if it has main.ans; Load can borrow every other
                // screen from the default folder, but not this one.
                if (!File.Exists(Path.Combine(dir, "main.ans"))) continue;
                (string name, string blurb) = ReadMeta(dir, id);
                list.Add(new ThemePack(id, name, blurb, false));
                seen.Add(id);
            }
        }
        catch { /* unreadable drop path -- built-ins still usable */ }

        // If enumeration fails partway, the catch keeps the built-ins and any dropped packs
        // already added before the failure.
        return list;
    }

    public static ThemePack Resolve(BbsOptions opt, string? id)
    {
        var catalog = Catalog(opt);
        // Matching ignores case, and a null or unknown id matches nothing, so the first catalog
        // entry (All[0], the default skin) is returned. Each call rescans the theme root through
        // Catalog.
        return catalog.FirstOrDefault(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
               ?? catalog[0];
    }

    public static string Root(BbsOptions opt)
    {
        string full = Path.GetFullPath(opt.ThemesPath);
        // The root is the parent of the configured path: ThemesPath "/bbs/themes/active" gives
        // "/bbs/themes". A relative ThemesPath resolves against the current directory. When the
        // path has no parent, such as a file-system root, the full path itself is used.
        return Directory.GetParent(full)?.FullName ?? full;
    }

    /// <summary>Create one folder per built-in skin under the theme root and drop missing .ans files.</summary>
    public static void Ensure(BbsOptions opt)
    {
        foreach (ThemeSkin skin in All)
        {
            // CreateDirectory does nothing when the folder already exists, so running Ensure again
            // is harmless.
            string dir = Path.Combine(Root(opt), skin.Id);
            Directory.CreateDirectory(dir);

            // Marker forces a repaint of a changed seed pack without
            // touching the sysop's own skins.
            string stamp = Path.Combine(dir, ".obv3-seed");
            // The forced rewrite below applies only to the VictorianGothic folder: it fires when
            // the stamp file is absent or holds any text other than this value. After the loop
            // writes the stamp, later runs leave that folder's edited screens alone.
            const string victorianStamp = "red-grey-purple-1";
            bool reseed = skin.Id == "VictorianGothic" &&
                          (!File.Exists(stamp) ||
                           File.ReadAllText(stamp).Trim() != victorianStamp);

            foreach ((string name, string body) in Screens(skin))
            {
                string path = Path.Combine(dir, name);
                bool missing = !File.Exists(path);
                // An existing sysop.ans is rewritten if it lacks the literal "[C]". Both generated
                // sysop screens contain "[C]onfig", so a file just written here passes this check
                // on the next run.
                bool staleSysop = name is "sysop.ans" && File.Exists(path) &&
                                  !File.ReadAllText(path)
                                      .Contains("[C]", StringComparison.Ordinal);
                // Otherwise only missing files are written, so a sysop's edits to seeded screens
                // survive later calls.
                if (reseed || missing || staleSysop) File.WriteAllText(path, body);
            }

            // The stamp is written after the screens, so if a screen write throws, the stamp stays
            // old and the next run rewrites the whole folder again.
            if (skin.Id == "VictorianGothic") File.WriteAllText(stamp, victorianStamp);
        }
    }

    public static string Load(BbsOptions opt, string name, string? themeId = null)
    {
        string root = Root(opt);
        // themeId is reduced to a single safe folder name or to DefaultId, so a value like "a/b"
        // reads from root/b.
        string id = SafeId(themeId);
        string active = Path.Combine(root, id, name);
        // The fallback is per file: a dropped pack that ships only main.ans gets its other screens
        // from the default theme's folder.
        if (!File.Exists(active)) active = Path.Combine(root, DefaultId, name);
        // Returns an empty string, not an exception, when neither the chosen theme nor the default
        // folder has the file, for example before Ensure has run.
        return File.Exists(active) ? File.ReadAllText(active) : "";
    }

    static string SafeId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return DefaultId;
        // GetFileName keeps only the last path segment of the trimmed value. A value ending in a
        // separator, such as "foo/", yields an empty leaf, which IsSafeId rejects, so it becomes
        // DefaultId.
        string leaf = Path.GetFileName(id.Trim());
        return IsSafeId(leaf) ? leaf : DefaultId;
    }

    static bool IsSafeId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        if (id is "." or "..") return false;
        // Rejects every name starting with a dot, so hidden folders are never listed as packs.
        if (id[0] == '.') return false;
        // The platform's invalid file-name characters include '/', so an id that passes is a
        // single path segment.
        return id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    // A dropped pack can ship theme.json { "name", "blurb" } so the
    // picker reads like a real release instead of the folder name.
    static (string Name, string Blurb) ReadMeta(string dir, string id)
    {
        // These defaults are what the picker shows when theme.json is absent, unreadable, or has
        // no usable string value.
        string name = id;
        string blurb = "Dropped-in ANSI pack.";
        string meta = Path.Combine(dir, "theme.json");
        // Defaults are clipped as well, so a long folder name still fits the 32-character name
        // limit.
        if (!File.Exists(meta)) return (Clip(name, 32), Clip(blurb, 60));

        try
        {
            // Read and parse errors, and the InvalidOperationException that TryGetProperty throws
            // when the JSON root is not an object, all land in the catch below with the defaults
            // kept.
            using var doc = JsonDocument.Parse(File.ReadAllText(meta));
            JsonElement r = doc.RootElement;
            if (r.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String)
            {
                string? v = n.GetString()?.Trim();
                // Values that are blank after trimming, or not JSON strings, leave the default in
                // place. A valid name kept before a later failure in this block still stands.
                if (!string.IsNullOrEmpty(v)) name = v;
            }
            if (r.TryGetProperty("blurb", out JsonElement b) && b.ValueKind == JsonValueKind.String)
            {
                string? v = b.GetString()?.Trim();
                if (!string.IsNullOrEmpty(v)) blurb = v;
            }
        }
        catch { /* bad JSON is not fatal -- fall back to folder name */ }

        // Name is cut to 32 characters and blurb to 60; a 40-character name shows only its first
        // 32.
        return (Clip(name, 32), Clip(blurb, 60));
    }

    /// <summary>
    /// Plain truncation with no ellipsis; strings at or under n characters come back unchanged.
    /// </summary>
    static string Clip(string s, int n) => s.Length > n ? s[..n] : s;

    static IEnumerable<(string File, string Body)> Screens(ThemeSkin t)
    {
        // The case pattern matches DefaultId exactly, including case, which is safe here because
        // only All's ids are passed in.
        return t.Id switch
        {
            DefaultId => CyberpunkScreens(),
            _ => Painted(t),
        };
    }

    // ------------------------------------------------------------------
    // Color slots: {X} text  {F} frame  {T} title  {M} muted  {K} key
    // {A} accent  {O} ok  {H} sysop  {G} sl
    // Glyphs stay CP437 box-drawing -- SyncTERM and NetRunner handle these.
    // ------------------------------------------------------------------

    static IEnumerable<(string File, string Body)> Painted(ThemeSkin t)
    {
        // Local copies of the skin's slot strings let the templates below use the short names from
        // the slot legend above.
        string F = t.F, T = t.T, K = t.K, X = t.X, M = t.M;
        string O = t.O, H = t.H, G = t.G, A = t.A;

        // The -22 alignment pads ConnectKicker to at least 22 characters but never truncates, so a
        // longer kicker pushes the right border out. "THE PARLOUR" (11 characters) gets 11
        // trailing spaces.
        yield return ("connect.ans",
            $"@CL{F}╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
            $"{F}║{A}   {F}  {T}OBLIVION/3  {M}//  {X}{t.ConnectKicker,-22}{M}  //  {O}NEONNET {A}   {F}              ║\r\n" +
            $"{F}╚════════════════════════════════════════════════════════════════════════════╝\r\n" +
            $"{M}  57600  8N1  cp437  syncterm/netrunner\r\n" +
            $"{M}  handshake {O}OK{M}  line {H}DOWN{M}  door {T}OPEN\r\n");

        // Pad forces WelcomeLine to exactly 52 characters, so this row's text is the same length
        // for every skin; WelcomeTag on the last row is left unpadded because no border follows
        // it.
        yield return ("welcome.ans",
            $"@CL{F}\r\n" +
            $"{F}     ╔══════════════════════════════════════════════════════════╗\r\n" +
            $"{F}     ║  {T}OBLIVION{M}  /  {X}3{F}                                          ║\r\n" +
            $"{F}     ║  {X}{Pad(t.WelcomeLine, 52)}{F}  ║\r\n" +
            $"{F}     ╠══════════════════════════════════════════════════════════╣\r\n" +
            $"{F}     ║     {K}~BN{M}   sysop {K}~SN{M}   node {K}~ND{M}   {O}~DT {K}~TI          {F}║\r\n" +
            $"{F}     ╚══════════════════════════════════════════════════════════╝\r\n" +
            $"{M}\r\n" +
            $"        {A}· {X}{t.WelcomeTag} {A}·\r\n");

        // MainTitle is padded or cut to 14 characters: "THE WORKSHOP" (12) gains 2 spaces, and a
        // 20-character title would lose its last 6.
        yield return ("main.ans",
            $"@CL{F}╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
            $"{F}║ {T}OBLIVION/3 {M}» {X}{Pad(t.MainTitle, 14)}{M}                            {O}~DT {K}~TI {F}║\r\n" +
            $"{F}╠════════════════════════════════════════════════════════════════════════════╣\r\n" +
            $"{F}║ {K}[M]{X}essages     {K}[E]{X}mail        {K}[F]{X}iles       {K}[D]{X}oors           {F}║\r\n" +
            $"{F}║ {K}[A]{X}NSI gallery {K}[C]{X}hat         {K}[V]{X}ote        {K}[I]{X}nter-BBS list  {F}║\r\n" +
            $"{F}║ {K}[B]{X}ulletins    {K}[N]{X}ews         {K}[O]{X}ne-liners  {K}[L]{X}ast callers    {F}║\r\n" +
            $"{F}║ {K}[U]{X}sers        {K}[W]{X}ho's on     {K}[Y]{X}our stats  {K}[S]{X}ettings        {F}║\r\n" +
            $"{F}║ {K}[T]{X}ime bank    {K}[P]{X}age sysop   {K}[K]{X}omment     {K}[?]{X} help           {F}║\r\n" +
            $"{F}║ {K}[X]{X}pert toggle {K}[Z]{X} sysop      {K}[G]{X}oodbye     {K}[Q]{X}uick logoff    {F}║\r\n" +
            $"{F}╚════════════════════════════════════════════════════════════════════════════╝\r\n" +
            $"{M}  handle {K}~UN{M}  sl {G}~SL{M}  time {O}~TL{M}m  calls {X}~CS{M}  credits {G}~CC");

        // This is the only template screen with a non-empty tag line; TwoRowMenu always prints the
        // » separator before the tag.
        yield return ("messages.ans",
            TwoRowMenu(t, "MESSAGE BASES", "echomail + local",
                $"{K}[A]{X}rea list   {K}[P]{X}ost   {K}[R]{X}ead   {K}[N]{X}ewscan   {K}[S]{X}can titles",
                $"{K}[J]{X}ump #      {K}[K]{X}ill   {K}[E]{X}dit   {K}[T]{X}hread    {K}[Q]{X}uit to main"));
        // An empty tag makes OneRowMenu drop the separator and tag entirely.
        yield return ("files.ans",
            OneRowMenu(t, "FILE BASES", "",
                $"{K}[A]{X}rea  {K}[L]{X}ist  {K}[V]{X}iew  {K}[U]{X}pload  {K}[D]{X}ownload  {K}[Q]{X}uit"));
        yield return ("doors.ans",
            $"@CL{F}╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
            $"{F}║ {T}OBLIVION/3 {M}» {X}DOORS  {M}» modules in doors/                                    {F}║\r\n" +
            $"{F}╚════════════════════════════════════════════════════════════════════════════╝");
        yield return ("chat.ans",
            $"@CL{F}╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
            $"{F}║ {T}OBLIVION/3 {M}» {X}MULTI-USER CHAT                                              {F}║\r\n" +
            $"{F}╚════════════════════════════════════════════════════════════════════════════╝\r\n" +
            $"{M}  /who  /join name  /me  /msg handle  /quit");
        yield return ("gallery.ans",
            OneRowMenu(t, "ANSI GALLERY", "",
                $"{K}[L]{X}ist  {K}[V]{X}iew  {K}[C]{X}omment  {K}[U]{X}pload  {K}[D]{X}elete  {K}[Q]{X}uit"));
        yield return ("email.ans",
            OneRowMenu(t, "NETMAIL", "",
                $"{K}[R]{X}ead inbox  {K}[S]{X}end  {K}[K]{X}ill  {K}[Q]{X}uit"));
        // Framed in the skin's sysop slot instead of the frame slot. Its "[C]onfig" entry provides
        // the "[C]" marker that Ensure checks for.
        yield return ("sysop.ans",
            $"@CL{H}╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
            $"{H}║ {X}SYSOP CONSOLE {M}» {H}root                                                      {H}║\r\n" +
            $"{H}╠════════════════════════════════════════════════════════════════════════════╣\r\n" +
            $"{H}║ {M}CALLERS  {X}[U]{X}sers {X}[V]{X}alidate {X}[K]{X}ick {X}[B]{X}cast {X}[F]{X}eedback {X}[L]{X}og          {H}║\r\n" +
            $"{H}║ {M}BOARD    {X}[A]{X}reas {X}[N]{X}ews {X}[P]{X}oll {X}[E]{X}cho {X}[D]{X}oor reload                  {H}║\r\n" +
            $"{H}║ {M}SYSTEM   {X}[C]{X}onfig {X}[M]{X}enu ACL {X}[Q]{X}uit                                    {H}║\r\n" +
            $"{H}╚════════════════════════════════════════════════════════════════════════════╝");
        // Reuses ConnectKicker as the sign-off heading, so the goodbye screen and the connect
        // banner show the same phrase.
        yield return ("goodbye.ans",
            $"@CL{F}\r\n" +
            $"{A}     ·  {T}{t.ConnectKicker}  {A}·\r\n" +
            $"{M}     thanks for the hours, {K}~UN{M}.\r\n" +
            $"{M}     {t.Goodbye}\r\n");
        yield return ("help.ans",
            $"@CL{T}  Oblivion/3 command card\r\n" +
            $"{M}  ────────────────────────────────────────\r\n" +
            $"{K}M{X} messages   {K}F{X} files    {K}D{X} doors     {K}E{X} email\r\n" +
            $"{K}A{X} gallery    {K}C{X} chat     {K}V{X} vote      {K}I{X} BBS list\r\n" +
            $"{K}B{X} bulletins  {K}O{X} one-liners {K}L{X} last callers {K}W{X} who\r\n" +
            $"{K}S{X} settings   {K}Y{X} stats    {K}T{X} time bank {K}P{X} page\r\n" +
            $"{K}G{X} goodbye    {K}Z{X} sysop (SL 225+)\r\n" +
            $"{M}  Editor: ANSI = full screen (arrows, ^S save, ^A abort). Dumb = {K}/S{M} {K}/A{M} {K}/H{M}.\r\n" +
            $"{M}  Set SyncTERM/NetRunner to {K}CP437{M} + ANSI-BBS.\r\n" +
            $"{M}  Menu theme: {K}S{M}ettings then {K}T{M}heme. Default is Cyberpunk.\r\n");
    }

    /// <summary>
    /// Padding after the title is 40 minus the title and tag lengths, clamped at zero: "FILE BASES"
    /// (10) gets 30 spaces, "NETMAIL" (7) gets 33. Titles over 40 characters get none and push the
    /// border out. The row itself is always followed by twelve fixed spaces.
    /// </summary>
    static string OneRowMenu(ThemeSkin t, string title, string tag, string row1)
    {
        string tg = string.IsNullOrEmpty(tag) ? "" : $" {t.M}» {t.X}{tag}";
        return $"@CL{t.F}╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
               $"{t.F}║ {t.T}OBLIVION/3 {t.M}» {t.X}{title}{tg}" +
               $"{Pad("", Math.Max(0, 40 - title.Length - tag.Length))}{t.F}║\r\n{t.F}╠════════════════════════════════════════════════════════════════════════════╣\r\n" +
               $"{t.F}║ {row1}            {t.F}║\r\n{t.F}╚════════════════════════════════════════════════════════════════════════════╝";
    }

    /// <summary>
    /// Unlike OneRowMenu, every trailing gap here is fixed, so the border lines up only when the
    /// caller's title, tag and rows have the lengths these gaps were sized for.
    /// </summary>
    static string TwoRowMenu(ThemeSkin t, string title, string tag, string row1, string row2)
    {
        return $"@CL{t.F}╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
               $"{t.F}║ {t.T}OBLIVION/3 {t.M}» {t.X}{title} {t.M}» {t.X}{tag}                         {t.F}║\r\n" +
               $"{t.F}╠════════════════════════════════════════════════════════════════════════════╣\r\n" +
               $"{t.F}║ {row1}     {t.F}║\r\n" +
               $"{t.F}║ {row2}    {t.F}║\r\n" +
               $"{t.F}╚════════════════════════════════════════════════════════════════════════════╝";
    }

    /// <summary>
    /// Returns exactly n characters: it cuts longer input and right-pads shorter input with spaces,
    /// and treats null as empty. Pad("MAIN MATRIX", 14) adds 3 spaces.
    /// </summary>
    static string Pad(string s, int n) => (s ?? "").Length >= n ? (s ?? "")[..n] : (s ?? "").PadRight(n);

    /// <summary>
    /// The default skin's screens have their codes written inline instead of filled from slot
    /// strings. Screens never passes the Cyberpunk skin to Painted, so that entry's slot values in
    /// All do not shape these files.
    /// </summary>
    static IEnumerable<(string File, string Body)> CyberpunkScreens()
    {
        yield return ("connect.ans",
            "@CL@X05╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
            "@X05║@X0D▓▓▓@X05  @X0BOBLIVION/3  @X08// @X0FNIGHT CITY NODE  @X08// @X0ANEONNET @X0D▓▓▓@X05              ║\r\n" +
            "@X05╚════════════════════════════════════════════════════════════════════════════╝\r\n" +
            "@X08  carrier lock  57600  8N1  cp437  syncterm/netrunner\r\n" +
            "@X08  handshake @X0AOK@X08  ice @X0CDOWN@X08  uplink @X0BOPEN\r\n");

        yield return ("welcome.ans",
            "@CL@X05\r\n" +
            "@X05     ╔══════════════════════════════════════════════════════════╗\r\n" +
            "@X05     ║  @X0D▄▄▄ @X0B▄    @X0D▄▄▄  @X0B▄  ▄  @X0D▄▄▄  @X0B▄▄▄  @X0D▄▄▄  @X0B▄▄▄  @X0D▄▄  @X0B▄   @X0D▄ @X05  ║\r\n" +
            "@X05     ║ @X0D█  █@X0B█    @X0D█  █ @X0B█  █   @X0D█   @X0B█  █  @X0D█ @X0B█  █ @X0D█ █ @X0B█▀▄ █@X05  ║\r\n" +
            "@X05     ║ @X0D█  █@X0B█    @X0D█▀▀▄ @X0B█  █   @X0D█   @X0B█  █  @X0D█ @X0B█  █ @X0D█ █ @X0B█ ▀▄█@X05  ║\r\n" +
            "@X05     ║ @X0D▀▀▀ @X0B▀▀▀▀ @X0D▀▀▀▀  @X0B▀▀   @X0D▀▀▀  @X0D▀▀▀  @X0D▀▀▀  @X0B▀▀▀  @X0D▀▀  @X0B▀   ▀@X05  ║\r\n" +
            "@X05     ╠══════════════════════════════════════════════════════════╣\r\n" +
            "@X05     ║     @X0F/ 3 /  @X08cyberpunk successor to Oblivion/2            @X05║\r\n" +
            "@X05     ║     @X0B~BN@X08   sysop @X0B~SN@X08   node @X0B~ND@X08   @X0A~DT @X0B~TI          @X05║\r\n" +
            "@X05     ╚══════════════════════════════════════════════════════════╝\r\n" +
            "@X08\r\n" +
            "        ░▒▓@X0D██@X08▓▒░  jack in. stay strange.  ░▒▓@X0D██@X08▓▒░\r\n");

        yield return ("main.ans",
            "@CL@X05╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
            "@X05║ @X0BOBLIVION/3 @X08» @X0FMAIN MATRIX@X08                              @X0A~DT @X0B~TI @X05║\r\n" +
            "@X05╠════════════════════════════════════════════════════════════════════════════╣\r\n" +
            "@X05║ @X0B[M]@X07essages     @X0B[E]@X07mail        @X0B[F]@X07iles       @X0B[D]@X07oors           @X05║\r\n" +
            "@X05║ @X0B[A]@X07NSI gallery @X0B[C]@X07hat         @X0B[V]@X07ote        @X0B[I]@X07nter-BBS list  @X05║\r\n" +
            "@X05║ @X0B[B]@X07ulletins    @X0B[N]@X07ews         @X0B[O]@X07ne-liners  @X0B[L]@X07ast callers    @X05║\r\n" +
            "@X05║ @X0B[U]@X07sers        @X0B[W]@X07ho's on     @X0B[Y]@X07our stats  @X0B[S]@X07ettings        @X05║\r\n" +
            "@X05║ @X0B[T]@X07ime bank    @X0B[P]@X07age sysop   @X0B[K]@X07omment     @X0B[?]@X07 help           @X05║\r\n" +
            "@X05║ @X0B[X]@X07pert toggle @X0B[Z]@X07 sysop      @X0B[G]@X07oodbye     @X0B[Q]@X07uick logoff    @X05║\r\n" +
            "@X05╚════════════════════════════════════════════════════════════════════════════╝\r\n" +
            "@X08  handle @X0B~UN@X08  sl @X0E~SL@X08  time @X0A~TL@X08m  calls @X07~CS@X08  credits @X0E~CC");

        yield return ("messages.ans",
            "@CL@X05╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
            "@X05║ @X0BOBLIVION/3 @X08» @X0FMESSAGE BASES @X08» echomail + local                         @X05║\r\n" +
            "@X05╠════════════════════════════════════════════════════════════════════════════╣\r\n" +
            "@X05║ @X0B[A]@X07rea list   @X0B[P]@X07ost   @X0B[R]@X07ead   @X0B[N]@X07ewscan   @X0B[S]@X07can titles     @X05║\r\n" +
            "@X05║ @X0B[J]@X07ump #      @X0B[K]@X07ill   @X0B[E]@X07dit   @X0B[T]@X07hread    @X0B[Q]@X07uit to main    @X05║\r\n" +
            "@X05╚════════════════════════════════════════════════════════════════════════════╝");

        yield return ("files.ans",
            "@CL@X05╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
            "@X05║ @X0BOBLIVION/3 @X08» @X0FFILE BASES                                                 @X05║\r\n" +
            "@X05╠════════════════════════════════════════════════════════════════════════════╣\r\n" +
            "@X05║ @X0B[A]@X07rea  @X0B[L]@X07ist  @X0B[V]@X07iew  @X0B[U]@X07pload  @X0B[D]@X07l  @X0B[E]@X07dit  @X0B[K]@X07ill  @X0B[Q]@X07uit  @X05║\r\n" +
            "@X05╚════════════════════════════════════════════════════════════════════════════╝");

        yield return ("doors.ans",
            "@CL@X05╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
            "@X05║ @X0BOBLIVION/3 @X08» @X0FDOOR GRID  @X08» CMS modules in doors/                        @X05║\r\n" +
            "@X05╚════════════════════════════════════════════════════════════════════════════╝");

        yield return ("chat.ans",
            "@CL@X05╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
            "@X05║ @X0BOBLIVION/3 @X08» @X0FMULTI-USER CHAT                                           @X05║\r\n" +
            "@X05╚════════════════════════════════════════════════════════════════════════════╝\r\n" +
            "@X08  /who  /join name  /me  /msg handle  /quit");

        yield return ("gallery.ans",
            "@CL@X05╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
            "@X05║ @X0BOBLIVION/3 @X08» @X0FANSI GALLERY                                              @X05║\r\n" +
            "@X05╠════════════════════════════════════════════════════════════════════════════╣\r\n" +
            "@X05║ @X0B[L]@X07ist  @X0B[V]@X07iew  @X0B[C]@X07omment  @X0B[U]@X07pload  @X0B[E]@X07dit  @X0B[D]@X07elete  @X0B[Q]@X07uit     @X05║\r\n" +
            "@X05╚════════════════════════════════════════════════════════════════════════════╝");

        yield return ("email.ans",
            "@CL@X05╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
            "@X05║ @X0BOBLIVION/3 @X08» @X0FNETMAIL                                                  @X05║\r\n" +
            "@X05╠════════════════════════════════════════════════════════════════════════════╣\r\n" +
            "@X05║ @X0B[R]@X07ead inbox  @X0B[S]@X07end  @X0B[K]@X07ill  @X0B[Q]@X07uit                                 @X05║\r\n" +
            "@X05╚════════════════════════════════════════════════════════════════════════════╝");

        // Like the template version, this screen contains the literal "[C]" in "[C]onfig", which
        // keeps Ensure from treating it as stale.
        yield return ("sysop.ans",
            "@CL@X0C╔════════════════════════════════════════════════════════════════════════════╗\r\n" +
            "@X0C║ @X0FSYSOP CONSOLE @X08» @X0Croot ICE                                               @X0C║\r\n" +
            "@X0C╠════════════════════════════════════════════════════════════════════════════╣\r\n" +
            "@X0C║ @X08CALLERS  @X0F[U]@X07sers @X0F[V]@X07alidate @X0F[K]@X07ick @X0F[B]@X07cast @X0F[F]@X07eedback @X0F[L]@X07og          @X0C║\r\n" +
            "@X0C║ @X08BOARD    @X0F[A]@X07reas @X0F[N]@X07ews @X0F[P]@X07oll @X0F[E]@X07cho @X0F[D]@X07oor reload                  @X0C║\r\n" +
            "@X0C║ @X08SYSTEM   @X0F[C]@X07onfig @X0F[M]@X07enu ACL @X0F[Q]@X07uit                                    @X0C║\r\n" +
            "@X0C╚════════════════════════════════════════════════════════════════════════════╝");

        yield return ("goodbye.ans",
            "@CL@X05\r\n" +
            "@X0D     ▓▒░  @X0BLINK DROP  @X0D░▒▓\r\n" +
            "@X08     thanks for the cycles, @X0B~UN@X08.\r\n" +
            "@X08     night city will still be here.\r\n");

        yield return ("help.ans",
            "@CL@X0B  Oblivion/3 command card\r\n" +
            "@X08  ────────────────────────────────────────\r\n" +
            "@X0FM@X07 messages   @X0FF@X07 files    @X0FD@X07 doors     @X0FE@X07 email\r\n" +
            "@X0FA@X07 gallery    @X0FC@X07 chat     @X0FV@X07 vote      @X0FI@X07 BBS list\r\n" +
            "@X0FB@X07 bulletins  @X0FO@X07 one-liners @X0FL@X07 last callers @X0FW@X07 who\r\n" +
            "@X0FS@X07 settings   @X0FY@X07 stats    @X0FT@X07 time bank @X0FP@X07 page\r\n" +
            "@X0FG@X07 goodbye    @X0FZ@X07 sysop (SL 225+)\r\n" +
            "@X08  Editor: ANSI = full screen (arrows, ^S save, ^A abort). Dumb = /S /A /H.\r\n" +
            "@X08  Set SyncTERM/NetRunner to @X0FCP437@X08 + ANSI-BBS.\r\n" +
            "@X08  Menu theme: @X0BS@X08ettings then @X0BT@X08heme. Default is Cyberpunk.\r\n");
    }

    /// <summary>
    /// These are the same twelve names, in the same order, that Painted and CyberpunkScreens each
    /// yield.
    /// </summary>
    public static readonly string[] ScreenFiles =
    [
        "connect.ans", "welcome.ans", "main.ans", "messages.ans", "files.ans",
        "doors.ans", "chat.ans", "gallery.ans", "email.ans", "sysop.ans",
        "goodbye.ans", "help.ans",
    ];

    /// <summary>
    /// Order matters: the first entry is listed first by Catalog and is Resolve's fallback. Ids
    /// double as folder names under the theme root, so each must pass IsSafeId. Built-ins are added
    /// to the catalog without a duplicate check, so ids must stay distinct even when case is
    /// ignored.
    /// </summary>
    public static readonly ThemeSkin[] All =
    [
        new("Cyberpunk", "Cyberpunk", "Night City default. Magenta ICE, cyan keys.",
            "@X05", "@X0B", "@X0B", "@X0F", "@X08",
            "@X0A", "@X0C", "@X0E", "@X0D",
            "NIGHT CITY NODE", "jack in. stay strange.",
            "/ 3 /  cyberpunk successor to Oblivion/2", "MAIN MATRIX",
            "night city will still be here."),
        new("VictorianGothic", "Victorian Gothic", "Black crepe, wine red, violet silk.",
            "@X08", "@X0D", "@X0C", "@X07", "@X08",
            "@X05", "@X0C", "@X0D", "@X04",
            "THE PARLOUR", "the lamps are turned low.",
            "wine, crepe, and violet after Oblivion/2", "THE PARLOUR",
            "the house keeps your name."),
        new("ModernChrome", "Modern Chrome", "Brushed HUD. White steel, cyan ticks.",
            "@X07", "@X0F", "@X0B", "@X0F", "@X08",
            "@X0A", "@X0C", "@X0B", "@X0F",
            "SURFACE", "protocol clean. no neon slang.",
            "brushed successor to Oblivion/2", "SURFACE",
            "session closed. surface holds."),
        new("Fantasy", "Fantasy", "Gold lintel, green hall, a little magick.",
            "@X06", "@X0E", "@X0A", "@X0F", "@X08",
            "@X0A", "@X0C", "@X0E", "@X0D",
            "THE HALL", "runes on the lintel. wipe your boots.",
            "a chronicle after Oblivion/2", "THE HALL",
            "the fire keeps. come back."),
        new("SteelBlue", "Steel Blue", "Cold drydock. Dark blue frames, ice cyan.",
            "@X01", "@X0B", "@X09", "@X0F", "@X08",
            "@X0B", "@X0C", "@X0B", "@X09",
            "DRYDOCK", "cold lights. quiet hull.",
            "a drydock successor to Oblivion/2", "DRYDOCK",
            "hatches sealed. tide waits."),
        new("Copper", "Copper", "Warm workshop. Brown rails, coin-bright keys.",
            "@X06", "@X0E", "@X0C", "@X0F", "@X08",
            "@X0A", "@X0C", "@X0E", "@X06",
            "THE WORKSHOP", "warm metal, old tools.",
            "a workshop successor to Oblivion/2", "THE WORKSHOP",
            "the forge banks itself."),
        new("GreenFairy", "Green Fairy", "Moss lanterns, leaf-green, a pinch of violet.",
            "@X02", "@X0A", "@X0B", "@X0F", "@X08",
            "@X0A", "@X0D", "@X0E", "@X0D",
            "THE GLADE", "a lantern in the moss. you may sit.",
            "a glade after Oblivion/2", "THE GLADE",
            "the lantern stays lit for you.")
    ];
}
