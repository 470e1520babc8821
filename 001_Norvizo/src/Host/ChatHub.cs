using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Norvizo.Host;

/// <summary>Multi-user chat: callers keyed by node, each in one room; lines reach the room at once.</summary>
public sealed class ChatHub
{
    public const string Lobby = "main";

    private readonly ConcurrentDictionary<int, Member> _members = new();

    public sealed class Member
    {
        public int Node { get; init; }
        public string Handle { get; init; } = "";
        public string Room { get; set; } = Lobby;
        public Channel<string> Lines { get; } = Channel.CreateUnbounded<string>();
    }

    public Member Join(int node, string handle)
    {
        var m = new Member { Node = node, Handle = handle };
        _members[node] = m;
        ToRoom(Lobby, $"@X08*** {handle} joins #{Lobby}");
        return m;
    }

    public void Leave(int node)
    {
        if (_members.TryRemove(node, out var m))
        {
            m.Lines.Writer.TryComplete();
            ToRoom(m.Room, $"@X08*** {m.Handle} leaves #{m.Room}");
        }
    }

    /// <summary>Moves a caller to another room; a room exists while someone is in it.</summary>
    public void Move(int node, string room)
    {
        if (!_members.TryGetValue(node, out var m) || m.Room.Equals(room, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        ToRoom(m.Room, $"@X08*** {m.Handle} leaves #{m.Room}");
        m.Room = room;
        ToRoom(room, $"@X08*** {m.Handle} joins #{room}");
    }

    public void Say(int node, string line)
    {
        if (_members.TryGetValue(node, out var m))
        {
            ToRoom(m.Room, line);
        }
    }

    /// <summary>A private line to one handle, wherever its room; false when no such caller is in chat.</summary>
    public bool Whisper(int node, string handle, string line)
    {
        var to = _members.Values.FirstOrDefault(x => x.Handle.Equals(handle, StringComparison.OrdinalIgnoreCase));
        if (to is null || !_members.TryGetValue(node, out var from))
        {
            return false;
        }

        to.Lines.Writer.TryWrite(line);
        if (to != from)
        {
            from.Lines.Writer.TryWrite(line);
        }

        return true;
    }

    public IReadOnlyList<string> Who(int node) =>
        _members.TryGetValue(node, out var m)
            ? _members.Values.Where(x => x.Room.Equals(m.Room, StringComparison.OrdinalIgnoreCase)).Select(x => x.Handle).OrderBy(h => h).ToList()
            : Array.Empty<string>();

    public string RoomOf(int node) => _members.TryGetValue(node, out var m) ? m.Room : "";

    /// <summary>Hands a node line to a caller who is in chat; false when that node is not.</summary>
    public bool TryDeliver(int node, string line) =>
        _members.TryGetValue(node, out var m) && m.Lines.Writer.TryWrite(line);

    private void ToRoom(string room, string line)
    {
        foreach (var m in _members.Values.Where(x => x.Room.Equals(room, StringComparison.OrdinalIgnoreCase)))
        {
            m.Lines.Writer.TryWrite(line);
        }
    }
}
