namespace Norvizo.Sdk;

/// <summary>What the board shows of a door on its door menu and who may run it.</summary>
public sealed class DoorManifest
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
    public int MinSecurity { get; set; }
    public char MenuKey { get; set; }
}
