namespace AlmeBex.Core.Reader.Annotations;

/// <summary>The stretch of a passage an annotation points at: its first character and length.</summary>
public readonly record struct AnnotationTarget(int Start, int Length);
