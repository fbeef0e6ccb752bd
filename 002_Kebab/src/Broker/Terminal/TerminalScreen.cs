/*
 * Turns a program's output into a text grid as a terminal would show it. Feed joins surrogate
 * pairs into code points and passes each to Step, a state machine that sends controls to Control,
 * ESC sequences to Escape, complete CSI sequences to Csi, and everything else to Print. There are
 * two grids, main and alternate; Grid picks the active one, and all drawing goes through it. Rows
 * scrolled off the top of the main screen go to a scrollback capped at 5000 lines, with a count of
 * dropped lines kept so TotalLines keeps counting them. Snapshot, TailLines and TotalLines read
 * the grids back as trimmed text. Each cell holds a code point: a space when blank, 0 for the
 * right half of a wide character.
 */
using System.Text;

namespace Kebab.Broker;

/// <summary>Cursor position in a <see cref="ScreenSnapshot"/>: Row is the index in Lines,
/// Rowfromtail counts rows up from the last line (0 = cursor on the last line).</summary>
internal sealed class ScreenCursor
{
    public int Row { get; init; }
    public int Col { get; init; }
    public int Rowfromtail { get; init; }
}

/// <summary>The text a terminal shows: its rows (trailing blanks trimmed) and the cursor.</summary>
internal sealed class ScreenSnapshot
{
    public List<string> Lines { get; init; } = new();
    /// <summary>How many lines the terminal holds in all, scrollback included.</summary>
    public int LineCount { get; init; }
    public ScreenCursor? Cursor { get; init; }
}

/// <summary>
/// A VT/xterm screen model: enough of the control sequences that a shell's and a full-screen
/// program's screen read right (cursor motion, erase, insert/delete, scroll regions, the
/// alternate screen, save/restore, wide characters). Colours and modes that don't change the
/// text are parsed and dropped. Rows that scroll off the top of the main screen go to the
/// scrollback. Not thread-safe: the owner locks.
/// </summary>
internal sealed class TerminalScreen
{
    /// <summary>
    /// Past this the oldest line is removed and counted in _scrollbackDropped.
    /// </summary>
    private const int MaxScrollback = 5000;
    private const int Blank = ' ';
    /// <summary>
    /// Control bytes never reach Print, so a printed character can't be confused with this marker;
    /// RowText skips these cells.
    /// </summary>
    private const int WideTail = 0;

    /// <summary>
    /// EscapeCharset swallows the one byte after a charset designator; Csi collects bytes up to the
    /// final one; Osc ends on BEL or ESC \, while Str (DCS, APC, PM, SOS) ends only on ESC \.
    /// </summary>
    private enum State { Ground, Escape, EscapeCharset, Csi, Osc, OscEscape, Str, StrEscape }

    private readonly List<string> _scrollback = new();
    /// <summary>
    /// Raised by the scrollback cap and by erasing the scrollback, so TotalLines still counts those
    /// lines.
    /// </summary>
    private long _scrollbackDropped;
    private int[][] _main;
    private int[][] _alt;
    private bool _altActive;
    /// <summary>
    /// Cursor and scroll region are zero-based; _top and _bottom are both inclusive rows.
    /// </summary>
    private int _x, _y, _top, _bottom;
    /// <summary>
    /// After a character lands in the last column the cursor stays there with _wrapPending set, and
    /// the next printable character wraps first.
    /// </summary>
    private bool _wrapPending, _autowrap = true, _insertMode;
    /// <summary>
    /// _saved serves ESC 7/8 and CSI s/u; _savedMain only mode 1049, so the two don't overwrite
    /// each other.
    /// </summary>
    private (int X, int Y) _saved, _savedMain;
    /// <summary>
    /// What CSI b repeats.
    /// </summary>
    private int _lastChar = Blank;
    private State _state;
    /// <summary>
    /// Parameter and intermediate bytes collected between ESC [ and the final byte.
    /// </summary>
    private readonly StringBuilder _csi = new();

    /// <summary>Answers the terminal sends back (cursor position and device reports).</summary>
    public Action<string>? Reply { get; set; }

    public int Cols { get; private set; }
    public int Rows { get; private set; }

    public TerminalScreen(int cols, int rows)
    {
        Cols = Math.Max(1, cols);
        Rows = Math.Max(1, rows);
        _main = NewGrid(Cols, Rows);
        _alt = NewGrid(Cols, Rows);
        // The scroll region starts as the whole screen.
        _bottom = Rows - 1;
    }

    private int[][] Grid => _altActive ? _alt : _main;

    private static int[][] NewGrid(int cols, int rows)
    {
        var g = new int[rows][];
        for (var i = 0; i < rows; i++) g[i] = NewRow(cols);
        return g;
    }

    private static int[] NewRow(int cols)
    {
        var r = new int[cols];
        Array.Fill(r, Blank);
        return r;
    }

    public void Feed(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            int c = text[i];
            // A well-formed pair becomes one code point; e.g. U+1F600, sent as two chars, is
            // printed once and takes two cells. An unpaired surrogate goes through as its own
            // value.
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                c = char.ConvertToUtf32(text[i], text[++i]);
            Step(c);
        }
    }

    private void Step(int c)
    {
        // CAN and SUB abort any sequence; ESC restarts one, except inside strings where it may
        // start the ST terminator.
        if (c == 0x18 || c == 0x1a) { _state = State.Ground; return; }
        switch (_state)
        {
            case State.Ground:
                // Bytes 0x80–0x9f are not controls here; they go to Print, which drops them as
                // zero-width.
                if (c == 0x1b) _state = State.Escape;
                else if (c < 0x20 || c == 0x7f) Control(c);
                else Print(c);
                return;
            case State.Escape:
                Escape(c);
                return;
            case State.EscapeCharset:
                // The byte after ESC ( and its kin names a character set; it is consumed and
                // ignored.
                _state = State.Ground;
                return;
            case State.Csi:
                // A new ESC abandons the CSI; C0 controls inside it act immediately without ending
                // it.
                if (c == 0x1b) { _state = State.Escape; return; }
                if (c < 0x20) { Control(c); return; }
                // A byte in 0x40–0x7e ends the sequence: ESC [ 5 ; 10 H gives raw "5;10" and final
                // 'H'.
                if (c >= 0x40 && c <= 0x7e) { _state = State.Ground; Csi((char)c, _csi.ToString()); return; }
                _csi.Append((char)c);
                return;
            case State.Osc:
                if (c == 0x07) _state = State.Ground;
                else if (c == 0x1b) _state = State.OscEscape;
                return;
            case State.OscEscape:
                // Any byte after ESC other than a backslash returns to the string and is
                // discarded.
                _state = c == '\\' ? State.Ground : State.Osc;
                return;
            case State.Str:
                if (c == 0x1b) _state = State.StrEscape;
                return;
            case State.StrEscape:
                _state = c == '\\' ? State.Ground : State.Str;
                return;
        }
    }

    private void Control(int c)
    {
        switch (c)
        {
            case 0x08:
                // Backspace only moves the cursor; it erases nothing.
                if (_x > 0) _x--;
                _wrapPending = false;
                break;
            case 0x09:
                // Tab stops every eight columns, never past the last: x=13 goes to 16, and x=78 on
                // 80 columns goes to 79.
                _x = Math.Min(Cols - 1, (_x / 8 + 1) * 8);
                _wrapPending = false;
                break;
            // Line feed, vertical tab and form feed all move down without returning to column 0.
            case 0x0a: case 0x0b: case 0x0c:
                LineFeed();
                break;
            case 0x0d:
                _x = 0;
                _wrapPending = false;
                break;
        }
    }

    private void Escape(int c)
    {
        // Any byte not listed below ends the escape without effect.
        _state = State.Ground;
        switch (c)
        {
            case '[': _csi.Clear(); _state = State.Csi; break;
            case ']': _state = State.Osc; break;
            case 'P': case '_': case '^': case 'X': _state = State.Str; break;
            case '(': case ')': case '*': case '+': case '#': case '%': _state = State.EscapeCharset; break;
            case '7': _saved = (_x, _y); break;
            case '8': (_x, _y) = Clamp(_saved); _wrapPending = false; break;
            case 'D': LineFeed(); break;
            case 'E': _x = 0; LineFeed(); break;
            case 'M': ReverseIndex(); break;
            // A full reset clears both grids and modes but keeps the scrollback.
            case 'c': Reset(); break;
        }
    }

    private void Print(int c)
    {
        // Zero-width characters are dropped, not joined to the previous cell.
        if (IsZeroWidth(c)) return;
        var width = IsWide(c) ? 2 : 1;
        if (_wrapPending && _autowrap)
        {
            _x = 0;
            LineFeed();
        }
        _wrapPending = false;
        // A wide character can't start in the last column: that cell is blanked and the character
        // wraps, or is dropped with autowrap off; a one-column screen still writes it there.
        if (width == 2 && _x == Cols - 1 && Cols > 1)
        {
            if (!_autowrap) return;
            Grid[_y][_x] = Blank;
            _x = 0;
            LineFeed();
        }
        var row = Grid[_y];
        if (_insertMode)
        {
            // Insert mode shifts the rest of the row right by the character's width; cells pushed
            // past the edge are lost.
            Array.Copy(row, _x, row, Math.Min(Cols, _x + width), Math.Max(0, Cols - _x - width));
        }
        // Overwriting half of a wide character blanks its other half.
        if (row[_x] == WideTail && _x > 0) row[_x - 1] = Blank;
        if (_x + width < Cols && row[_x + width] == WideTail) row[_x + width] = Blank;
        row[_x] = c;
        // The tail marker is written only if the second cell exists.
        if (width == 2 && _x + 1 < Cols) row[_x + 1] = WideTail;
        _lastChar = c;
        _x += width;
        // On 80 columns, printing at x=79 leaves the cursor at 79 with wrap pending, and the next
        // character goes to column 0 of the next row.
        if (_x >= Cols)
        {
            _x = Cols - 1;
            _wrapPending = true;
        }
    }

    private void Csi(char final, string raw)
    {
        // A leading '?', '>' or '=' marks a private sequence; only '?' with h or l is acted on.
        var priv = raw.Length > 0 && (raw[0] == '?' || raw[0] == '>' || raw[0] == '=') ? raw[0] : '\0';
        var body = priv != '\0' ? raw[1..] : raw;
        if (body.Length > 0 && !char.IsDigit(body[^1]) && body[^1] != ';')
        {
            // An intermediate byte (e.g. CSI ... SP q, the cursor style) marks sequences we don't model.
            return;
        }
        // Empty or unreadable parameters become 0 and anything after ':' is ignored, e.g.
        // "38:2:1;5" gives [38, 5]; an empty body still yields one entry, [0].
        var ps = body.Split(';').Select(p => int.TryParse(p.Split(':')[0], out var v) ? v : 0).ToArray();
        // Zero counts as missing, so CSI 0 A moves one row, like CSI A.
        int P(int i, int def) => i < ps.Length && ps[i] > 0 ? ps[i] : def;
        var n = P(0, 1);
        if (priv == '?')
        {
            if (final == 'h' || final == 'l') foreach (var mode in ps) PrivateMode(mode, final == 'h');
            return;
        }
        if (priv != '\0') return;
        switch (final)
        {
            case '@': InsertChars(n); break;
            // Up stops at the top margin when the cursor is at or below it, otherwise at row 0:
            // region 5–20, y=7, CSI 10 A gives y=5.
            case 'A': _y = Math.Max(_y >= _top ? _top : 0, _y - n); _wrapPending = false; break;
            // Down stops at the bottom margin when the cursor is at or above it, otherwise at the
            // last row.
            case 'B': case 'e': _y = Math.Min(_y <= _bottom ? _bottom : Rows - 1, _y + n); _wrapPending = false; break;
            case 'C': case 'a': _x = Math.Min(Cols - 1, _x + n); _wrapPending = false; break;
            case 'D': _x = Math.Max(0, _x - n); _wrapPending = false; break;
            case 'E': _y = Math.Min(Rows - 1, _y + n); _x = 0; _wrapPending = false; break;
            case 'F': _y = Math.Max(0, _y - n); _x = 0; _wrapPending = false; break;
            case 'G': case '`': _x = Math.Clamp(n - 1, 0, Cols - 1); _wrapPending = false; break;
            case 'd': _y = Math.Clamp(n - 1, 0, Rows - 1); _wrapPending = false; break;
            case 'H': case 'f':
                // Positions are 1-based and not relative to the scroll region: CSI 5;10 H puts the
                // cursor at row 4, column 9.
                _y = Math.Clamp(P(0, 1) - 1, 0, Rows - 1);
                _x = Math.Clamp(P(1, 1) - 1, 0, Cols - 1);
                _wrapPending = false;
                break;
            // Reads ps[0] directly, so a missing parameter means 0 here, not 1.
            case 'J': EraseDisplay(ps.Length > 0 ? ps[0] : 0); break;
            case 'K': EraseLine(ps.Length > 0 ? ps[0] : 0); break;
            // Insert and delete lines act only with the cursor inside the scroll region, shifting
            // rows from the cursor down to the bottom margin.
            case 'L': if (_y >= _top && _y <= _bottom) ScrollDown(_y, _bottom, n); break;
            case 'M': if (_y >= _top && _y <= _bottom) ScrollUp(_y, _bottom, n); break;
            case 'P': DeleteChars(n); break;
            // Blanks n cells from the cursor without moving it.
            case 'X': Fill(Grid[_y], _x, Math.Min(Cols, _x + n)); break;
            case 'S': ScrollUp(_top, _bottom, n); break;
            // With more than one parameter CSI T is left alone.
            case 'T': if (ps.Length <= 1) ScrollDown(_top, _bottom, n); break;
            // Capped at the screen's cell count, so a huge repeat count can't loop for long.
            case 'b': for (var i = 0; i < Math.Min(n, Cols * Rows); i++) Print(_lastChar); break;
            case 'r':
                // Defaults to the whole screen; a region whose top is not above its bottom, or
                // whose bottom is off screen, also resets it. On 24 rows, CSI 2;20 r sets rows
                // 1–19. Either way the cursor goes home.
                var top = P(0, 1) - 1;
                var bottom = P(1, Rows) - 1;
                if (top < bottom && bottom < Rows) { _top = top; _bottom = bottom; }
                else { _top = 0; _bottom = Rows - 1; }
                _x = 0; _y = 0; _wrapPending = false;
                break;
            case 's': _saved = (_x, _y); break;
            case 'u': (_x, _y) = Clamp(_saved); _wrapPending = false; break;
            // Of the ANSI modes only insert mode (4) is tracked.
            case 'h': case 'l': if (ps.Contains(4)) _insertMode = final == 'h'; break;
            case 'n':
                // Answers with the 1-based cursor position: cursor at row 4, column 9 replies ESC
                // [ 5 ; 10 R.
                if (ps.Length > 0 && ps[0] == 6) Reply?.Invoke($"\x1b[{_y + 1};{_x + 1}R");
                else if (ps.Length > 0 && ps[0] == 5) Reply?.Invoke("\x1b[0n");
                break;
            case 'c': if (ps.Length == 0 || ps[0] == 0) Reply?.Invoke("\x1b[?1;2c"); break;
        }
    }

    private void PrivateMode(int mode, bool on)
    {
        switch (mode)
        {
            case 7: _autowrap = on; break;
            // 47 and 1047 switch screens without clearing or saving the cursor; 1049 saves the
            // cursor, enters a cleared alternate screen, and restores the cursor on leaving.
            case 47: case 1047: SwitchScreen(on, false); break;
            case 1049:
                if (on) { _savedMain = (_x, _y); SwitchScreen(true, true); }
                else { SwitchScreen(false, false); (_x, _y) = Clamp(_savedMain); }
                break;
        }
    }

    private void SwitchScreen(bool alt, bool clear)
    {
        // Leaving the alternate screen keeps its contents; only entering with clear starts it
        // blank.
        if (alt && clear) _alt = NewGrid(Cols, Rows);
        _altActive = alt;
        // Each switch resets the scroll region to the whole screen.
        _top = 0;
        _bottom = Rows - 1;
        _wrapPending = false;
    }

    private void LineFeed()
    {
        _wrapPending = false;
        // At the bottom margin the region scrolls; below the region the cursor moves down, but on
        // the last row nothing happens.
        if (_y == _bottom) ScrollUp(_top, _bottom, 1);
        else if (_y < Rows - 1) _y++;
    }

    private void ReverseIndex()
    {
        _wrapPending = false;
        // At the top margin the region scrolls down; elsewhere the cursor moves up, stopping at
        // row 0.
        if (_y == _top) ScrollDown(_top, _bottom, 1);
        else if (_y > 0) _y--;
    }

    private void ScrollUp(int top, int bottom, int n)
    {
        var g = Grid;
        // Scrolling more than the region's height only blanks it once.
        n = Math.Min(n, bottom - top + 1);
        for (var i = 0; i < n; i++)
        {
            // Only the main screen with a region starting at row 0 feeds the scrollback; rows
            // scrolled out of the alternate screen or of a lower region are discarded.
            if (!_altActive && top == 0) PushScrollback(RowText(g[top]));
            for (var r = top; r < bottom; r++) g[r] = g[r + 1];
            g[bottom] = NewRow(Cols);
        }
    }

    private void ScrollDown(int top, int bottom, int n)
    {
        var g = Grid;
        n = Math.Min(n, bottom - top + 1);
        for (var i = 0; i < n; i++)
        {
            for (var r = bottom; r > top; r--) g[r] = g[r - 1];
            g[top] = NewRow(Cols);
        }
    }

    private void PushScrollback(string line)
    {
        _scrollback.Add(line);
        if (_scrollback.Count > MaxScrollback)
        {
            _scrollback.RemoveAt(0);
            _scrollbackDropped++;
        }
    }

    private void EraseDisplay(int mode)
    {
        var g = Grid;
        switch (mode)
        {
            // 0 erases from the cursor to the end, 1 from the start through the cursor, 2 the
            // whole screen, and 3 only the scrollback, counting it as dropped; other modes do
            // nothing.
            case 0:
                Fill(g[_y], _x, Cols);
                for (var r = _y + 1; r < Rows; r++) Fill(g[r], 0, Cols);
                break;
            case 1:
                Fill(g[_y], 0, Math.Min(Cols, _x + 1));
                for (var r = 0; r < _y; r++) Fill(g[r], 0, Cols);
                break;
            case 2:
                for (var r = 0; r < Rows; r++) Fill(g[r], 0, Cols);
                break;
            case 3:
                _scrollbackDropped += _scrollback.Count;
                _scrollback.Clear();
                break;
        }
    }

    private void EraseLine(int mode)
    {
        var row = Grid[_y];
        // Mode 0 erases to the end of the line, 1 through the cursor, anything else the whole
        // line.
        if (mode == 0) Fill(row, _x, Cols);
        else if (mode == 1) Fill(row, 0, Math.Min(Cols, _x + 1));
        else Fill(row, 0, Cols);
    }

    private void InsertChars(int n)
    {
        var row = Grid[_y];
        // The count is capped at the cells from the cursor to the edge; cells pushed past the
        // right edge are lost.
        n = Math.Min(n, Cols - _x);
        Array.Copy(row, _x, row, _x + n, Cols - _x - n);
        Fill(row, _x, _x + n);
    }

    private void DeleteChars(int n)
    {
        var row = Grid[_y];
        n = Math.Min(n, Cols - _x);
        // The rest of the row moves left and the vacated cells at the right edge are blanked.
        Array.Copy(row, _x + n, row, _x, Cols - _x - n);
        Fill(row, Cols - n, Cols);
    }

    private static void Fill(int[] row, int from, int to)
    {
        // Both bounds are clamped to the row, so a range running past either end stops at the
        // edge.
        for (var i = Math.Max(0, from); i < to && i < row.Length; i++) row[i] = Blank;
    }

    /// <summary>
    /// Saved positions may lie off screen after a resize, so they are clamped on restore.
    /// </summary>
    private (int, int) Clamp((int X, int Y) p) => (Math.Clamp(p.X, 0, Cols - 1), Math.Clamp(p.Y, 0, Rows - 1));

    private void Reset()
    {
        _main = NewGrid(Cols, Rows);
        _alt = NewGrid(Cols, Rows);
        _altActive = false;
        _x = _y = _top = 0;
        _bottom = Rows - 1;
        _wrapPending = _insertMode = false;
        _autowrap = true;
    }

    /// <summary>Clears the screens and the scrollback, for a terminal that starts over.</summary>
    public void Clear()
    {
        // Adds clearing the scrollback and ending any sequence in progress to Reset.
        Reset();
        _scrollbackDropped += _scrollback.Count;
        _scrollback.Clear();
        _state = State.Ground;
    }

    public void Resize(int cols, int rows)
    {
        cols = Math.Max(1, cols);
        rows = Math.Max(1, rows);
        if (cols == Cols && rows == Rows) return;
        // Rows that no longer fit above the cursor go to the scrollback, so the cursor stays on screen.
        var lift = Math.Max(0, _y - (rows - 1));
        // E.g. shrinking 24 rows to 10 with the cursor on row 15 lifts 6: rows 0–5 of the main
        // screen go to the scrollback and the cursor lands on row 9.
        for (var i = 0; i < lift; i++) PushScrollback(RowText(_main[i]));
        // Reshape copies rows from the skip onward, cutting or padding each row with blanks to the
        // new width.
        _main = Reshape(_main, cols, rows, _altActive ? 0 : lift);
        _alt = Reshape(_alt, cols, rows, _altActive ? lift : 0);
        _y -= lift;
        Cols = cols;
        Rows = rows;
        // The scroll region resets to the whole new screen.
        _top = 0;
        _bottom = rows - 1;
        _x = Math.Min(_x, cols - 1);
        _y = Math.Clamp(_y, 0, rows - 1);
        _wrapPending = false;
    }

    private static int[][] Reshape(int[][] grid, int cols, int rows, int skip)
    {
        var next = new int[rows][];
        for (var r = 0; r < rows; r++)
        {
            next[r] = NewRow(cols);
            // Rows past the end of the old grid stay blank.
            if (r + skip < grid.Length)
                Array.Copy(grid[r + skip], next[r], Math.Min(cols, grid[r + skip].Length));
        }
        return next;
    }

    private static string RowText(int[] row)
    {
        var sb = new StringBuilder(row.Length);
        foreach (var c in row)
            if (c != WideTail) sb.Append(char.ConvertFromUtf32(c));
        return sb.ToString().TrimEnd();
    }

    /// <summary>The rows on screen, down to the cursor or the last row with text, whichever is lower.</summary>
    private List<string> VisibleRows(out int cursorRow)
    {
        // Blank rows below both the cursor and the last text are dropped: text on rows 0–2 with
        // the cursor on row 3 gives four rows, the last empty.
        var rows = Grid.Select(RowText).ToList();
        var last = rows.FindLastIndex(r => r.Length > 0);
        cursorRow = _y;
        var keep = Math.Max(last, _y) + 1;
        return rows.Take(keep).ToList();
    }

    /// <summary>
    /// The screen as text. <paramref name="n"/> &lt;= 0 gives the visible rows; n &gt; 0 gives
    /// the last n lines of the main screen's scrollback plus the visible rows.
    /// </summary>
    public ScreenSnapshot Snapshot(int n)
    {
        var visible = VisibleRows(out var cursorRow);
        // While the alternate screen is active, the scrollback is left out of snapshots.
        var history = _altActive ? 0 : _scrollback.Count;
        List<string> lines;
        int cursorIndex;
        if (n <= 0)
        {
            lines = visible;
            cursorIndex = cursorRow;
        }
        else
        {
            var all = (_altActive ? Enumerable.Empty<string>() : _scrollback).Concat(visible).ToList();
            // E.g. 100 scrollback lines, 4 visible rows, cursor on row 3 and n=10: 104 lines, 94
            // skipped, the cursor at index 9 and Rowfromtail 0. The index is negative when n cuts
            // off the cursor's row.
            var skip = Math.Max(0, all.Count - n);
            lines = all.Skip(skip).ToList();
            cursorIndex = history + cursorRow - skip;
        }
        return new ScreenSnapshot
        {
            Lines = lines,
            LineCount = history + visible.Count,
            Cursor = new ScreenCursor { Row = cursorIndex, Col = _x, Rowfromtail = lines.Count - 1 - cursorIndex },
        };
    }

    /// <summary>The main screen's text: scrollback then the visible rows (never the alternate screen).</summary>
    public List<string> TailLines(int n)
    {
        var rows = _main.Select(RowText).ToList();
        var last = rows.FindLastIndex(r => r.Length > 0);
        // While the alternate screen is active the cursor belongs to it, so main rows are kept
        // only down to the last one with text.
        var all = _scrollback.Concat(rows.Take(Math.Max(last, _altActive ? -1 : _y) + 1)).ToList();
        // Unlike Snapshot, n <= 0 gives an empty list.
        return n <= 0 ? new List<string>() : all.Skip(Math.Max(0, all.Count - n)).ToList();
    }

    /// <summary>Lines the main screen has shown in all, those dropped from the scrollback included.</summary>
    public long TotalLines
    {
        get
        {
            var rows = _main.Select(RowText).ToList();
            var last = rows.FindLastIndex(r => r.Length > 0);
            // Rows counted as in TailLines, plus every line dropped from the scrollback.
            return _scrollbackDropped + _scrollback.Count + Math.Max(last, _altActive ? -1 : _y) + 1;
        }
    }

    /// <summary>
    /// Combining marks, zero-width spaces, joiners and marks, variation selectors and C1 controls
    /// take no cell.
    /// </summary>
    private static bool IsZeroWidth(int c) =>
        (c >= 0x0300 && c <= 0x036f) || (c >= 0x200b && c <= 0x200f) || (c >= 0xfe00 && c <= 0xfe0f) || (c >= 0x80 && c < 0xa0);

    /// <summary>
    /// Code points in these ranges take two cells; everything else takes one.
    /// </summary>
    private static bool IsWide(int c) =>
        (c >= 0x1100 && c <= 0x115f) || (c >= 0x2e80 && c <= 0xa4cf && c != 0x303f) || (c >= 0xac00 && c <= 0xd7a3)
        || (c >= 0xf900 && c <= 0xfaff) || (c >= 0xfe30 && c <= 0xfe4f) || (c >= 0xff00 && c <= 0xff60)
        || (c >= 0xffe0 && c <= 0xffe6) || (c >= 0x1f300 && c <= 0x1f64f) || (c >= 0x1f900 && c <= 0x1f9ff)
        || (c >= 0x20000 && c <= 0x3fffd);
}
