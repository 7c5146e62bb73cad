/*
 * Nested enum listing four page placement choices.
 */
namespace AlmeBex.ViewModels
{
	public partial class CloudBookEditorViewModel
	{
		public enum PagePlacement
		{
			/// <summary>
			/// Zero, so Append is the enum's default.
			/// </summary>
			Append = 0,
			Replace = 1,
			InsertBefore = 2,
			InsertAfter = 3,
		}
	}
}
