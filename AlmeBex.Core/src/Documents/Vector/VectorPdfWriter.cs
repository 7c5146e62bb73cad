/*
 * Writer constants plus a private per-font record that pairs a face and its bytes with a resource
 * name, glyph remapping, widths and a character-to-glyph map.
 */
using System.Buffers;
using System.Buffers.Text;
using AlmeBex.Core.Documents.Fonts;

namespace AlmeBex.Core.Documents.Vector;

public static class VectorPdfWriter
{
    private const int ObjectsPerPage = 80;
    private const double Pt = 1000.0;

    private sealed class EmbeddedFont
    {
        public required FontFace Face { get; init; }

        public required byte[] FontBytes { get; init; }

        public required string ResourceName { get; init; }

        public required Dictionary<int, int> GlyphRemap { get; init; }

        public required int[] Widths { get; init; }

        /// <summary>
        /// A SortedDictionary enumerates its keys in ascending order, so characters come out in
        /// code order.
        /// </summary>
        public required SortedDictionary<int, int> CharToGlyph { get; init; }

        public string SubsetName { get; }
    }
}
