/*
 * Checks how TextLine turns IRC formatting codes and saved log lines into styled elements. Live
 * text yields colour and bold/underline styles, formatted events keep their nick parts
 * highlighted, and a backlog line gets its style from its shape, falling back to plain gray.
 */
using System.Linq;
using monochrome;
using Xunit;

namespace IrcClient.Tests;

public class TextLineTests
{
    // \x03 colour 00 is white (its background is skipped), \x04 takes a hex RGB.
    [Theory]
    [InlineData("\u000300,01white", "white", "FFFFFF")]
    [InlineData("\u0004FF8000orange", "orange", "FF8000")]
    public void ColorCodeGivesCustomColor(string input, string text, string color)
    {
        TextLineElem e = TextLine.FromIRC(input).Elements.Single();
        Assert.Equal(text, e.Text);
        Assert.Equal(TextStyleType.CustomColor, e.Style.Type);
        Assert.Equal(ColorDesc.FromString(color), e.Style.CustomColor);
    }

    [Fact]
    public void PlainCodeEndsBoldAndUnderline()
    {
        // \x0f clears both bold and underline at once, so the text after it carries exactly the
        // default style.
        TextLineElem[] e = TextLine.FromIRC("\u0002\u001fbold\u000f plain").Elements.ToArray();
        Assert.True(e[0].Style.Bold && e[0].Style.Underline);
        Assert.Equal(" plain", e[1].Text);
        Assert.True(e[1].Style == TextStyle.Default);
    }

    [Fact]
    public void NicksInMiscActionsStayHighlighted()
    {
        TextLine line = IRCUtils.Formatting.formatNickChange("old!u@h", "new");
        Assert.Equal("* old (u@h) is now known as new", line.ToString());
        // Only the old nick, the user@host and the new nick are highlighted, in that order; the
        // fixed words are not.
        Assert.Equal(["old", "u@h", "new"], line.Elements.Where(e => e.Style.Highlight).Select(e => e.Text));
    }

    [Theory]
    [InlineData("12:00 * bob (u@h) has joined", TextStyleType.UserJoin)]
    [InlineData("12:00 * bob (u@h) has quit (Ping timeout)", TextStyleType.UserPart)]
    public void BacklogJoinAndQuitKeepTheirStyles(string line, TextStyleType type)
    {
        // The whole log line becomes one element whose style comes from its join or quit wording.
        // The arguments are the own nick, the prefix symbols and the timestamp format.
        Assert.Equal(type, TextLine.FromLog(line, "me", "@+", "HH:mm").Elements.Single().Style.Type);
    }

    // An action, notice or message line with nothing after the nick stays a plain gray line.
    [Theory]
    [InlineData("12:00 * bob")]
    [InlineData("12:00 -bob-")]
    [InlineData("12:00 <bob>")]
    public void BacklogLineWithoutTextStaysPlain(string line)
    {
        // The text is kept unchanged as a single element rather than being split into a nick and
        // an empty message.
        TextLineElem e = TextLine.FromLog(line, "me", "@+", "HH:mm").Elements.Single();
        Assert.Equal(line, e.Text);
        Assert.Equal(TextStyleType.Gray, e.Style.Type);
    }
}
