namespace AlmeBex.Core.Ai;

/// <summary>A consent that covers a whole feature rather than one purpose.</summary>
public enum AiConsentFeature
{
    CloudGlobal,
}
