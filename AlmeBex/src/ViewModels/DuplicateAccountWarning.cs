namespace AlmeBex.ViewModels;

/// <summary>An account already started on this device, as the create-family card warns about it.</summary>
public sealed record DuplicateAccountWarning(bool Exists, string FirstName, string MaskedEmail);
