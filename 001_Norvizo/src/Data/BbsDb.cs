/*
 * Keeps the board's data in one SQLite file and exposes it to the rest of the program as plain
 * model objects. The constructor resolves the file path, creates its folder and runs Init, which
 * creates the tables, adds newer columns to older files and seeds starter content. Every later
 * read or write goes through Tx, which takes a lock, opens a fresh connection, runs a callback
 * inside a transaction, then commits or rolls back. The static Exec, Scalar and InsertId helpers
 * bind named parameters, and the Map methods turn reader rows into objects. Timestamps are stored
 * as round-trip "o" strings and parsed back with RoundtripKind, and messages are hidden through a
 * killed flag rather than deleted.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Norvizo.Options;
using Norvizo.Security;

namespace Norvizo.Data;

/// <summary>All persistence lives here: one small SQLite file, no server process to run.</summary>
public sealed class BbsDb
{
    /// <summary>
    /// Connection string for the resolved file. Open builds a new connection from it on each call,
    /// so no connection object is kept between calls.
    /// </summary>
    readonly string _cs;
    /// <summary>
    /// Serializes every database call made through this instance, because Init and Tx both lock on
    /// it. Only one connection per instance is open at a time. A second BbsDb over the same file
    /// would have its own lock and would not wait on this one.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Created once and handed out through the Hasher property. No database method in this class
    /// uses it.
    /// </summary>
    readonly PasswordHasher _hash = new();

    public BbsDb(BbsOptions opt)
    {
        // GetFullPath resolves a relative SqlitePath against the process's current directory, so
        // starting the process from another folder puts the file somewhere else.
        var file = Path.GetFullPath(opt.SqlitePath);
        // Creates the parent folder if it is missing, so SQLite can create the file on its first
        // open. The call does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The builder quotes the path, so spaces or semicolons in it do not break the connection
        // string.
        _cs = new SqliteConnectionStringBuilder { DataSource = file }.ToString();
        // Schema creation and seeding finish inside the constructor, so every other method can
        // assume all tables and migrated columns exist.
        Init(opt);
    }

    SqliteConnection Open()
    {
        var c = new SqliteConnection(_cs);
        c.Open();
        using (var cmd = c.CreateCommand()) { cmd.CommandText = "PRAGMA journal_mode=WAL;"; cmd.ExecuteNonQuery(); }
        using (var cmd = c.CreateCommand()) { cmd.CommandText = "PRAGMA foreign_keys=ON;"; cmd.ExecuteNonQuery(); }
        return c;
    }

    /// <summary>
    /// Exec runs a single command text, so the script is split on each ';' and each trimmed piece
    /// runs on its own. A semicolon inside a string literal or a trigger body would cut a statement
    /// in two, so scripts passed here must not contain one. Trimming drops the whitespace left
    /// after the final semicolon.
    /// </summary>
    static void ExecScript(SqliteConnection c, string sql)
    {
        foreach (var part in sql.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (part.Length > 0) Exec(c, part);
    }

    void Init(BbsOptions opt)
    {
        // Init holds the lock for its whole run and uses one connection without a transaction, so
        // each statement commits on its own. If it fails part way, the earlier steps stay applied.
        // Running it again on the next start is harmless because each step is guarded: IF NOT
        // EXISTS, ignored ALTER errors, empty-table counts, or ON CONFLICT DO NOTHING.
        lock (_gate)
        {
            using var c = Open();
            // Describes the full current schema for a new file. On an existing file each IF NOT
            // EXISTS leaves the old table exactly as it is, with no new columns added. That is why
            // newer columns are added separately below.
            ExecScript(c, @"
CREATE TABLE IF NOT EXISTS users (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  handle TEXT UNIQUE NOT NULL COLLATE NOCASE,
  real_name TEXT, password_hash TEXT NOT NULL,
  location TEXT, email TEXT, computer TEXT,
  security INTEGER, time_bank INTEGER, minutes_today INTEGER,
  last_on_date TEXT, first_on TEXT, last_on TEXT,
  calls INTEGER, posts INTEGER, uploads INTEGER, downloads INTEGER,
  ansi INTEGER, screen_length INTEGER, hotkeys INTEGER, expert INTEGER,
  signature TEXT, validated INTEGER, banned INTEGER, credits INTEGER,
  note TEXT, gender TEXT, theme TEXT, flags TEXT
);
CREATE TABLE IF NOT EXISTS areas (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT, echo_tag TEXT, is_echo INTEGER,
  min_read INTEGER, min_post INTEGER, anonymous INTEGER, flags TEXT
);
CREATE TABLE IF NOT EXISTS messages (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  area_id INTEGER, from_handle TEXT, from_user INTEGER,
  to_name TEXT, subject TEXT, body TEXT, posted TEXT,
  msgid TEXT UNIQUE, replyid TEXT, killed INTEGER, origin TEXT
);
CREATE TABLE IF NOT EXISTS pointers (
  user_id INTEGER, area_id INTEGER, last_id INTEGER,
  PRIMARY KEY (user_id, area_id)
);
CREATE TABLE IF NOT EXISTS netmail (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  from_user INTEGER, to_user INTEGER, from_handle TEXT, to_handle TEXT,
  subject TEXT, body TEXT, posted TEXT, read INTEGER
);
CREATE TABLE IF NOT EXISTS gallery (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  title TEXT, artist_id INTEGER, artist TEXT, ansi TEXT,
  uploaded TEXT, views INTEGER
);
CREATE TABLE IF NOT EXISTS gallery_comments (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  piece_id INTEGER, handle TEXT, text TEXT, posted TEXT
);
CREATE TABLE IF NOT EXISTS bbslist (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT, address TEXT, sysop TEXT, software TEXT,
  location TEXT, phone TEXT, added_by TEXT, added TEXT, votes INTEGER
);
CREATE TABLE IF NOT EXISTS bbslist_votes (
  entry_id INTEGER, user_id INTEGER, PRIMARY KEY (entry_id, user_id)
);
CREATE TABLE IF NOT EXISTS polls (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  question TEXT, options TEXT, created_by TEXT, created TEXT, closed INTEGER
);
CREATE TABLE IF NOT EXISTS poll_votes (
  poll_id INTEGER, user_id INTEGER, option_index INTEGER,
  PRIMARY KEY (poll_id, user_id)
);
CREATE TABLE IF NOT EXISTS file_areas (
  id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, min_sl INTEGER, flags TEXT
);
CREATE TABLE IF NOT EXISTS files (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  area_id INTEGER, name TEXT, description TEXT, body TEXT,
  uploader TEXT, uploaded TEXT, downloads INTEGER
);
CREATE TABLE IF NOT EXISTS bulletins (
  id INTEGER PRIMARY KEY AUTOINCREMENT, title TEXT, body TEXT, created TEXT
);
CREATE TABLE IF NOT EXISTS oneliners (
  id INTEGER PRIMARY KEY AUTOINCREMENT, handle TEXT, text TEXT, posted TEXT
);
CREATE TABLE IF NOT EXISTS feedback (
  id INTEGER PRIMARY KEY AUTOINCREMENT, handle TEXT, body TEXT, posted TEXT, read INTEGER
);
CREATE TABLE IF NOT EXISTS callers (
  id INTEGER PRIMARY KEY AUTOINCREMENT, handle TEXT, node INTEGER, on_utc TEXT, location TEXT
);
CREATE TABLE IF NOT EXISTS syslog (id INTEGER PRIMARY KEY AUTOINCREMENT, at TEXT, text TEXT);
CREATE TABLE IF NOT EXISTS door_kv (scope TEXT, key TEXT, json TEXT, PRIMARY KEY (scope, key));
CREATE TABLE IF NOT EXISTS menu_acl (
  key TEXT PRIMARY KEY,
  name TEXT NOT NULL,
  min_sl INTEGER NOT NULL,
  enabled INTEGER NOT NULL,
  flags TEXT
);
CREATE TABLE IF NOT EXISTS gallery_areas (
  id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, min_sl INTEGER, flags TEXT
);
CREATE TABLE IF NOT EXISTS news (
  id INTEGER PRIMARY KEY AUTOINCREMENT, title TEXT, body TEXT, created TEXT
);
CREATE TABLE IF NOT EXISTS echo_peers (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT NOT NULL,
  url TEXT NOT NULL,
  shared_key TEXT
);
CREATE TABLE IF NOT EXISTS file_dls (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  at_utc TEXT NOT NULL
);");
            // Adds columns to files created before these columns existed. On a fresh file the
            // CREATE script already has most of them, so SQLite rejects the duplicate ADD COLUMN
            // with a SqliteException. TryExec discards that error, so the same lines run on every
            // start without effect.
            TryExec(c, "ALTER TABLE users ADD COLUMN theme TEXT NOT NULL DEFAULT 'Cyberpunk'");
            TryExec(c, "ALTER TABLE users ADD COLUMN flags TEXT NOT NULL DEFAULT ''");
            // The CREATE script has no area_id column for gallery, so on a fresh file this ALTER
            // does add it. Existing and seeded pieces get area 1, the id the seeded 'Main' gallery
            // area receives in an empty table.
            TryExec(c, "ALTER TABLE gallery ADD COLUMN area_id INTEGER NOT NULL DEFAULT 1");
            TryExec(c, "ALTER TABLE areas ADD COLUMN flags TEXT NOT NULL DEFAULT ''");
            TryExec(c, "ALTER TABLE file_areas ADD COLUMN flags TEXT NOT NULL DEFAULT ''");
            TryExec(c, "ALTER TABLE gallery_areas ADD COLUMN flags TEXT NOT NULL DEFAULT ''");
            TryExec(c, "ALTER TABLE menu_acl ADD COLUMN flags TEXT NOT NULL DEFAULT ''");

            // Tables introduced after initial release may be missing on existing BBS files.
            TryExec(c, "CREATE TABLE IF NOT EXISTS echo_peers (\n  id INTEGER PRIMARY KEY AUTOINCREMENT,\n  name TEXT NOT NULL,\n  url TEXT NOT NULL,\n  shared_key TEXT\n)");
            TryExec(c, "CREATE TABLE IF NOT EXISTS file_dls (\n  id INTEGER PRIMARY KEY AUTOINCREMENT,\n  at_utc TEXT NOT NULL\n)");

            // Import the configured peers once, while the table is still empty.
            if (Scalar(c, "SELECT COUNT(*) FROM echo_peers") == 0)
            {
                // Peers are imported from configuration only while echo_peers is empty. Once any
                // row exists, the configured list is ignored and changes go through SaveEchoPeer
                // and DeleteEchoPeer. If every peer is deleted, the next start imports the
                // configured list again.
                foreach (var e in opt.NeonNet.Peers)
                {
                    // An entry is skipped only when both name and url are blank. An entry with
                    // just one of them is stored, with the missing value written as an empty
                    // string.
                    if (string.IsNullOrWhiteSpace(e.Name) && string.IsNullOrWhiteSpace(e.Url)) continue;
                    Exec(c, "INSERT INTO echo_peers (name, url, shared_key) VALUES ($n,$u,$k)",
                        ("$n", e.Name ?? ""),
                        ("$u", e.Url ?? ""),
                        ("$k", e.SharedKey ?? ""));
                }
            }

            // Users at security 255 or above whose flags are empty or NULL receive the full A–Z
            // flag string. A user who already has any flag keeps exactly those flags.
            TryExec(c, "UPDATE users SET flags='ABCDEFGHIJKLMNOPQRSTUVWXYZ' WHERE security>=255 AND (flags IS NULL OR flags='')");

            // Seed the menu ACL table from this build's command keys.
            foreach (var (key, name) in Access.MenuCommands)
                Exec(c, "INSERT INTO menu_acl (key, name, min_sl, enabled)\nVALUES ($k,$n,$sl,1)\nON CONFLICT(key) DO NOTHING",
                    ("$k", key.ToString()), ("$n", name), ("$sl", Access.Member));

            // The default gallery area is created only when no gallery areas exist. Renamed or
            // partly deleted areas are left alone, but deleting all of them brings back 'Main' at
            // SL 10 on the next start.
            if (Scalar(c, "SELECT COUNT(*) FROM gallery_areas") == 0)
                Exec(c, "INSERT INTO gallery_areas (name, min_sl) VALUES ('Main', 10)");

            // Older builds shipped the SysOp areas with an SL of 100. Raise only that
            // install default to 200; anything a board owner set by hand is untouched.
            TryExec(c, "UPDATE areas SET min_read=200, min_post=200 WHERE name='SysOp' AND is_echo=0 AND min_read=100");
            // This line matches on the echo tag alone, so it also raises an area carrying that tag
            // whatever its is_echo value.
            TryExec(c, "UPDATE areas SET min_read=200, min_post=200 WHERE echo_tag='NEON_SYSOP' AND min_read=100");

            // Seed the news list from the legacy single bulletin, once.
            if (Scalar(c, "SELECT COUNT(*) FROM news") == 0)
            {
                // Copies the newest bulletin by id into news, keeping its original created time,
                // and only while news is empty. Deleting every news item therefore refills news
                // from the latest bulletin on the next start.
                string? t = null, b = null, d = null;
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT title, body, created FROM bulletins ORDER BY id DESC LIMIT 1";
                    using var rd = cmd.ExecuteReader();
                    if (rd.Read()) { t = rd.GetString(0); b = rd.GetString(1); d = rd.GetString(2); }
                }
                // t stays null when the bulletins table has no rows, and then nothing is copied.
                if (t is not null)
                    Exec(c, "INSERT INTO news (title, body, created) VALUES ($t,$b,$d)", ("$t", t), ("$b", b!), ("$d", d!));
            }

            // All starter content below (message areas, file areas, bulletins, poll, BBS list and
            // gallery piece) depends only on the areas table being empty. It runs once for a new
            // file, whatever the other tables hold.
            if (Scalar(c, "SELECT COUNT(*) FROM areas") == 0)
            {
                // One round-trip ("o") UTC timestamp is shared by every seeded row. It is the same
                // format the Map methods parse back with RoundtripKind.
                var now = DateTime.UtcNow.ToString("o");
                // min_read / min_post are SL lines: 10 = any user, 200 = SysOp only.
                Exec(c, @"INSERT INTO areas (name, echo_tag, is_echo, min_read, min_post, anonymous) VALUES
('General', '', 0, 10, 10, 0),
('SysOp', '', 0, 200, 200, 0),
('Night City Fiction', '', 0, 10, 20, 0),
('Marketplace', '', 0, 10, 20, 0),
('NEON_GEN', 'NEON_GEN', 1, 10, 50, 0),
('NEON_SYSOP', 'NEON_SYSOP', 1, 200, 200, 0),
('OBV3_DOORS', 'OBV3_DOORS', 1, 10, 30, 0)");
                // No flags are given for these areas. On a new file the flags column was created
                // without a default, so it holds NULL here, and ColFlags reads that as an empty
                // string.
                Exec(c, "INSERT INTO file_areas (name, min_sl) VALUES ('ANSI Art', 10), ('Text', 10), ('Uploads', 20)");
                Exec(c, "INSERT INTO bulletins (title, body, created) VALUES ($t,$b,$d)",
                    ("$t", "Welcome to Oblivion/3"),
                    ("$b", "This is a modern Oblivion/2-style board. Telnet in with SyncTERM or NetRunner, set CP437, and stay a while. First caller becomes SysOp."),
                    ("$d", now));
                Exec(c, "INSERT INTO bulletins (title, body, created) VALUES ($t,$b,$d)",
                    ("$t", "Doors"),
                    ("$b", "Drop a C# class library that implements IDoorModule into the doors/ folder. Same idea as a CMS module: the board discovers it, checks SL, and puts it on the door menu."),
                    ("$d", now));
                // Poll options are stored as a JSON array string, the same form AddPoll writes and
                // Polls reads back with JsonSerializer.
                Exec(c, "INSERT INTO polls (question, options, created_by, created, closed) VALUES ($q,$o,$c,$d,0)",
                    ("$q", "Best ICE to run tonight?"),
                    ("$o", "[\"Sandevistan\",\"Kerenzikov\",\"Syn-Lungs\",\"Mantis Blades\"]"),
                    ("$c", "SysOp"), ("$d", now));
                // Seeded list entries start at one vote, while AddBbs starts new entries at zero.
                // These votes have no matching rows in bbslist_votes.
                Exec(c, @"INSERT INTO bbslist (name, address, sysop, software, location, phone, added_by, added, votes) VALUES
('Oblivion/3 HQ', 'localhost:2323', 'SysOp', 'Oblivion/3', 'Night City', '', 'SysOp', $d, 1)",
                    ("$d", now));
                Exec(c, @"INSERT INTO bbslist (name, address, sysop, software, location, phone, added_by, added, votes) VALUES
('Vertrauen', 'vert.synchro.net', 'Digital Man', 'Synchronet', 'USA', '', 'SysOp', $d, 1)",
                    ("$d", now));
                // artist_id is 0, which matches no user row. area_id is not given, so the column
                // default of 1 applies.
                Exec(c, @"INSERT INTO gallery (title, artist_id, artist, ansi, uploaded, views) VALUES
('Night City skyline', 0, 'SysOp', $a, $d, 0)",
                    ("$d", now),
                    ("$a",
@"@X05  ░▒▓█  NIGHT CITY  █▓▒░
@X08      ▄▄▄▄▄        ▄█▄
@X0D   █▀▀ ██▀█▀▀   ▄█████▄   @X0Bneon
@X08  ██  ▄██▄ ██  ██ @X0C♥@X08 ██  rain
@X05  ▀▀▀▀▀▀▀▀▀▀▀▀▀▀▀▀▀▀▀▀
@X0F  oblivion/3  @X08jack in"));
            }
        }
    }

    static void TryExec(SqliteConnection c, string sql)
    {
        // Only SqliteException is swallowed. Any other exception type still escapes Init and the
        // constructor.
        try { Exec(c, sql); } catch (SqliteException) { }
    }

    // ----- low-level helpers -----

    static void Exec(SqliteConnection c, string sql, params (string, object?)[] args)
    {
        // Each (name, value) pair is bound by name. A null value is sent as DBNull.Value, so SQL
        // NULL is stored.
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    static int InsertId(SqliteConnection c, string sql, params (string, object?)[] args)
    {
        // last_insert_rowid is tracked per connection, so it must run on the connection that did
        // the insert; passing c through guarantees that. The long result is narrowed to int, so an
        // id above int.MaxValue would not fit.
        Exec(c, sql, args);
        return (int)Scalar(c, "SELECT last_insert_rowid()");
    }

    static long Scalar(SqliteConnection c, string sql, params (string, object?)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        var r = cmd.ExecuteScalar();
        // A missing row or a NULL result comes back as 0. That is why COUNT, MAX and SUM queries
        // over empty tables or unmatched filters all yield 0 to their callers.
        return r is null or DBNull ? 0 : Convert.ToInt64(r);
    }

    public T Tx<T>(Func<SqliteConnection, T> fn)
    {
        // Every public read and write passes through here: lock, fresh connection, transaction,
        // callback, commit. An exception rolls back and is rethrown, so multi-step methods such as
        // VoteBbs, DeletePiece, GetPiece or BumpDownload change all or nothing. The callback must
        // not keep the connection or any reader, because both are disposed when it returns.
        lock (_gate)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            try { var r = fn(c); tx.Commit(); return r; }
            catch { tx.Rollback(); throw; }
        }
    }
    /// <summary>
    /// The void overload wraps the action in the generic one and returns a dummy 0.
    /// </summary>
    public void Tx(Action<SqliteConnection> fn) => Tx<int>(c => { fn(c); return 0; });

    // ----- users -----

    public User? FindUser(string handle) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // The handle column is declared COLLATE NOCASE, so this match ignores ASCII letter case:
        // "Neo" finds a user stored as "neo". An unknown handle gives null.
        cmd.CommandText = "SELECT * FROM users WHERE handle = $h LIMIT 1";
        cmd.Parameters.AddWithValue("$h", handle);
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? MapUser(rdr) : null;
    });

    public User? GetUser(int id) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Returns null when no row has this id.
        cmd.CommandText = "SELECT * FROM users WHERE id = $i";
        cmd.Parameters.AddWithValue("$i", id);
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? MapUser(rdr) : null;
    });

    public int UserCount() => (int)Tx(c => Scalar(c, "SELECT COUNT(*) FROM users"));

    public User CreateUser(User u)
    {
        // Inserts with fixed starting values: the time bank, minutes, calls, posts, uploads and
        // downloads are 0; hotkeys is on; expert and banned are off; signature and note are empty.
        // A blank theme is stored as "Cyberpunk", and flags pass through Access.NormalizeFlags. A
        // duplicate handle, even one differing only in case, breaks the UNIQUE NOCASE constraint,
        // throws and rolls back.
        Tx(c =>
        {
            Exec(c, @"INSERT INTO users (handle, real_name, password_hash, location, email, computer, security,
  time_bank, minutes_today, last_on_date, first_on, last_on, calls, posts, uploads, downloads,
  ansi, screen_length, hotkeys, expert, signature, validated, banned, credits, note, gender, theme, flags)
VALUES ($h,$rn,$pw,$loc,$em,$pc,$sl,0,0,'',$fo,$lo,0,0,0,0,$ansi,$scr,1,0,'',$val,0,$cr,'',$g,$th,$fl)",
                ("$h", u.Handle), ("$rn", u.RealName), ("$pw", u.PasswordHash), ("$loc", u.Location),
                ("$em", u.Email), ("$pc", u.Computer), ("$sl", u.Security),
                ("$fo", u.FirstOnUtc.ToString("o")), ("$lo", u.LastOnUtc.ToString("o")),
                ("$ansi", u.Ansi ? 1 : 0), ("$scr", u.ScreenLength), ("$val", u.Validated ? 1 : 0),
                ("$cr", u.Credits), ("$g", u.Gender), ("$th", string.IsNullOrWhiteSpace(u.Theme) ? "Cyberpunk" : u.Theme),
                ("$fl", Access.NormalizeFlags(u.Flags)));
            // The new id is read on the same connection and transaction and written into the
            // caller's object, which is also the return value.
            u.Id = (int)Scalar(c, "SELECT last_insert_rowid()");
        });
        return u;
    }

    public void SaveUser(User u) => Tx(c =>
    {
        // Rewrites every editable column by id. Handle and first_on are not in the SET list, so
        // they do not change here. An id matching no row updates nothing and raises no error.
        Exec(c, @"UPDATE users SET real_name=$rn, password_hash=$pw, location=$loc, email=$em, computer=$pc,
  security=$sl, time_bank=$tb, minutes_today=$mt, last_on_date=$ld, last_on=$lo, calls=$ca,
  posts=$po, uploads=$up, downloads=$dl, ansi=$ansi, screen_length=$scr, hotkeys=$hk, expert=$ex,
  signature=$sig, validated=$val, banned=$ban, credits=$cr, note=$note, gender=$g, theme=$th, flags=$fl
WHERE id=$id",
            ("$rn", u.RealName), ("$pw", u.PasswordHash), ("$loc", u.Location), ("$em", u.Email),
            ("$pc", u.Computer), ("$sl", u.Security), ("$tb", u.TimeBank), ("$mt", u.MinutesToday),
            ("$ld", u.LastOnDate), ("$lo", u.LastOnUtc.ToString("o")), ("$ca", u.Calls), ("$po", u.Posts),
            ("$up", u.Uploads), ("$dl", u.Downloads), ("$ansi", u.Ansi ? 1 : 0), ("$scr", u.ScreenLength),
            ("$hk", u.HotKeys ? 1 : 0), ("$ex", u.Expert ? 1 : 0), ("$sig", u.Signature),
            ("$val", u.Validated ? 1 : 0), ("$ban", u.Banned ? 1 : 0), ("$cr", u.Credits), ("$note", u.Note),
            ("$g", u.Gender), ("$th", string.IsNullOrWhiteSpace(u.Theme) ? "Cyberpunk" : u.Theme), ("$fl", Access.NormalizeFlags(u.Flags)), ("$id", u.Id));
    });

    public List<User> AllUsers() => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // ORDER BY handle uses the column's NOCASE collation, so letter case does not affect the
        // sort.
        cmd.CommandText = "SELECT * FROM users ORDER BY handle";
        using var rdr = cmd.ExecuteReader();
        var list = new List<User>();
        while (rdr.Read()) list.Add(MapUser(rdr));
        return list;
    });

    /// <summary>
    /// Columns are looked up by name, so the order of SELECT * does not matter here. Nullable text
    /// columns fall back to empty strings. first_on and last_on are cast straight to string, so a
    /// NULL in either throws InvalidCastException. Theme and flags are guarded with HasCol for rows
    /// that lack those columns.
    /// </summary>
    static User MapUser(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        Handle = r.GetString(r.GetOrdinal("handle")),
        RealName = r["real_name"] as string ?? "",
        PasswordHash = r.GetString(r.GetOrdinal("password_hash")),
        Location = r["location"] as string ?? "",
        Email = r["email"] as string ?? "",
        Computer = r["computer"] as string ?? "",
        Security = r.GetInt32(r.GetOrdinal("security")),
        TimeBank = r.GetInt32(r.GetOrdinal("time_bank")),
        MinutesToday = r.GetInt32(r.GetOrdinal("minutes_today")),
        LastOnDate = r["last_on_date"] as string ?? "",
        FirstOnUtc = DateTime.Parse((string)r["first_on"], null, DateTimeStyles.RoundtripKind),
        LastOnUtc = DateTime.Parse((string)r["last_on"], null, DateTimeStyles.RoundtripKind),
        Calls = r.GetInt32(r.GetOrdinal("calls")),
        Posts = r.GetInt32(r.GetOrdinal("posts")),
        Uploads = r.GetInt32(r.GetOrdinal("uploads")),
        Downloads = r.GetInt32(r.GetOrdinal("downloads")),
        Ansi = r.GetInt32(r.GetOrdinal("ansi")) != 0,
        ScreenLength = r.GetInt32(r.GetOrdinal("screen_length")),
        HotKeys = r.GetInt32(r.GetOrdinal("hotkeys")) != 0,
        Expert = r.GetInt32(r.GetOrdinal("expert")) != 0,
        Signature = r["signature"] as string ?? "",
        Validated = r.GetInt32(r.GetOrdinal("validated")) != 0,
        Banned = r.GetInt32(r.GetOrdinal("banned")) != 0,
        Credits = r.GetInt32(r.GetOrdinal("credits")),
        Note = r["note"] as string ?? "",
        Gender = r["gender"] as string ?? "",
        Theme = HasCol(r, "theme") ? r["theme"] as string ?? "Cyberpunk" : "Cyberpunk",
        Flags = HasCol(r, "flags") ? Access.NormalizeFlags(r["flags"] as string ?? "") : ""
    };

    /// <summary>
    /// Linear, case-insensitive scan of the reader's column names. It runs once per mapped row, so
    /// its cost grows with columns times rows.
    /// </summary>
    static bool HasCol(SqliteDataReader r, string name)
    {
        for (int i = 0; i < r.FieldCount; i++)
            if (string.Equals(r.GetName(i), name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Flags for area-style rows: normalized when the column exists, an empty string when the
    /// column is absent or NULL.
    /// </summary>
    static string ColFlags(SqliteDataReader r)
        => HasCol(r, "flags") ? Access.NormalizeFlags(r["flags"] as string ?? "") : "";

    /// <summary>
    /// Id and Name are read from positions 0 and 1. This relies on SELECT * returning the areas
    /// columns in CREATE order, with id first and name second. The other fields are found by name.
    /// </summary>
    static MessageArea MapArea(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Name = r.GetString(1),
        EchoTag = r["echo_tag"] as string ?? "",
        IsEcho = r.GetInt32(r.GetOrdinal("is_echo")) != 0,
        MinRead = r.GetInt32(r.GetOrdinal("min_read")),
        MinPost = r.GetInt32(r.GetOrdinal("min_post")),
        // Older databases predate the column; treat a missing one as named.
        Anonymous = HasCol(r, "anonymous") && r.GetInt32(r.GetOrdinal("anonymous")) != 0,
        Flags = ColFlags(r)
    };

    /// <summary>
    /// All three fields are read by position: id, name and min_sl are the first three columns of
    /// file_areas.
    /// </summary>
    static FileArea MapFileArea(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Name = r.GetString(1),
        MinSl = r.GetInt32(2),
        Flags = ColFlags(r)
    };

    /// <summary>
    /// Uses the same positional layout for gallery_areas: id, name, min_sl.
    /// </summary>
    static GalleryArea MapGalleryArea(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Name = r.GetString(1),
        MinSl = r.GetInt32(2),
        Flags = ColFlags(r)
    };

    // ----- message areas & echomail -----

    public List<MessageArea> Areas(int sl) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Returns the areas a caller at level sl may read, that is, min_read <= sl. With sl 50 and
        // the seeded areas, everything comes back except SysOp and NEON_SYSOP, which both need
        // 200. Posting rights (min_post) are not filtered here.
        cmd.CommandText = "SELECT * FROM areas WHERE min_read <= $sl ORDER BY id";
        cmd.Parameters.AddWithValue("$sl", sl);
        using var rdr = cmd.ExecuteReader();
        var list = new List<MessageArea>();
        while (rdr.Read()) list.Add(MapArea(rdr));
        return list;
    });

    public MessageArea? GetArea(int id) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Applies no level check, so any area can be fetched by id. Returns null when the id is
        // missing.
        cmd.CommandText = "SELECT * FROM areas WHERE id=$i";
        cmd.Parameters.AddWithValue("$i", id);
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? MapArea(rdr) : null;
    });

    public MessageArea? AreaByTag(string tag) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // An exact tag match under the default binary collation, so case matters. LIMIT 1 is
        // needed because echo_tag carries no unique constraint.
        cmd.CommandText = "SELECT * FROM areas WHERE echo_tag = $t LIMIT 1";
        cmd.Parameters.AddWithValue("$t", tag);
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? MapArea(rdr) : null;
    });

    /// <summary>
    /// Stores a live message (killed 0) and returns its row id. msgid is UNIQUE, so posting an id
    /// already present throws and rolls back; HasMsgId lets a caller test first.
    /// </summary>
    public int PostMessage(ForumMessage m) => Tx(c => InsertId(c,
        @"INSERT INTO messages (area_id, from_handle, from_user, to_name, subject, body, posted, msgid, replyid, killed, origin)
VALUES ($a,$fh,$fu,$to,$su,$bo,$po,$mid,$rid,0,$or)",
        ("$a", m.AreaId), ("$fh", m.FromHandle), ("$fu", m.FromUserId), ("$to", m.ToName),
        ("$su", m.Subject), ("$bo", m.Body), ("$po", m.PostedUtc.ToString("o")),
        ("$mid", m.MsgId), ("$rid", m.ReplyId), ("$or", m.Origin)));

    /// <summary>
    /// True when any row already holds this msgid, including killed ones.
    /// </summary>
    public bool HasMsgId(string msgid) => Tx(c => Scalar(c, "SELECT COUNT(*) FROM messages WHERE msgid=$m", ("$m", msgid)) > 0);

    public ForumMessage? GetMessage(int id) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Killed messages count as absent and return null.
        cmd.CommandText = "SELECT * FROM messages WHERE id=$i AND killed=0";
        cmd.Parameters.AddWithValue("$i", id);
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? MapMsg(rdr) : null;
    });

    public List<ForumMessage> ListMessages(int areaId, int afterId = 0, int limit = 200) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Returns up to limit live messages with id above afterId, in ascending id order. To page,
        // pass the last id seen as afterId. With afterId = Pointer(user, area), only the messages
        // that user has not yet read come back.
        cmd.CommandText = "SELECT * FROM messages WHERE area_id=$a AND killed=0 AND id>$after ORDER BY id LIMIT $l";
        cmd.Parameters.AddWithValue("$a", areaId);
        cmd.Parameters.AddWithValue("$after", afterId);
        cmd.Parameters.AddWithValue("$l", limit);
        using var rdr = cmd.ExecuteReader();
        var list = new List<ForumMessage>();
        while (rdr.Read()) list.Add(MapMsg(rdr));
        return list;
    });

    /// <summary>
    /// Highest live message id in the area, or 0 when it has none. Compare it with Pointer to tell
    /// whether there are new messages.
    /// </summary>
    public int LastMessageId(int areaId) =>
        (int)Tx(c => Scalar(c, "SELECT COALESCE(MAX(id),0) FROM messages WHERE area_id=$a AND killed=0", ("$a", areaId)));

    /// <summary>
    /// The user's last-read id in the area. With no row, MAX yields NULL and COALESCE turns it into
    /// 0, so every message counts as unread. (user_id, area_id) is the primary key, so there is at
    /// most one row per pair.
    /// </summary>
    public int Pointer(int userId, int areaId) =>
        (int)Tx(c => Scalar(c, "SELECT COALESCE(MAX(last_id),0) FROM pointers WHERE user_id=$u AND area_id=$a", ("$u", userId), ("$a", areaId)));

    /// <summary>
    /// Upserts on (user_id, area_id). The first call inserts, and later calls overwrite last_id,
    /// which can move backward as well as forward.
    /// </summary>
    public void SetPointer(int userId, int areaId, int lastId) => Tx(c =>
        Exec(c, "INSERT INTO pointers (user_id, area_id, last_id) VALUES ($u,$a,$l) ON CONFLICT(user_id,area_id) DO UPDATE SET last_id=$l",
            ("$u", userId), ("$a", areaId), ("$l", lastId)));

    /// <summary>
    /// A soft delete: the row and its msgid stay, so HasMsgId still reports it, while every read
    /// and count that filters on killed=0 skips it.
    /// </summary>
    public void KillMessage(int id) => Tx(c => Exec(c, "UPDATE messages SET killed=1 WHERE id=$i", ("$i", id)));

    /// <summary>
    /// Changes only subject and body; ids, author, area and posted time stay as they are. The
    /// killed flag is not checked, so a killed message can still be edited.
    /// </summary>
    public void EditMessage(int id, string subject, string body) => Tx(c =>
        Exec(c, "UPDATE messages SET subject=$s, body=$b WHERE id=$i", ("$s", subject), ("$b", body), ("$i", id)));

    /// <summary>
    /// Columns are read by name. A NULL to_name reads as "All", while a NULL posted value would
    /// throw on the string cast.
    /// </summary>
    static ForumMessage MapMsg(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        AreaId = r.GetInt32(r.GetOrdinal("area_id")),
        FromHandle = r["from_handle"] as string ?? "",
        FromUserId = r.GetInt32(r.GetOrdinal("from_user")),
        ToName = r["to_name"] as string ?? "All",
        Subject = r["subject"] as string ?? "",
        Body = r["body"] as string ?? "",
        PostedUtc = DateTime.Parse((string)r["posted"], null, DateTimeStyles.RoundtripKind),
        MsgId = r["msgid"] as string ?? "",
        ReplyId = r["replyid"] as string ?? "",
        Origin = r["origin"] as string ?? ""
    };

    // ----- netmail -----

    public int SendMail(Netmail m) => Tx(c => InsertId(c,
        @"INSERT INTO netmail (from_user, to_user, from_handle, to_handle, subject, body, posted, read)
VALUES ($fu,$tu,$fh,$th,$s,$b,$p,0)",
        ("$fu", m.FromUserId), ("$tu", m.ToUserId), ("$fh", m.FromHandle), ("$th", m.ToHandle),
        ("$s", m.Subject), ("$b", m.Body), ("$p", m.PostedUtc.ToString("o"))));

    public List<Netmail> Inbox(int userId) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Newest first, read and unread together. Only mail addressed to this user is listed, not
        // mail the user sent.
        cmd.CommandText = "SELECT * FROM netmail WHERE to_user=$u ORDER BY id DESC";
        cmd.Parameters.AddWithValue("$u", userId);
        using var rdr = cmd.ExecuteReader();
        var list = new List<Netmail>();
        while (rdr.Read()) list.Add(MapMail(rdr));
        return list;
    });

    /// <summary>
    /// Counts only unread rows (read=0) addressed to this user.
    /// </summary>
    public int UnreadMail(int userId) =>
        (int)Tx(c => Scalar(c, "SELECT COUNT(*) FROM netmail WHERE to_user=$u AND read=0", ("$u", userId)));

    public void MarkMailRead(int id) => Tx(c =>
        Exec(c, "UPDATE netmail SET read=1 WHERE id=$i", ("$i", id)));

    /// <summary>
    /// Unlike forum messages, netmail is removed outright, with no killed flag.
    /// </summary>
    public void KillMail(int id) => Tx(c => Exec(c, "DELETE FROM netmail WHERE id=$i", ("$i", id)));

    static Netmail MapMail(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        FromUserId = r.GetInt32(r.GetOrdinal("from_user")),
        ToUserId = r.GetInt32(r.GetOrdinal("to_user")),
        FromHandle = r["from_handle"] as string ?? "",
        ToHandle = r["to_handle"] as string ?? "",
        Subject = r["subject"] as string ?? "",
        Body = r["body"] as string ?? "",
        PostedUtc = DateTime.Parse((string)r["posted"], null, DateTimeStyles.RoundtripKind),
        Read = r.GetInt32(r.GetOrdinal("read")) != 0
    };

    // ----- gallery -----

    public int AddGallery(GalleryPiece p) => Tx(c => InsertId(c,
        "INSERT INTO gallery (title, artist_id, artist, ansi, uploaded, views, area_id) VALUES ($t,$a,$ar,$an,$u,0,$g)",
        ("$t", p.Title), ("$a", p.ArtistId), ("$ar", p.Artist),
        ("$an", p.AnsiBody), ("$u", p.UploadedUtc.ToString("o")),
        ("$g", p.AreaId == 0 ? 1 : p.AreaId)));

    /// <summary>Gallery pieces, optionally within one gallery area.</summary>
    public List<GalleryPiece> Gallery(int areaId = 0) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // An areaId of 0 means every area. The unfiltered query has no $a, which is why the
        // parameter is bound only when filtering.
        cmd.CommandText = areaId == 0
            ? "SELECT * FROM gallery ORDER BY id"
            : "SELECT * FROM gallery WHERE area_id=$a ORDER BY id";
        if (areaId != 0) cmd.Parameters.AddWithValue("$a", areaId);
        using var rdr = cmd.ExecuteReader();
        var list = new List<GalleryPiece>();
        while (rdr.Read()) list.Add(MapPiece(rdr));
        return list;
    });

    /// <summary>Finds a piece without counting a view.</summary>
    public GalleryPiece? FindPiece(int id) => Tx(c =>
    {
        // Reads the piece by id and returns null when it does not exist.
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM gallery WHERE id=$i";
        cmd.Parameters.AddWithValue("$i", id);
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? MapPiece(rdr) : null;
    });

    public GalleryPiece? GetPiece(int id) => Tx(c =>
    {
        // Reads the piece, then increments views in the same transaction, and raises the returned
        // count by one so it matches the stored value. An id with no piece changes nothing and
        // returns null.
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM gallery WHERE id=$i";
        cmd.Parameters.AddWithValue("$i", id);
        using var rdr = cmd.ExecuteReader();
        if (!rdr.Read()) return null;
        var p = MapPiece(rdr);
        Exec(c, "UPDATE gallery SET views=views+1 WHERE id=$i", ("$i", id));
        p.Views++;
        return p;
    });

    /// <summary>
    /// id, title, artist_id and artist are read by position, following gallery's CREATE order.
    /// area_id was added later by ALTER TABLE, sits at the end and is found by name, with 1 used
    /// when the column is absent.
    /// </summary>
    static GalleryPiece MapPiece(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Title = r.GetString(1),
        ArtistId = r.GetInt32(2),
        Artist = r.GetString(3),
        AnsiBody = r["ansi"] as string ?? "",
        UploadedUtc = DateTime.Parse((string)r["uploaded"], null, DateTimeStyles.RoundtripKind),
        Views = r.GetInt32(r.GetOrdinal("views")),
        AreaId = HasCol(r, "area_id") ? r.GetInt32(r.GetOrdinal("area_id")) : 1
    };

    /// <summary>
    /// The posted time is stamped when the row is written; the piece id is stored as given.
    /// </summary>
    public void CommentGallery(int pieceId, string handle, string text) => Tx(c =>
        Exec(c, "INSERT INTO gallery_comments (piece_id, handle, text, posted) VALUES ($p,$h,$t,$d)",
            ("$p", pieceId), ("$h", handle), ("$t", text), ("$d", DateTime.UtcNow.ToString("o"))));

    public List<GalleryComment> GalleryComments(int pieceId) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Oldest comment first. Positions 0–3 are id, piece_id, handle and text, in
        // gallery_comments' CREATE order.
        cmd.CommandText = "SELECT * FROM gallery_comments WHERE piece_id=$p ORDER BY id";
        cmd.Parameters.AddWithValue("$p", pieceId);
        using var rdr = cmd.ExecuteReader();
        var list = new List<GalleryComment>();
        while (rdr.Read()) list.Add(new GalleryComment
        {
            Id = rdr.GetInt32(0), PieceId = rdr.GetInt32(1), Handle = rdr.GetString(2),
            Text = rdr.GetString(3), PostedUtc = DateTime.Parse((string)rdr["posted"], null, DateTimeStyles.RoundtripKind)
        });
        return list;
    });

    public void DeletePiece(int id) => Tx(c =>
    {
        // Comments are removed first, then the piece, in one transaction, so a failure removes
        // neither. No foreign key links the two tables, so this is the only step that clears a
        // piece's comments.
        Exec(c, "DELETE FROM gallery_comments WHERE piece_id=$i", ("$i", id));
        Exec(c, "DELETE FROM gallery WHERE id=$i", ("$i", id));
    });

    // ----- BBS list, polls, files -----

    public List<BbsEntry> BbsList() => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Most votes first. Entries with equal votes fall back to id order, so older entries come
        // first among ties.
        cmd.CommandText = "SELECT * FROM bbslist ORDER BY votes DESC, id";
        using var rdr = cmd.ExecuteReader();
        var list = new List<BbsEntry>();
        while (rdr.Read()) list.Add(MapBbs(rdr));
        return list;
    });

    /// <summary>
    /// Id and Name come from positions 0 and 1. added is cast to string, so a NULL there throws.
    /// </summary>
    static BbsEntry MapBbs(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Name = r.GetString(1),
        Address = r["address"] as string ?? "",
        Sysop = r["sysop"] as string ?? "",
        Software = r["software"] as string ?? "",
        Location = r["location"] as string ?? "",
        Phone = r["phone"] as string ?? "",
        AddedBy = r["added_by"] as string ?? "",
        AddedUtc = DateTime.Parse((string)r["added"], null, DateTimeStyles.RoundtripKind),
        Votes = r.GetInt32(r.GetOrdinal("votes"))
    };

    /// <summary>
    /// New entries start at zero votes, and added is stamped now. The caller's AddedUtc and Votes
    /// are not used.
    /// </summary>
    public int AddBbs(BbsEntry e) => Tx(c => InsertId(c,
        @"INSERT INTO bbslist (name,address,sysop,software,location,phone,added_by,added,votes)
VALUES ($n,$a,$s,$sw,$l,$p,$ab,$ad,0)",
        ("$n", e.Name), ("$a", e.Address), ("$s", e.Sysop), ("$sw", e.Software),
        ("$l", e.Location), ("$p", e.Phone), ("$ab", e.AddedBy), ("$ad", DateTime.UtcNow.ToString("o"))));

    public bool VoteBbs(int entryId, int userId) => Tx(c =>
    {
        // Allows one vote per user per entry and returns false on a repeat. The check, the vote
        // row and the counter bump share one locked transaction, so the counter and the vote rows
        // move together.
        if (Scalar(c, "SELECT COUNT(*) FROM bbslist_votes WHERE entry_id=$e AND user_id=$u", ("$e", entryId), ("$u", userId)) > 0)
            return false;
        Exec(c, "INSERT INTO bbslist_votes (entry_id, user_id) VALUES ($e,$u)", ("$e", entryId), ("$u", userId));
        Exec(c, "UPDATE bbslist SET votes=votes+1 WHERE id=$e", ("$e", entryId));
        return true;
    });

    public List<Poll> Polls() => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Newest poll first. The options JSON is deserialized, and a JSON null becomes an empty
        // list. Question and created_by are read by position (1 and 3).
        cmd.CommandText = "SELECT * FROM polls ORDER BY id DESC";
        using var rdr = cmd.ExecuteReader();
        var list = new List<Poll>();
        while (rdr.Read()) list.Add(new Poll
        {
            Id = rdr.GetInt32(0),
            Question = rdr.GetString(1),
            Options = System.Text.Json.JsonSerializer.Deserialize<List<string>>((string)rdr["options"]) ?? new(),
            CreatedBy = rdr.GetString(3),
            CreatedUtc = DateTime.Parse((string)rdr["created"], null, DateTimeStyles.RoundtripKind),
            Closed = rdr.GetInt32(rdr.GetOrdinal("closed")) != 0
        });
        return list;
    });

    /// <summary>
    /// Options are serialized to the JSON array form that Polls reads back. New polls start open,
    /// and created is stamped now.
    /// </summary>
    public int AddPoll(Poll p) => Tx(c => InsertId(c,
        @"INSERT INTO polls (question, options, created_by, created, closed) VALUES ($q,$o,$c,$d,0)",
        ("$q", p.Question), ("$o", System.Text.Json.JsonSerializer.Serialize(p.Options)),
        ("$c", p.CreatedBy), ("$d", DateTime.UtcNow.ToString("o"))));

    public bool VotePoll(int pollId, int userId, int option) => Tx(c =>
    {
        // Allows one vote per user per poll: the first choice stands, and a second attempt returns
        // false. Neither the poll's closed flag nor the option index is checked here.
        if (Scalar(c, "SELECT COUNT(*) FROM poll_votes WHERE poll_id=$p AND user_id=$u", ("$p", pollId), ("$u", userId)) > 0)
            return false;
        Exec(c, "INSERT INTO poll_votes (poll_id, user_id, option_index) VALUES ($p,$u,$o)",
            ("$p", pollId), ("$u", userId), ("$o", option));
        return true;
    });

    public int[] PollCounts(int pollId, int optionCount) => Tx(c =>
    {
        // Builds a tally array sized by optionCount. Indexes outside 0..optionCount-1 are dropped.
        // Example: with optionCount 4 and votes at indexes 0, 0, 2 and 7, the result is [2, 0, 1,
        // 0].
        var counts = new int[optionCount];
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT option_index, COUNT(*) FROM poll_votes WHERE poll_id=$p GROUP BY option_index";
        cmd.Parameters.AddWithValue("$p", pollId);
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read()) { var i = rdr.GetInt32(0); if (i >= 0 && i < counts.Length) counts[i] = rdr.GetInt32(1); }
        return counts;
    });

    /// <summary>
    /// Sets closed only; the votes already cast remain and still count in PollCounts.
    /// </summary>
    public void ClosePoll(int id) => Tx(c => Exec(c, "UPDATE polls SET closed=1 WHERE id=$i", ("$i", id)));

    public List<FileArea> FileAreas(int sl) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Returns the file areas visible at level sl, those with min_sl <= sl. Unlike
        // AllFileAreas, this query has no ORDER BY.
        cmd.CommandText = "SELECT * FROM file_areas WHERE min_sl <= $s";
        cmd.Parameters.AddWithValue("$s", sl);
        using var rdr = cmd.ExecuteReader();
        var list = new List<FileArea>();
        while (rdr.Read()) list.Add(MapFileArea(rdr));
        return list;
    });

    public List<FileRecord> Files(int areaId) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Files in one area, oldest id first.
        cmd.CommandText = "SELECT * FROM files WHERE area_id=$a ORDER BY id";
        cmd.Parameters.AddWithValue("$a", areaId);
        using var rdr = cmd.ExecuteReader();
        var list = new List<FileRecord>();
        while (rdr.Read()) list.Add(MapFile(rdr));
        return list;
    });

    /// <summary>
    /// Id, AreaId and Name are read by position (0–2), following files' CREATE order. The other
    /// fields are found by name.
    /// </summary>
    static FileRecord MapFile(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        AreaId = r.GetInt32(1),
        Name = r.GetString(2),
        Description = r["description"] as string ?? "",
        Body = r["body"] as string ?? "",
        Uploader = r["uploader"] as string ?? "",
        UploadedUtc = DateTime.Parse((string)r["uploaded"], null, DateTimeStyles.RoundtripKind),
        Downloads = r.GetInt32(r.GetOrdinal("downloads"))
    };

    public FileRecord? GetFile(int id) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM files WHERE id=$i";
        cmd.Parameters.AddWithValue("$i", id);
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? MapFile(rdr) : null;
    });

    /// <summary>
    /// uploaded is stamped now and downloads starts at 0. The caller's Id and UploadedUtc are not
    /// used, and the new id is not returned.
    /// </summary>
    public void AddFile(FileRecord f) => Tx(c => Exec(c,
        "INSERT INTO files (area_id,name,description,body,uploader,uploaded,downloads) VALUES ($a,$n,$d,$b,$u,$t,0)",
        ("$a", f.AreaId), ("$n", f.Name), ("$d", f.Description), ("$b", f.Body), ("$u", f.Uploader), ("$t", DateTime.UtcNow.ToString("o"))));

    public void BumpDownload(int id) => Tx(c =>
    {
        // Two writes in one transaction: the file's own counter, plus a timestamp row in file_dls
        // that Snapshot counts for today's downloads.
        Exec(c, "UPDATE files SET downloads=downloads+1 WHERE id=$i", ("$i", id));
        Exec(c, "INSERT INTO file_dls (at_utc) VALUES ($t)", ("$t", DateTime.UtcNow.ToString("o")));
    });

    /// <summary>Live board totals and today's counts of calls, files and messages.</summary>
    public BoardStats Snapshot()
    {
        // DateTime.Today is local midnight, converted to a UTC "o" string. In a zone at UTC+2, for
        // example, "today" starts at 22:00Z the previous day. Stored timestamps use the same "o"
        // UTC format, so the text comparisons below order them correctly.
        var todayIso = DateTime.Today.ToUniversalTime().ToString("o");
        // All seven counts run in one transaction, so they are read from one consistent view.
        // CallsTotal sums the users' calls counters, while CallsToday counts rows in the callers
        // log.
        return Tx(c => new BoardStats
        {
            CallsTotal = (int)Scalar(c, "SELECT COALESCE(SUM(calls),0) FROM users"),
            CallsToday = (int)Scalar(c, "SELECT COUNT(*) FROM callers WHERE on_utc >= $t", ("$t", todayIso)),
            FilesTotal = (int)Scalar(c, "SELECT COUNT(*) FROM files"),
            FilesUlToday = (int)Scalar(c, "SELECT COUNT(*) FROM files WHERE uploaded >= $t", ("$t", todayIso)),
            FilesDlToday = (int)Scalar(c, "SELECT COUNT(*) FROM file_dls WHERE at_utc >= $t", ("$t", todayIso)),
            MsgsTotal = (int)Scalar(c, "SELECT COUNT(*) FROM messages WHERE killed=0"),
            MsgsToday = (int)Scalar(c, "SELECT COUNT(*) FROM messages WHERE killed=0 AND posted >= $t", ("$t", todayIso))
        });
    }

    // ----- NeonNet peer directory -----

    /// <summary>All echo peers stored in the database.</summary>
    public List<EchoPeer> EchoPeers() => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Selecting an explicit column list keeps MapPeer's positional reads valid, whatever
        // columns the table holds.
        cmd.CommandText = "SELECT id, name, url, shared_key FROM echo_peers ORDER BY id";
        using var rdr = cmd.ExecuteReader();
        var list = new List<EchoPeer>();
        while (rdr.Read()) list.Add(MapPeer(rdr));
        return list;
    });

    public EchoPeer? GetEchoPeer(int id) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, name, url, shared_key FROM echo_peers WHERE id=$i";
        cmd.Parameters.AddWithValue("$i", id);
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? MapPeer(rdr) : null;
    });

    public void SaveEchoPeer(EchoPeer p) => Tx(c =>
    {
        // An Id of 0 means a new peer: it is inserted and the new id written back into p. Any
        // other Id updates that row. Name and Url are trimmed, and a null SharedKey is stored as
        // an empty string.
        if (p.Id == 0)
            p.Id = InsertId(c, "INSERT INTO echo_peers (name,url,shared_key) VALUES ($n,$u,$k)",
                ("$n", p.Name.Trim()), ("$u", p.Url.Trim()), ("$k", p.SharedKey ?? ""));
        else
            Exec(c, "UPDATE echo_peers SET name=$n, url=$u, shared_key=$k WHERE id=$i",
                ("$n", p.Name.Trim()), ("$u", p.Url.Trim()), ("$k", p.SharedKey ?? ""), ("$i", p.Id));
    });

    public void DeleteEchoPeer(int id) => Tx(c => Exec(c, "DELETE FROM echo_peers WHERE id=$i", ("$i", id)));

    /// <summary>
    /// A NULL shared_key reads as an empty string; name and url are NOT NULL in the schema.
    /// </summary>
    static EchoPeer MapPeer(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Name = r.GetString(1),
        Url = r.GetString(2),
        SharedKey = r.IsDBNull(3) ? "" : r.GetString(3)
    };

    // ----- bulletins, one-liners, feedback, callers -----

    public List<Bulletin> Bulletins() => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Oldest bulletin first. Title and body are read by position and must be non-NULL.
        cmd.CommandText = "SELECT * FROM bulletins ORDER BY id";
        using var rdr = cmd.ExecuteReader();
        var list = new List<Bulletin>();
        while (rdr.Read()) list.Add(new Bulletin
        {
            Id = rdr.GetInt32(0), Title = rdr.GetString(1), Body = rdr.GetString(2),
            CreatedUtc = DateTime.Parse((string)rdr["created"], null, DateTimeStyles.RoundtripKind)
        });
        return list;
    });

    public void AddBulletin(string title, string body) => Tx(c =>
        Exec(c, "INSERT INTO bulletins (title, body, created) VALUES ($t,$b,$d)", ("$t", title), ("$b", body), ("$d", DateTime.UtcNow.ToString("o"))));

    public void AddOneLiner(string handle, string text) => Tx(c =>
        Exec(c, "INSERT INTO oneliners (handle, text, posted) VALUES ($h,$t,$d)", ("$h", handle), ("$t", text), ("$d", DateTime.UtcNow.ToString("o"))));

    public List<OneLiner> OneLiners(int take = 15) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Takes the newest take rows, then reverses them so they display oldest first. With 40
        // rows and take 15, ids 26 to 40 come back in ascending order.
        cmd.CommandText = "SELECT * FROM oneliners ORDER BY id DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", take);
        using var rdr = cmd.ExecuteReader();
        var list = new List<OneLiner>();
        while (rdr.Read()) list.Add(new OneLiner
        {
            Id = rdr.GetInt32(0), Handle = rdr.GetString(1), Text = rdr.GetString(2),
            PostedUtc = DateTime.Parse((string)rdr["posted"], null, DateTimeStyles.RoundtripKind)
        });
        list.Reverse();
        return list;
    });

    public OneLiner? GetOneLiner(int id) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Returns null when the id is missing.
        cmd.CommandText = "SELECT * FROM oneliners WHERE id=$i";
        cmd.Parameters.AddWithValue("$i", id);
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? new OneLiner
        {
            Id = rdr.GetInt32(0), Handle = rdr.GetString(1), Text = rdr.GetString(2),
            PostedUtc = DateTime.Parse((string)rdr["posted"], null, DateTimeStyles.RoundtripKind)
        } : null;
    });

    public void AddFeedback(string handle, string body) => Tx(c =>
        Exec(c, "INSERT INTO feedback (handle, body, posted, read) VALUES ($h,$b,$d,0)", ("$h", handle), ("$b", body), ("$d", DateTime.UtcNow.ToString("o"))));

    public List<Feedback> FeedbackList() => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Newest feedback first, read and unread together.
        cmd.CommandText = "SELECT * FROM feedback ORDER BY id DESC";
        using var rdr = cmd.ExecuteReader();
        var list = new List<Feedback>();
        while (rdr.Read()) list.Add(new Feedback
        {
            Id = rdr.GetInt32(0), Handle = rdr.GetString(1), Body = rdr.GetString(2),
            PostedUtc = DateTime.Parse((string)rdr["posted"], null, DateTimeStyles.RoundtripKind), Read = rdr.GetInt32(rdr.GetOrdinal("read")) != 0
        });
        return list;
    });

    public int UnreadFeedback() => (int)Tx(c => Scalar(c, "SELECT COUNT(*) FROM feedback WHERE read=0"));
    /// <summary>
    /// Marks every feedback row read; there is no per-item variant.
    /// </summary>
    public void MarkFeedbackRead() => Tx(c => Exec(c, "UPDATE feedback SET read=1"));

    /// <summary>
    /// on_utc is stamped now. These rows feed LastCallers and Snapshot's CallsToday.
    /// </summary>
    public void LogCaller(string handle, int node, string location) => Tx(c =>
        Exec(c, "INSERT INTO callers (handle, node, on_utc, location) VALUES ($h,$n,$t,$l)",
            ("$h", handle), ("$n", node), ("$t", DateTime.UtcNow.ToString("o")), ("$l", location)));

    public List<CallerLog> LastCallers(int n = 12) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Newest caller first. Unlike OneLiners and RecentLog, the list is not reversed.
        cmd.CommandText = "SELECT * FROM callers ORDER BY id DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", n);
        using var rdr = cmd.ExecuteReader();
        var list = new List<CallerLog>();
        while (rdr.Read()) list.Add(new CallerLog
        {
            Id = rdr.GetInt32(0), Handle = rdr.GetString(1), Node = rdr.GetInt32(2),
            OnUtc = DateTime.Parse((string)rdr["on_utc"], null, DateTimeStyles.RoundtripKind), Location = rdr["location"] as string ?? ""
        });
        return list;
    });

    /// <summary>
    /// Each entry gets a UTC "o" timestamp, which RecentLog prefixes to the text.
    /// </summary>
    public void Syslog(string text) => Tx(c => Exec(c, "INSERT INTO syslog (at, text) VALUES ($a,$t)", ("$a", DateTime.UtcNow.ToString("o")), ("$t", text)));

    public List<string> RecentLog(int n = 20) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Joins the timestamp and text into one string in SQL. The newest n rows are reversed into
        // time order, so n 20 returns the last 20 entries, oldest first.
        cmd.CommandText = "SELECT at||' '||text FROM syslog ORDER BY id DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", n);
        using var rdr = cmd.ExecuteReader();
        var list = new List<string>();
        while (rdr.Read()) list.Add(rdr.GetString(0));
        list.Reverse();
        return list;
    });

    // ----- door persistence -----

    public string? DoorGet(string scope, string key) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // ExecuteScalar gives null when no row matches (scope, key), so a missing entry returns
        // null.
        cmd.CommandText = "SELECT json FROM door_kv WHERE scope=$s AND key=$k";
        cmd.Parameters.AddWithValue("$s", scope);
        cmd.Parameters.AddWithValue("$k", key);
        return cmd.ExecuteScalar() as string;
    });

    /// <summary>
    /// Upserts on (scope, key), replacing the stored JSON string as a whole.
    /// </summary>
    public void DoorSet(string scope, string key, string json) => Tx(c =>
        Exec(c, "INSERT INTO door_kv (scope, key, json) VALUES ($s,$k,$j) ON CONFLICT(scope,key) DO UPDATE SET json=$j",
            ("$s", scope), ("$k", key), ("$j", json)));

    /// <summary>
    /// Exposes the single PasswordHasher created with this instance.
    /// </summary>
    public PasswordHasher Hasher => _hash;

    // ----- sysop page -----

    public List<MenuAcl> MenuAclList() => Tx(c =>
    {
        // Loads every ACL row into a dictionary keyed by the upper-cased first character of its
        // key. It then builds the result in Access.MenuCommands order rather than table order.
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM menu_acl";
        using var rdr = cmd.ExecuteReader();
        var from = new Dictionary<char, MenuAcl>();
        while (rdr.Read())
        {
            // Appending a space guarantees index 0 exists: a null or empty key becomes ' ', and
            // "x" becomes 'x', then 'X'. Rows whose keys differ only in case collapse, and the
            // last one read wins.
            var k = (((rdr["key"] as string) ?? " ") + " ")[0];
            from[char.ToUpperInvariant(k)] = new MenuAcl
            {
                Key = char.ToUpperInvariant(k),
                Name = rdr["name"] as string ?? "",
                MinSl = Convert.ToInt32(rdr["min_sl"]),
                Enabled = Convert.ToInt32(rdr["enabled"]) != 0,
                Flags = ColFlags(rdr)
            };
        }
        // Keep names of commands this build knows, even if the row is missing.
        var outList = new List<MenuAcl>();
        // Rows whose key is not a known command are dropped. A known command with no row still
        // appears, using its built-in name with MinSl 20 and enabled, not the Access.Member level
        // Init seeds new rows with.
        foreach (var (key, name) in Access.MenuCommands)
        {
            if (from.TryGetValue(key, out var a)) outList.Add(a);
            else outList.Add(new MenuAcl { Key = key, Name = name, MinSl = 20, Enabled = true });
        }
        return outList;
    });

    public MenuAcl? GetMenuAcl(char key)
    {
        // Upper-casing makes the lookup case-insensitive. It loads the whole list on each call and
        // returns null for a key that is not in Access.MenuCommands.
        key = char.ToUpperInvariant(key);
        return MenuAclList().FirstOrDefault(a => a.Key == key);
    }

    /// <summary>
    /// Upserts keyed on the upper-cased key; name, level, enabled and normalized flags all
    /// overwrite the old row.
    /// </summary>
    public void SaveMenuAcl(MenuAcl a) => Tx(c => Exec(c,
        @"INSERT INTO menu_acl (key, name, min_sl, enabled, flags) VALUES ($k,$n,$s,$e,$f)
ON CONFLICT(key) DO UPDATE SET name=$n, min_sl=$s, enabled=$e, flags=$f",
        ("$k", char.ToUpperInvariant(a.Key).ToString()), ("$n", a.Name),
        ("$s", a.MinSl), ("$e", a.Enabled ? 1 : 0), ("$f", Access.NormalizeFlags(a.Flags))));

    public List<MessageArea> AllAreas() => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Every area regardless of level, ordered by id.
        cmd.CommandText = "SELECT * FROM areas ORDER BY id";
        using var rdr = cmd.ExecuteReader();
        var list = new List<MessageArea>();
        while (rdr.Read()) list.Add(MapArea(rdr));
        return list;
    });

    public int SaveArea(MessageArea a) => Tx(c =>
    {
        var flags = Access.NormalizeFlags(a.Flags);
        // An Id of 0 inserts and returns the new id; a.Id itself is left at 0, so callers must
        // take the return value. Otherwise the row is updated and the existing id returned. An Id
        // with no row updates nothing.
        if (a.Id == 0)
            return InsertId(c, "INSERT INTO areas (name, echo_tag, is_echo, min_read, min_post, anonymous, flags)\nVALUES ($n,$t,$e,$r,$p,$a,$f)",
                ("$n", a.Name), ("$t", a.EchoTag), ("$e", a.IsEcho ? 1 : 0),
                ("$r", a.MinRead), ("$p", a.MinPost), ("$a", a.Anonymous ? 1 : 0), ("$f", flags));
        Exec(c, "UPDATE areas SET name=$n, echo_tag=$t, is_echo=$e, min_read=$r, min_post=$p, anonymous=$a, flags=$f\nWHERE id=$i",
            ("$n", a.Name), ("$t", a.EchoTag), ("$e", a.IsEcho ? 1 : 0), ("$r", a.MinRead), ("$p", a.MinPost),
            ("$a", a.Anonymous ? 1 : 0), ("$f", flags), ("$i", a.Id));
        return a.Id;
    });

    /// <summary>
    /// Counts live (killed=0) messages only.
    /// </summary>
    public int AreaMessageCount(int areaId) =>
        (int)Tx(c => Scalar(c, "SELECT COUNT(*) FROM messages WHERE area_id=$a AND killed=0", ("$a", areaId)));

    public bool DeleteArea(int id) => Tx(c =>
    {
        // Refuses, returning false, while the area holds any live message. Only killed=0 rows
        // count, so an area holding just killed messages can be deleted, and those rows keep its
        // old id.
        if (Scalar(c, "SELECT COUNT(*) FROM messages WHERE area_id=$a AND killed=0", ("$a", id)) > 0) return false;
        Exec(c, "DELETE FROM areas WHERE id=$i", ("$i", id));
        return true;
    });

    /// <summary>
    /// Only area_id changes; the message keeps its id. In the new area it sorts by that original
    /// id, so readers whose pointer there is already past it treat it as read.
    /// </summary>
    public void MoveMessage(int id, int areaId) => Tx(c =>
        Exec(c, "UPDATE messages SET area_id=$a WHERE id=$i", ("$a", areaId), ("$i", id)));

    public List<FileArea> AllFileAreas() => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Every file area regardless of level, ordered by id.
        cmd.CommandText = "SELECT * FROM file_areas ORDER BY id";
        using var rdr = cmd.ExecuteReader();
        var list = new List<FileArea>();
        while (rdr.Read()) list.Add(MapFileArea(rdr));
        return list;
    });

    public int SaveFileArea(FileArea a) => Tx(c =>
    {
        var flags = Access.NormalizeFlags(a.Flags);
        // Uses the same insert-or-update rule as SaveArea: Id 0 inserts and returns the new id
        // without setting it on a.
        if (a.Id == 0)
            return InsertId(c, "INSERT INTO file_areas (name, min_sl, flags) VALUES ($n,$s,$f)",
                ("$n", a.Name), ("$s", a.MinSl), ("$f", flags));
        Exec(c, "UPDATE file_areas SET name=$n, min_sl=$s, flags=$f WHERE id=$i",
            ("$n", a.Name), ("$s", a.MinSl), ("$f", flags), ("$i", a.Id));
        return a.Id;
    });

    /// <summary>
    /// Counts every file in the area; files have no killed flag.
    /// </summary>
    public int FileCount(int areaId) =>
        (int)Tx(c => Scalar(c, "SELECT COUNT(*) FROM files WHERE area_id=$a", ("$a", areaId)));

    public bool DeleteFileArea(int id) => Tx(c =>
    {
        // Refuses, returning false, while any file is in the area.
        if (Scalar(c, "SELECT COUNT(*) FROM files WHERE area_id=$a", ("$a", id)) > 0) return false;
        Exec(c, "DELETE FROM file_areas WHERE id=$i", ("$i", id));
        return true;
    });

    /// <summary>
    /// Can also move the file to another area. uploader, uploaded and downloads stay as they are.
    /// </summary>
    public void UpdateFile(FileRecord f) => Tx(c =>
        Exec(c, "UPDATE files SET name=$n, description=$d, body=$b, area_id=$a WHERE id=$i",
            ("$n", f.Name), ("$d", f.Description), ("$b", f.Body), ("$a", f.AreaId), ("$i", f.Id)));

    /// <summary>
    /// Removes only the files row; download stamps in file_dls have no file id and stay.
    /// </summary>
    public void DeleteFile(int id) => Tx(c => Exec(c, "DELETE FROM files WHERE id=$i", ("$i", id)));

    public void MoveFile(int id, int areaId) => Tx(c =>
        Exec(c, "UPDATE files SET area_id=$a WHERE id=$i", ("$a", areaId), ("$i", id)));

    public List<GalleryArea> GalleryAreas(int sl) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Returns the gallery areas visible at level sl, those with min_sl <= sl, ordered by id.
        cmd.CommandText = "SELECT * FROM gallery_areas WHERE min_sl <= $s ORDER BY id";
        cmd.Parameters.AddWithValue("$s", sl);
        using var rdr = cmd.ExecuteReader();
        var list = new List<GalleryArea>();
        while (rdr.Read()) list.Add(MapGalleryArea(rdr));
        return list;
    });

    public List<GalleryArea> AllGalleryAreas() => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Every gallery area regardless of level.
        cmd.CommandText = "SELECT * FROM gallery_areas ORDER BY id";
        using var rdr = cmd.ExecuteReader();
        var list = new List<GalleryArea>();
        while (rdr.Read()) list.Add(MapGalleryArea(rdr));
        return list;
    });

    public int SaveGalleryArea(GalleryArea a) => Tx(c =>
    {
        var flags = Access.NormalizeFlags(a.Flags);
        // Uses the same insert-or-update rule as SaveArea and SaveFileArea.
        if (a.Id == 0)
            return InsertId(c, "INSERT INTO gallery_areas (name, min_sl, flags) VALUES ($n,$s,$f)",
                ("$n", a.Name), ("$s", a.MinSl), ("$f", flags));
        Exec(c, "UPDATE gallery_areas SET name=$n, min_sl=$s, flags=$f WHERE id=$i",
            ("$n", a.Name), ("$s", a.MinSl), ("$f", flags), ("$i", a.Id));
        return a.Id;
    });

    /// <summary>
    /// Counts pieces whose area_id equals this id.
    /// </summary>
    public int GalleryCount(int areaId) =>
        (int)Tx(c => Scalar(c, "SELECT COUNT(*) FROM gallery WHERE area_id=$a", ("$a", areaId)));

    public bool DeleteGalleryArea(int id) => Tx(c =>
    {
        // Refuses, returning false, while any piece is in the area.
        if (Scalar(c, "SELECT COUNT(*) FROM gallery WHERE area_id=$a", ("$a", id)) > 0) return false;
        Exec(c, "DELETE FROM gallery_areas WHERE id=$i", ("$i", id));
        return true;
    });

    /// <summary>
    /// Writes title, art and area; artist, upload time and views stay. AreaId is stored as given,
    /// without the 0-to-1 mapping that AddGallery applies.
    /// </summary>
    public void UpdatePiece(GalleryPiece p) => Tx(c =>
        Exec(c, "UPDATE gallery SET title=$t, ansi=$a, area_id=$g WHERE id=$i",
            ("$t", p.Title), ("$a", p.AnsiBody), ("$g", p.AreaId), ("$i", p.Id)));

    public void MovePiece(int id, int areaId) => Tx(c =>
        Exec(c, "UPDATE gallery SET area_id=$a WHERE id=$i", ("$a", areaId), ("$i", id)));

    public Bulletin? GetBulletin(int id) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        // Returns null when the id is missing.
        cmd.CommandText = "SELECT * FROM bulletins WHERE id=$i";
        cmd.Parameters.AddWithValue("$i", id);
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? new Bulletin
        {
            Id = rdr.GetInt32(0), Title = rdr.GetString(1), Body = rdr.GetString(2),
            CreatedUtc = DateTime.Parse((string)rdr["created"], null, DateTimeStyles.RoundtripKind)
        } : null;
    });

    public void UpdateBulletin(int id, string title, string body) => Tx(c =>
        Exec(c, "UPDATE bulletins SET title=$t, body=$b WHERE id=$i", ("$t", title), ("$b", body), ("$i", id)));

    /// <summary>
    /// Deletes only the bulletin. A news item copied from it by Init is a separate row and stays.
    /// </summary>
    public void DeleteBulletin(int id) => Tx(c => Exec(c, "DELETE FROM bulletins WHERE id=$i", ("$i", id)));

    public void UpdateOneLiner(int id, string text) => Tx(c =>
        Exec(c, "UPDATE oneliners SET text=$t WHERE id=$i", ("$t", text), ("$i", id)));

    public void DeleteOneLiner(int id) => Tx(c => Exec(c, "DELETE FROM oneliners WHERE id=$i", ("$i", id)));

    public BbsEntry? GetBbs(int id) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM bbslist WHERE id=$i";
        cmd.Parameters.AddWithValue("$i", id);
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? MapBbs(rdr) : null;
    });

    public void UpdateBbs(BbsEntry e) => Tx(c => Exec(c,
        @"UPDATE bbslist SET name=$n, address=$a, sysop=$s, software=$sw, location=$l, phone=$p
WHERE id=$i",
        ("$n", e.Name), ("$a", e.Address), ("$s", e.Sysop), ("$sw", e.Software),
        ("$l", e.Location), ("$p", e.Phone), ("$i", e.Id)));

    public void DeleteBbs(int id) => Tx(c =>
    {
        // Removes the entry's vote rows first, then the entry, in one transaction.
        Exec(c, "DELETE FROM bbslist_votes WHERE entry_id=$i", ("$i", id));
        Exec(c, "DELETE FROM bbslist WHERE id=$i", ("$i", id));
    });

    // ----- BBS news -----

    /// <summary>All news items, oldest first.</summary>
    public List<NewsItem> NewsList() => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM news ORDER BY id";
        using var rdr = cmd.ExecuteReader();
        var list = new List<NewsItem>();
        while (rdr.Read()) list.Add(MapNews(rdr));
        return list;
    });

    /// <summary>The most recent item, or null when empty.</summary>
    public NewsItem? LatestNews() => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM news ORDER BY id DESC LIMIT 1";
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? MapNews(rdr) : null;
    });

    public NewsItem? GetNews(int id) => Tx(c =>
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM news WHERE id=$i";
        cmd.Parameters.AddWithValue("$i", id);
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? MapNews(rdr) : null;
    });

    /// <summary>
    /// Id, Title and Body are read by position (0–2), following news' CREATE order.
    /// </summary>
    static NewsItem MapNews(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Title = r.GetString(1),
        Body = r.GetString(2),
        CreatedUtc = DateTime.Parse((string)r["created"], null, DateTimeStyles.RoundtripKind)
    };

    /// <summary>
    /// created is stamped now, and the new id is returned.
    /// </summary>
    public int AddNews(string title, string body) => Tx(c => InsertId(c,
        "INSERT INTO news (title, body, created) VALUES ($t,$b,$d)", ("$t", title), ("$b", body), ("$d", DateTime.UtcNow.ToString("o"))));

    public void UpdateNews(int id, string title, string body) => Tx(c =>
        Exec(c, "UPDATE news SET title=$t, body=$b WHERE id=$i", ("$t", title), ("$b", body), ("$i", id)));

    /// <summary>
    /// Deleting the last news item leaves the table empty, and Init then refills it from the newest
    /// bulletin on the next start.
    /// </summary>
    public void DeleteNews(int id) => Tx(c => Exec(c, "DELETE FROM news WHERE id=$i", ("$i", id)));
}
