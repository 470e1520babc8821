/*
 * Defines the settings that the SSH, telnet and console services read through IOptions. It
 * provides defaults for board identity, telnet, SSH and HTTP ports, node and security levels, time
 * limits, storage paths and peer exchange.
 */
namespace Norvizo.Options;

public sealed class BbsOptions
{
    public string BoardName { get; set; } = "Oblivion/3";
    public string SysopName { get; set; } = "SysOp";
    public string Location { get; set; } = "Night City";
    public int TelnetPort { get; set; } = 2323;
    public int SshPort { get; set; } = 2222;
    public bool SshEnabled { get; set; } = true;
    public int HttpPort { get; set; } = 8088;
    /// <summary>
    /// ConsoleHud shows this as the node ceiling. Allocate enforces NodeHub.Max, which has its own
    /// default.
    /// </summary>
    public int MaxNodes { get; set; } = 16;
    public int NewUserSecurity { get; set; } = 10;
    public int ValidatedSecurity { get; set; } = 50;
    public int DailyMinutes { get; set; } = 90;
    public int IdleSeconds { get; set; } = 300;
    public string FtnAddress { get; set; } = "21:3601/1";
    public string SqlitePath { get; set; } = "data/norvizo.db";
    public string DoorsPath { get; set; } = "doors";
    public string ThemesPath { get; set; } = "Themes/Cyberpunk";
    public NeonNetOptions NeonNet { get; set; } = new();
}

public sealed class NeonNetOptions
{
    public string SharedKey { get; set; } = "change-me-neonnet";
    public int PollMinutes { get; set; } = 15;
    /// <summary>
    /// Starts empty, so no peers are configured unless settings supply them.
    /// </summary>
    public List<EchoPeer> Peers { get; set; } = new();
}

public sealed class EchoPeer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string SharedKey { get; set; } = "";
}
