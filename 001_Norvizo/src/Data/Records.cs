/*
 * Plain mutable records that the board's database code and sessions pass around; they carry data
 * and no logic. Every string property starts as an empty string rather than null, so callers can
 * format or compare them without null checks unless something assigns null.
 */
namespace Norvizo.Data;

/// <summary>One node's line on the console board and the who's-on list.</summary>
public sealed class NodeSnapshot
{
    public int Node { get; set; }
    public string Handle { get; set; } = "";
    public string Status { get; set; } = "";
    public string Ip { get; set; } = "";
    public int TimeLeft { get; set; }
}

public sealed class FileArea
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int MinSl { get; set; }
    /// <summary>
    /// The files and gallery menus ask the database for areas by the caller's security, then keep
    /// only areas whose Flags the caller holds, checked through Access.HasFlags.
    /// </summary>
    public string Flags { get; set; } = "";
}

/// <summary>A text file kept in the database; Body is what a download shows.</summary>
public sealed class FileRecord
{
    public int Id { get; set; }
    public int AreaId { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Its character length is what the file list prints in the Size column.
    /// </summary>
    public string Body { get; set; } = "";
    /// <summary>
    /// Edit and kill rights compare this with the caller's handle, ignoring case.
    /// </summary>
    public string Uploader { get; set; } = "";
    public DateTime UploadedUtc { get; set; }
    /// <summary>
    /// Raised by one on each download through the files menu.
    /// </summary>
    public int Downloads { get; set; }
}

public sealed class BbsEntry
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Sysop { get; set; } = "";
    public string Software { get; set; } = "";
    public string Location { get; set; } = "";
    public string Phone { get; set; } = "";
    public string AddedBy { get; set; } = "";
    public DateTime AddedUtc { get; set; }
    /// <summary>
    /// Shown in the BBS list; the database refuses a second vote from the same user.
    /// </summary>
    public int Votes { get; set; }
}

public sealed class Bulletin
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
}

public sealed class OneLiner
{
    public int Id { get; set; }
    public string Handle { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime PostedUtc { get; set; }
}

public sealed class GalleryComment
{
    public int Id { get; set; }
    /// <summary>
    /// Id of the gallery piece the comment belongs to.
    /// </summary>
    public int PieceId { get; set; }
    public string Handle { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime PostedUtc { get; set; }
}

/// <summary>One echomail message as NeonNet carries it between boards.</summary>
public sealed class EchoPacket
{
    public string EchoTag { get; set; } = "";
    public string MsgId { get; set; } = "";
    public string ReplyId { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTime PostedUtc { get; set; }
    public string Origin { get; set; } = "";
}
