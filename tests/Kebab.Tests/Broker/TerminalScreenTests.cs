/*
 * Feeds raw terminal output with escape sequences into the broker's TerminalScreen, reached
 * through the extern alias broker. It then checks the rows, cursor, scrollback and replies the
 * screen produces. Snapshot(0) gives the visible rows with trailing blanks trimmed, so "$ " reads
 * as "$". The cursor's Row counts from the top, and Rowfromtail counts up from the bottom row.
 */
extern alias broker;
using broker::Kebab.Broker;
using Xunit;

namespace Kebab.Tests.Broker;

public sealed class TerminalScreenTests
{
    private static TerminalScreen Screen(int cols, int rows, string output)
    {
        var screen = new TerminalScreen(cols, rows);
        screen.Feed(output);
        return screen;
    }

    [Fact]
    public void ShellOutputWrapsScrollsIntoTheScrollbackAndKeepsTheCursor()
    {
        // The 24-character command line wraps at 20 columns into two rows, making five rows in all
        // (TotalLines is 5). The screen shows the last three, and Snapshot(4) reaches one row back
        // to "abc".
        var screen = Screen(20, 3, "$ echo abc\r\nabc\r\n$ 0123456789012345678901\r\n$ ");
        var snap = screen.Snapshot(0);
        // Four rows of output on a three-row screen: the first went to the scrollback.
        Assert.Equal(new[] { "$ 012345678901234567", "8901", "$" }, snap.Lines);
        Assert.Equal(2, snap.Cursor!.Row);
        Assert.Equal(0, snap.Cursor.Rowfromtail);
        Assert.Equal(2, snap.Cursor.Col);
        Assert.Equal(new[] { "abc", "$ 012345678901234567", "8901", "$" }, screen.Snapshot(4).Lines);
        Assert.Equal(5, screen.TotalLines);

        // Backspace and erase-to-end rewrite the line in place.
        screen.Feed("abc\b\b\x1b[K");
        Assert.Equal("$ a", screen.Snapshot(0).Lines[^1]);
    }

    [Fact]
    public void FullScreenProgramDrawsOnTheAlternateScreenAndLeavesTheShellScreenAsItWas()
    {
        var screen = Screen(30, 6, "$ top\r\n");
        screen.Feed("\x1b[?1049h\x1b[H\x1b[2J\x1b[1;1Hheader\x1b[6;1Hstatus line\x1b[3;5Hmiddle\x1b[2;1H");
        var snap = screen.Snapshot(0);
        Assert.Equal(new[] { "header", "", "    middle", "", "", "status line" }, snap.Lines);
        // ESC[2;1H is 1-based, so the cursor is on row index 1 of 6, four rows above the bottom,
        // at column 0.
        Assert.Equal(4, snap.Cursor!.Rowfromtail);
        Assert.Equal(0, snap.Cursor.Col);

        // Scroll region 2..5: deleting a line pulls the rows below up, the status line stays.
        screen.Feed("\x1b[2;5r\x1b[2;1H\x1b[M");
        // ESC[M on row 2 pulls rows 3 to 5 up and blanks row 5; row 6 lies outside the region and
        // is untouched.
        Assert.Equal(new[] { "header", "    middle", "", "", "", "status line" }, screen.Snapshot(0).Lines);

        screen.Feed("\x1b[?1049l");
        snap = screen.Snapshot(0);
        Assert.Equal(new[] { "$ top", "" }, snap.Lines);
        Assert.Equal(0, snap.Cursor!.Rowfromtail);
        // Leaving the alternate screen brings back the shell rows and cursor, and nothing the
        // full-screen program drew reaches the scrollback.
        Assert.Equal(new[] { "$ top", "" }, screen.TailLines(5));
    }

    [Fact]
    public void ColoursTitlesAndWideCharactersTakeTheRightCells()
    {
        var screen = Screen(10, 3, "\x1b]0;title\x07\x1b[1;31mred\x1b[0m 漢字x");
        var snap = screen.Snapshot(0);
        Assert.Equal("red 漢字x", snap.Lines[0]);
        // The title (OSC ending in BEL) and the colour codes take no cells, and each CJK character
        // takes two, so 4 + 4 + 1 gives column 9.
        Assert.Equal(9, snap.Cursor!.Col);

        // Insert and delete characters, and cursor position reports go back to the program.
        var replies = new List<string>();
        screen.Reply = replies.Add;
        screen.Feed("\r\nabcdef\x1b[1;4H\x1b[P\x1b[2;2H\x1b[2@\x1b[6n");
        // ESC[1;4H then ESC[P deletes the space after "red". ESC[2;2H then ESC[2@ inserts two
        // blanks before "b". ESC[6n makes the screen reply with the cursor at row 2, column 2.
        Assert.Equal("a  bcdef", screen.Snapshot(0).Lines[1]);
        Assert.Equal("red漢字x", screen.Snapshot(0).Lines[0]);
        Assert.Equal(new[] { "\x1b[2;2R" }, replies);
    }

    [Fact]
    public void ResizeKeepsTheCursorRowOnScreen()
    {
        var screen = Screen(20, 5, "1\r\n2\r\n3\r\n4\r\n5");
        screen.Resize(10, 3);
        var snap = screen.Snapshot(0);
        // The bottom three rows stay on the smaller screen, and the two above move to scrollback.
        Assert.Equal(new[] { "3", "4", "5" }, snap.Lines);
        Assert.Equal(0, snap.Cursor!.Rowfromtail);
        Assert.Equal(new[] { "1", "2", "3", "4", "5" }, screen.TailLines(10));
    }
}
