using System.Collections.Generic;
using System.Text;
using monochrome;
using Xunit;

namespace IrcClient.Tests;

public class ChannelAndTextTests
{
    // "/LGBT" colours each char; a digit in the text must stay text, not join the colour number.
    [Fact]
    public void RainbowKeepsDigits()
    {
        Assert.Equal("route 66", TextLine.FromIRC(TextUtils.Rainbow("route 66")).ToString());
    }

    // Long lines are split where FindTruncationPoint says. Of "a", a 4-byte emoji and "b", 5
    // bytes hold "a" and the whole emoji: 3 UTF-16 chars, the emoji's halves kept together.
    [Fact]
    public void TruncationCountsASurrogatePairAsOneChar()
    {
        Assert.True(TextUtils.FindTruncationPoint(Encoding.UTF8, "a\U0001F600b", 5, out int chars));
        Assert.Equal(3, chars);
    }

    class EditBox : IAutoCompleteEditBox
    {
        public string Text = "";
        public int Caret;
        public void SetText(string text, int caret) { Text = text; Caret = caret; }
        public int GetSelectionEnd() => Caret;
        public string GetText() => Text;
        public string? GetTopic() => null;
    }

    class Source : IAutoCompleteSource
    {
        public LinkedList<string>? GetACStrings() => new(["bob", "john", "#chan"]);
        public string GetACChanTypes() => "#";
    }

    // Tab after "jo": at the start of the line the nick gets ": ", elsewhere the text after the
    // word keeps its separator.
    [Theory]
    [InlineData("jo there", 2, "john: there")]
    [InlineData("hi jo there", 5, "hi john there")]
    public void TabCompletesTheNickBeforeTheCaret(string text, int caret, string expected)
    {
        var box = new EditBox { Text = text, Caret = caret };
        var handler = new AutoCompleteHandler(new Source(), box);
        handler.OnEnterLeave();  // the input box gets the focus
        handler.OnTriggerAutoComplete(false);
        Assert.Equal(expected, box.Text);
    }
}
