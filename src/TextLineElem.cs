/*
 * Pairs a run of text with its style and an optional tag.
 */
namespace monochrome
{
	public struct TextLineElem
	{
		public required TextStyle Style;
		public required string Text;
		public object Tag;

		public TextLineElem()
		{
		}
	}
}
