/*
 * The user a door runs for; every property is read-only except Credits.
 */
namespace Norvizo.Sdk;

public interface IDoorUser
{
    int Id { get; }
    string Handle { get; }
    string Location { get; }
    int Security { get; }
    int Node { get; }
    int TimeLeftMinutes { get; }
    int Credits { get; set; }
    bool IsSysop { get; }
}
