namespace AlmeBex.Licensing.Contracts.V1;

/// <summary>The capability an AI consent decision is made for, beside its purpose.</summary>
public enum AiCapability
{
}
