/*
 * An IOException subtype that adds a get-only FileName property.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Diagnostics;

public sealed class PickedFileUnavailableException : IOException
{
    public string FileName
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }
}
