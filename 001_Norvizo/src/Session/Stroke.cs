namespace Norvizo.Session;

/// <summary>One decoded key: its kind, and the character for StrokeKind.Char.</summary>
public readonly record struct Stroke(StrokeKind Kind, char Char);
