/*
 * Declares an empty static class in the oral namespace, importing the text namespace.
 */
using AlmeBex.Core.Text;

namespace AlmeBex.Core.Oral;

public static class OralBandDescriptors
{
}
