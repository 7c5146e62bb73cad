/*
 * Carries a book identifier and page number as one immutable, value-compared request.
 */
using System;

namespace AlmeBex.ViewModels
{
	public sealed record BookEditorPageRequest(Guid BookId, int PageNumber);
}
