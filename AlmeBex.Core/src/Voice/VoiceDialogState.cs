/*
 * Three states of a voice dialog: idle, speaking, or listening.
 */
namespace AlmeBex.Core.Voice;

public enum VoiceDialogState
{
    Idle,
    Speaking,
    Listening,
}
