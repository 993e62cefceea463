using System.Windows.Controls;

namespace monochrome
{
	/// <summary>
	/// Implement IAutoCompleteEditBox for PageChannel.
	/// I don't want to have PageChannel implement IAutoCompleteEditBox.
	/// </summary>
	internal class ACTextBoxImpl : IAutoCompleteEditBox
	{
		public required TextBox m_textBox;
		public required TextBox? m_topicBox;

		public void SetText(string newText, int newSelOffset)
		{
			m_textBox.Text = newText;
			// The text is set before the caret, because assigning Text may move the caret.
			m_textBox.CaretIndex = newSelOffset;
		}

		public int GetSelectionEnd()
		{
			// If there is a selection, then choose the ending point.
			// Otherwise, use the caret position.
			int length = m_textBox.SelectionLength;
			// For a selection starting at 3 with length 4, the end is 7.
			if (length > 0)
			{
				return m_textBox.SelectionStart + length;
			}
			return m_textBox.CaretIndex;
		}

		public string GetText()
		{
			return m_textBox.Text;
		}

		/// <summary>
		/// Returns null when no topic box was supplied.
		/// </summary>
		public string? GetTopic()
		{
			return m_topicBox?.Text;
		}
	}
}
