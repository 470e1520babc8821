/*
 * Runs one caller's connection from logon to logoff. RunAsync paints the connect screen and logs
 * on or creates an account, unless the connection already carries a user. It then records the
 * call, registers the node, shows the welcome screen and loops in the main menu. A watchdog task
 * shares a linked cancellation source with the call and cancels it when the caller goes idle or
 * runs out of time. The main menu checks each key against the menu ACL and dispatches it to this
 * class's handlers, and the prompt helpers here serve every menu.
 */
using Norvizo.Data;
using Norvizo.Options;
using Norvizo.Session;
using Norvizo.Terminal;

namespace Norvizo.Host;

/// <summary>One caller's visit: logon, the main menu and logoff.</summary>
public sealed partial class BoardSession
{
    private readonly AnsiIo _io;
    private readonly BoardRuntime _rt;

    public BoardSession(AnsiIo io, BoardRuntime runtime)
    {
        _io = io;
        _rt = runtime;
    }

    /// <summary>
    /// Db and Opt are read through the runtime on each use. Me assumes a user is set, so it is only
    /// valid after logon.
    /// </summary>
    private BbsDb Db => _rt.Db;
    private BbsOptions Opt => _rt.Opt;
    private User Me => _io.User!;

    public async Task RunAsync(CancellationToken ct)
    {
        // The watchdog ends the call when the caller's time runs out or no key arrives for
        // IdleSeconds; reads on the cancelled token then report a hangup.
        using var call = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The watchdog starts before logon, so the idle check also covers a caller who stalls at
        // the logon prompts.
        var watchdog = WatchAsync(call);
        try
        {
            Status("logon");
            await ShowAsync("connect.ans", call.Token);
            // A connection that arrives with a user already set skips the logon prompts.
            if (_io.User is null && !await LogonAsync(call.Token))
            {
                return;
            }

            // Call accounting runs before the node is registered, and the finally below undoes
            // both, even when the watchdog or a dropped line ends the call.
            StartCall();
            _rt.Register(_io);
            try
            {
                await WelcomeAsync(call.Token);
                await MainMenuAsync(call.Token);
            }
            finally
            {
                // The node is unregistered before EndCall saves the call's minutes.
                _rt.Unregister(_io.Node);
                EndCall();
            }
        }
        finally
        {
            // Cancelling ends the watchdog's delay, and awaiting the watchdog makes sure it has
            // stopped before the session returns.
            call.Cancel();
            await watchdog;
        }
    }

    private async Task WatchAsync(CancellationTokenSource call)
    {
        try
        {
            while (true)
            {
                await Task.Delay(1000, call.Token);
                // Idle time is measured from the last keystroke. With IdleSeconds at 300, for
                // example, the call ends on the first tick at least 300 seconds after that key.
                var idle = (DateTime.UtcNow - _io.LastInputUtc).TotalSeconds >= Opt.IdleSeconds;
                // Time left is only checked once a user is logged on.
                if (idle || (_io.User is not null && _io.TimeLeft() <= 0))
                {
                    try
                    {
                        // Uses CancellationToken.None because the call token is about to be
                        // cancelled. Any error is swallowed, since the line may already be gone.
                        await _io.WriteLineAsync(idle ? "@CR@X0C  Idle too long. Disconnecting." : "@CR@X0C  Your time is up for today.", CancellationToken.None);
                    }
                    catch { }

                    call.Cancel();
                    return;
                }

                // Refreshing the status every second keeps the time left in the node snapshot
                // current.
                Status(_io.Status);
                // A caller waiting at a menu prompt sees node lines (pages, broadcasts) at once.
                if (_atPrompt)
                {
                    await FlushNodeLinesAsync(call.Token);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Where the caller is, for ConsoleHud and the who's-on list.</summary>
    private void Status(string status)
    {
        _io.Status = status;
        _rt.Nodes.Update(new NodeSnapshot
        {
            Node = _io.Node, Handle = _io.User?.Handle ?? "(logon)", Status = status, Ip = _io.Ip, TimeLeft = _io.TimeLeft()
        });
    }

    /// <summary>
    /// The caller's theme is used once a user is set; before logon the theme is null.
    /// </summary>
    private string Screen(string name) => ThemeSeed.Load(Opt, name, _io.User?.Theme);

    /// <summary>Paints a theme screen; one that clears the screen starts a new page for paging.</summary>
    private Task ShowAsync(string name, CancellationToken ct)
    {
        var screen = Screen(name);
        if (screen.StartsWith("@CL", StringComparison.Ordinal))
        {
            // Resets the paging line count, so the next More prompt counts from the top of the new
            // page.
            _io.LinesSincePause = 0;
        }

        return _io.WriteAsync(screen, ct);
    }

    private async Task<string> AskAsync(string prompt, CancellationToken ct, int max = 60, bool password = false)
    {
        await _io.WriteAsync($"@X0B{prompt}@X08: @X0F", ct);
        // Answers are trimmed, so an answer of only spaces comes back empty.
        return (await _io.ReadLineAsync(max, password, ct)).Trim();
    }

    /// <summary>An answer that keeps the current value when the caller just presses Enter.</summary>
    private async Task<string> AskKeepAsync(string prompt, string current, CancellationToken ct, int max = 60)
    {
        var answer = await AskAsync($"{prompt} @X08[{current}]", ct, max);
        // Enter, or an answer of only spaces, keeps the current value.
        return answer.Length == 0 ? current : answer;
    }

    /// <summary>
    /// An answer that is not a number keeps the current value: "abc" keeps it, while "-5" replaces
    /// it.
    /// </summary>
    private async Task<int> AskKeepAsync(string prompt, int current, CancellationToken ct) =>
        int.TryParse(await AskAsync($"{prompt} @X08[{current}]", ct, 9), out var n) ? n : current;

    // ------------------------------------------------------------------
    //  Logon
    // ------------------------------------------------------------------

    private async Task<bool> LogonAsync(CancellationToken ct)
    {
        // Three attempts in all: an empty handle, a failed new-account signup and a wrong handle
        // or password each use one.
        for (var tries = 0; tries < 3; tries++)
        {
            await _io.WriteLineAsync(ct: ct);
            var handle = await AskAsync("Handle @X08(or @X0FNEW@X08)", ct, 30);
            if (handle.Length == 0)
            {
                continue;
            }

            if (handle.Equals("NEW", StringComparison.OrdinalIgnoreCase))
            {
                if (await NewUserAsync(ct))
                {
                    return true;
                }

                continue;
            }

            // The password is asked for before the handle is looked up, and an unknown handle gets
            // the same message as a wrong password.
            var pass = await AskAsync("Password", ct, 40, password: true);
            var user = Db.FindUser(handle);
            if (user is null || !Db.Hasher.Verify(pass, user.PasswordHash))
            {
                Db.Syslog($"Bad logon for {handle} from {_io.Ip}");
                await _io.WriteLineAsync("@X0C  Wrong handle or password.", ct);
                continue;
            }

            if (user.Banned)
            {
                Db.Syslog($"Banned handle {handle} refused from {_io.Ip}");
                await _io.WriteLineAsync("@X0C  This account is banned.", ct);
                // A banned account ends logon at once, without using the remaining tries.
                return false;
            }

            _io.User = user;
            return true;
        }

        await _io.WriteLineAsync("@X0C  Too many tries.", ct);
        return false;
    }

    private async Task<bool> NewUserAsync(CancellationToken ct)
    {
        Status("new user");
        await _io.WriteLineAsync("@CR@X0F  New account. An empty answer goes back.", ct);
        string handle;
        while (true)
        {
            handle = await AskAsync("Handle", ct, 30);
            if (handle.Length == 0)
            {
                return false;
            }

            // "NEW" is refused as a handle because the logon prompt reserves that word.
            if (!handle.Equals("NEW", StringComparison.OrdinalIgnoreCase) && Db.FindUser(handle) is null)
            {
                break;
            }

            await _io.WriteLineAsync("@X0C  That handle is taken.", ct);
        }

        string pass;
        while (true)
        {
            pass = await AskAsync("Password", ct, 40, password: true);
            // An empty or blank password backs out of signup.
            if (string.IsNullOrWhiteSpace(pass))
            {
                return false;
            }

            // The second entry must match exactly; a mismatch asks for both entries again.
            if (await AskAsync("Again", ct, 40, password: true) == pass)
            {
                break;
            }

            await _io.WriteLineAsync("@X0C  The passwords differ.", ct);
        }

        var realName = await AskAsync("Real name", ct, 40);
        var location = await AskAsync("Location", ct, 40);
        var ansi = await _io.YesNoAsync("ANSI colour?", true, ct);

        // The first account on an empty board is the SysOp.
        var first = Db.UserCount() == 0;
        var now = DateTime.UtcNow;
        // The first account gets Admin security, is validated and gets all flags. Later accounts
        // start unvalidated at Opt.NewUserSecurity with no flags.
        _io.User = Db.CreateUser(new User
        {
            Handle = handle, RealName = realName, Location = location, Ansi = ansi,
            PasswordHash = Db.Hasher.Hash(pass),
            Security = first ? Access.Admin : Opt.NewUserSecurity, Validated = first,
            Flags = first ? Access.AllFlags : "", FirstOnUtc = now, LastOnUtc = now
        });
        Db.Syslog($"New user {handle}{(first ? " (SysOp)" : "")} from {_io.Ip}");
        return true;
    }

    /// <summary>Call accounting at logon: today's minutes start again on a new day.</summary>
    private void StartCall()
    {
        // Dates are compared as UTC yyyy-MM-dd strings, so today's minutes reset on the first call
        // after UTC midnight.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        if (Me.LastOnDate != today)
        {
            Me.MinutesToday = 0;
        }

        Me.Calls++;
        Me.LastOnUtc = DateTime.UtcNow;
        Me.LastOnDate = today;
        // Saved at logon, so the call count and date survive a dropped connection.
        Db.SaveUser(Me);
        Db.LogCaller(Me.Handle, _io.Node, Me.Location);
    }

    /// <summary>
    /// The call's minutes count toward today at logoff. AnsiIo.TimeLeft lets a caller spend banked
    /// minutes past the daily allowance, so what was spent past it comes out of the bank.
    /// </summary>
    private void EndCall()
    {
        // Only whole minutes count: a 29.9-minute call adds 29.
        Me.MinutesToday += (int)(DateTime.UtcNow - _io.ConnectedUtc).TotalMinutes;
        // Example with DailyMinutes at 60: 50 earlier minutes plus a 30-minute call make 80, so
        // over is min(TimeBank, 20). A bank of 15 drops to 0 and today's minutes to 65; a bank of
        // 100 drops to 80 and today's minutes to 60. Under the allowance, over is negative and
        // nothing changes.
        var over = Math.Min(Me.TimeBank, Me.MinutesToday - Opt.DailyMinutes);
        // Admins never draw on their time bank.
        if (over > 0 && Me.Security < Access.Admin)
        {
            Me.TimeBank -= over;
            Me.MinutesToday -= over;
        }

        Db.SaveUser(Me);
    }

    private async Task WelcomeAsync(CancellationToken ct)
    {
        Status("welcome");
        await ShowAsync("welcome.ans", ct);
        var news = Db.LatestNews();
        if (news is not null)
        {
            await _io.WriteLineAsync($"@CR@X0E  {news.Title}", ct);
            await _io.PrintWrappedAsync(news.Body, ct);
        }

        var mail = Db.UnreadMail(Me.Id);
        if (mail > 0)
        {
            await _io.WriteLineAsync($"@CR@X0E  You have {mail} unread letter{(mail == 1 ? "" : "s")}.", ct);
        }

        // The feedback count is shown only to CoSysop and up, and only when it is above zero.
        if (Me.Security >= Access.CoSysop && Db.UnreadFeedback() is > 0 and var notes)
        {
            await _io.WriteLineAsync($"@X0E  {notes} unread feedback for the sysop.", ct);
        }

        await _io.PauseAsync(ct);
    }

    // ------------------------------------------------------------------
    //  Main menu
    // ------------------------------------------------------------------

    private async Task MainMenuAsync(CancellationToken ct)
    {
        while (true)
        {
            Status("main menu");
            if (Me.Expert)
            {
                // Expert mode shows a one-line prompt instead of the menu screen.
                await _io.WriteAsync("@CR@X08[@X0B~TL@X08m] @X0FMain @X08(? help)@X07: ", ct);
            }
            else
            {
                await ShowAsync("main.ans", ct);
                await _io.WriteAsync("@CR@X0FCommand@X08: @X07", ct);
            }

            var key = await ReadCommandAsync(ct);
            // G shows the goodbye screen and Q leaves quietly. Both end the menu, and RunAsync
            // then logs the call off.
            if (key == 'G')
            {
                await ShowAsync("goodbye.ans", ct);
                return;
            }

            if (key == 'Q')
            {
                return;
            }

            // A refused command pauses so the reason stays on screen.
            if (!await AllowedAsync(key, ct))
            {
                await _io.PauseAsync(ct);
                continue;
            }

            await DispatchAsync(key, ct);
        }
    }

    /// <summary>A hot key acts at once; otherwise a command line ended by Enter.</summary>
    private async Task<char> ReadCommandAsync(CancellationToken ct)
    {
        // Pending node lines are shown before the prompt. While _atPrompt is set, the watchdog
        // shows any lines that arrive during the wait.
        await FlushNodeLinesAsync(ct);
        _atPrompt = true;
        try
        {
            if (Me.HotKeys)
            {
                var k = char.ToUpperInvariant(await _io.ReadKeyAsync(ct));
                // Cleared before the echo, so the watchdog does not write node lines into it.
                _atPrompt = false;
                // Control keys such as Enter echo as an empty line.
                await _io.WriteLineAsync(k >= ' ' ? k.ToString() : "", ct);
                return k;
            }

            var line = (await _io.ReadLineAsync(20, ct: ct)).Trim();
            // Line mode takes only the first character. An empty line returns '\r', which matches
            // no command, so the menu repaints.
            return line.Length == 0 ? '\r' : char.ToUpperInvariant(line[0]);
        }
        finally
        {
            // The finally also clears the flag when the read is cancelled.
            _atPrompt = false;
        }
    }

    /// <summary>The menu ACL: enabled, minimum SL and flags, for the keys in Access.MenuCommands.</summary>
    private async Task<bool> AllowedAsync(char key, CancellationToken ct)
    {
        // Keys outside Access.MenuCommands, and keys with no stored ACL row, are always allowed.
        if (!Access.MenuCommands.Any(m => m.Key == key) || Db.GetMenuAcl(key) is not { } acl)
        {
            return true;
        }

        // The checks run in the order enabled, level, flags, and only the first failure is
        // reported.
        var why = !acl.Enabled ? "is switched off by the sysop"
            : Me.Security < acl.MinSl ? $"needs SL {acl.MinSl}, you have {Me.Security}"
            : !Access.HasFlags(Me.Flags, acl.Flags) ? $"needs flags {Access.MissingFlags(Me.Flags, acl.Flags)}"
            : null;
        if (why is null)
        {
            return true;
        }

        await _io.WriteLineAsync($"@X0C  {acl.Name} {why}.", ct);
        return false;
    }

    private async Task DispatchAsync(char key, CancellationToken ct)
    {
        // Keys without a handler map to null, and the method returns without a pause.
        Func<CancellationToken, Task>? run = key switch
        {
            'M' => MessagesAsync, 'E' => EmailAsync, 'S' => SettingsAsync, 'I' => InterBbsAsync,
            'B' => BulletinsAsync, 'N' => NewsAsync, 'O' => OneLinersAsync, 'L' => LastCallersAsync,
            'W' => WhosOnAsync, 'U' => UsersAsync, 'Y' => StatsAsync, 'V' => VoteAsync,
            'T' => TimeBankAsync, 'K' => KommentAsync, 'X' => ExpertAsync, '?' => HelpAsync,
            'F' => FilesAsync, 'A' => GalleryAsync,
            'C' => ChatAsync, 'P' => PageAsync,
            'D' => DoorsAsync,
            'Z' => SysopAsync,
            _ => null
        };
        if (run is null)
        {
            return;
        }

        await run(ct);
        // Submenus end on their own Quit; everything else waits for a key before the menu repaints.
        if (key is not ('M' or 'E' or 'S' or 'I' or 'F' or 'A' or 'C' or 'D' or 'Z'))
        {
            await _io.PauseAsync(ct);
        }
    }

}
