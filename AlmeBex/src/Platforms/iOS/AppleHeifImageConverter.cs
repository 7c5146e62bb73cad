/*
 * Supplies the iOS type for the HEIF image converter interface.
 */
using AlmeBex.Services;

namespace AlmeBex.Platforms.iOS;

public sealed class AppleHeifImageConverter : IHeifImageConverter
{
}
