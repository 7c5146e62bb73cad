namespace AlmeBex.Services;

/// <summary>Names the report PDF builder looks for on a report page.</summary>
internal static class PdfBuilder
{
    public static class Report
    {
        /// <summary>
        /// The x:Name of an element holding a report photo. Such photos go into the PDF as
        /// their own images at full resolution instead of as part of the page capture.
        /// </summary>
        public const string Name = "reportPhoto";
    }
}
