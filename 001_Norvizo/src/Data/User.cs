/*
 * Plain property bags for board records: users, message areas and posts, private mail, gallery
 * art, polls, feedback, caller history, echo tosses and dashboard counters. No class here holds
 * logic or validation, so every rule about these values lives with their callers. Each string
 * property starts as a non-null value and each list as a new empty list. Freshly built objects can
 * therefore be read without null checks until something assigns null.
 */
namespace Norvizo.Data;

public sealed class User
{
    public int Id { get; set; }
    public string Handle { get; set; } = "";
    public string RealName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string Location { get; set; } = "";
    public string Email { get; set; } = "";

    /// <summary>Gender as entered at new-user signup: "M", "F", "NB", etc.
    /// Empty for unknown.</summary>
    public string Gender { get; set; } = "";
    /// <summary>
    /// A User built with new starts at security 1, not 0. TimeBank, MinutesToday and the call,
    /// post, upload and download counters all start at 0.
    /// </summary>
    public int Security { get; set; } = 1;
    public int TimeBank { get; set; }
    public int MinutesToday { get; set; }
    /// <summary>
    /// FirstOnUtc and LastOnUtc hold default(DateTime), which is DateTime.MinValue, until assigned.
    /// The Utc suffix is only a name, and nothing here sets or checks DateTimeKind.
    /// </summary>
    public DateTime FirstOnUtc { get; set; }
    public DateTime LastOnUtc { get; set; }
    public string Computer { get; set; } = "";
    /// <summary>
    /// A new user defaults to ANSI on, a 24-row screen, hot keys on and 100 credits.
    /// </summary>
    public bool Ansi { get; set; } = true;
    public int ScreenLength { get; set; } = 24;
    public bool HotKeys { get; set; } = true;
    public string Signature { get; set; } = "";
    public int Calls { get; set; }
    public int Posts { get; set; }
    public int Uploads { get; set; }
    public int Downloads { get; set; }
    public int Credits { get; set; } = 100;
    public string Note { get; set; } = "";
    public bool Expert { get; set; }
    public bool Validated { get; set; }
    public bool Banned { get; set; }
    /// <summary>
    /// LastOnDate is a separate string from LastOnUtc, and nothing here keeps the two in step.
    /// </summary>
    public string LastOnDate { get; set; } = "";
    public string Theme { get; set; } = "Cyberpunk";
    /// <summary>Comma-separated user flags: e.g.
    /// "clearscreen=on,graphicsample=Off,restricted=0".
    /// Empty by default.</summary>
    public string Flags { get; set; } = "";
}

public sealed class MessageArea
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsEcho { get; set; }
    /// <summary>
    /// EchoTag starts empty, and nothing here ties it to IsEcho, so the two can disagree unless
    /// callers keep them consistent.
    /// </summary>
    public string EchoTag { get; set; } = "";
    public int MinRead { get; set; }
    public int MinPost { get; set; }
    public bool Anonymous { get; set; }
    /// <summary>Comma-separated per-area flags using the same syntax
    /// as user Flags: "clearscreen=on,graphicsample=True". Empty by
    /// default.</summary>
    public string Flags { get; set; } = "";
}

public sealed class ForumMessage
{
    public int Id { get; set; }
    public int AreaId { get; set; }
    public int FromUserId { get; set; }
    /// <summary>
    /// FromHandle is stored next to FromUserId, and nothing here refreshes it when that user's
    /// Handle changes. Netmail and GalleryPiece pair an id with a name in the same way.
    /// </summary>
    public string FromHandle { get; set; } = "";
    /// <summary>
    /// A post built without a recipient is addressed to "All".
    /// </summary>
    public string ToName { get; set; } = "All";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTime PostedUtc { get; set; }
    public bool Killed { get; set; }
    public string MsgId { get; set; } = "";
    public string ReplyId { get; set; } = "";
    public string Origin { get; set; } = "";
}

public sealed class Netmail
{
    public int Id { get; set; }
    public int FromUserId { get; set; }
    public string FromHandle { get; set; } = "";
    public int ToUserId { get; set; }
    public string ToHandle { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTime PostedUtc { get; set; }
    public bool Read { get; set; }
}

public sealed class GalleryPiece
{
    public int Id { get; set; }
    public int ArtistId { get; set; }
    public string Artist { get; set; } = "";
    /// <summary>Message area (forum) the piece belongs to.
    /// Defaults to 1.</summary>
    public int AreaId { get; set; } = 1;

    public string Title { get; set; } = "";
    public string AnsiBody { get; set; } = "";
    public DateTime UploadedUtc { get; set; }
    /// <summary>
    /// Views starts at 0, and nothing here increments it.
    /// </summary>
    public int Views { get; set; }
}

public sealed class Poll
{
    public int Id { get; set; }
    public string Question { get; set; } = "";
    public List<string> Options { get; set; } = new();
    public string CreatedBy { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public bool Closed { get; set; }
}

public sealed class Feedback
{
    public int Id { get; set; }
    public string Handle { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTime PostedUtc { get; set; }
    public bool Read { get; set; }
}

public sealed class CallerLog
{
    public int Id { get; set; }
    public int Node { get; set; }
    public string Handle { get; set; } = "";
    public string Location { get; set; } = "";
    public DateTime OnUtc { get; set; }
}

public sealed class EchoToss
{
    public string Origin { get; set; } = "";
    /// <summary>
    /// Packets starts as an empty list, so an EchoToss with no packets can still be iterated.
    /// </summary>
    public List<EchoPacket> Packets { get; set; } = new();
}

/// <summary>Cached sysop dashboard numbers.</summary>
public sealed class BoardStats
{
    public int CallsTotal { get; set; }
    public int CallsToday { get; set; }
    public int FilesTotal { get; set; }
    public int FilesUlToday { get; set; }
    public int FilesDlToday { get; set; }
    public int MsgsTotal { get; set; }
    public int MsgsToday { get; set; }
}
