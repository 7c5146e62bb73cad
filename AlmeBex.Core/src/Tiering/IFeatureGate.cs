namespace AlmeBex.Core.Tiering;

/// <summary>Answers which features the current tier unlocks.</summary>
public interface IFeatureGate
{
}
