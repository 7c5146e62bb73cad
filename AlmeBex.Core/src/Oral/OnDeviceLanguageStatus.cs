/*
 * Lists what is known of an on-device language: unknown, installed, downloadable, unsupported.
 */
namespace AlmeBex.Core.Oral;

public enum OnDeviceLanguageStatus
{
    Unknown,
    Installed,
    Downloadable,
    Unsupported,
}
