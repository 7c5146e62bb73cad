/*
 * A sealed implementation of the whole-book audio slicer interface, declaring no members.
 */
using AlmeBex.Core.Audio;
using AlmeBex.Core.Models;

namespace AlmeBex.Core.CloudBackend.Reading;

public sealed class RecordingTrimmerAudioSlicer : IWholeBookAudioSlicer
{
}
