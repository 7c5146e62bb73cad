namespace AlmeBex.Core.CloudBackend.Privacy;

/// <summary>The family's privacy actions.</summary>
public interface IFamilyPrivacyService;
