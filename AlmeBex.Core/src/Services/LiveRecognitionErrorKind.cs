/*
 * Names the four kinds of live recognition error the code tells apart.
 */
namespace AlmeBex.Core.Services;

public enum LiveRecognitionErrorKind
{
    ModelMissing,
    Startup,
    Cleanup,
    LanguageUnavailable,
}
