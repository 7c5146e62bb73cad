/*
 * Declares an empty static class, importing the audio and models namespaces.
 */
using AlmeBex.Core.Audio;
using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

public static class RunTranscriptSplitter
{
}
