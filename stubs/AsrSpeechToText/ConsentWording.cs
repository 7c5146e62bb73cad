// Stands in for AsrSpeechToText's data-retention consent wording (the name the consent texts give the recipient).
namespace AsrSpeechToText.Api.DataRetention;

public static class ConsentWording
{
    public const string RecipientName = "our speech research partner";
}
