// Stand-in for Windows UI Automation and the window under the point, which exist only on a Windows
// desktop; it lets the UIA helper run under Mono. The screen shows the text file named by
// UIA_STUB_SCREEN as one document, each character a cell 8 px wide and 16 px high, counted from the
// screen's top-left corner. Every other point on the screen is the desktop, which has no text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Automation.Text;

namespace System.Windows.Automation {
  static class Screen {
    internal const int CellWidth = 8, CellHeight = 16;
    // Without UIA_STUB_SCREEN the document is empty and the whole screen is desktop.
    internal static readonly string[] Lines = Load();
    // The document's text holds its lines joined by newlines.
    internal static readonly string Text = string.Join("\n", Lines);
    // The document is as wide as its longest line.
    internal static readonly int Width = Lines.Length == 0 ? 0 : Lines.Max(line => line.Length);

    static string[] Load() {
      var path = Environment.GetEnvironmentVariable("UIA_STUB_SCREEN");
      return string.IsNullOrEmpty(path) ? new string[0] : File.ReadAllLines(path);
    }

    internal static int LineStart(int line) {
      int start = 0;
      for (int i = 0; i < line; i++) start += Lines[i].Length + 1;
      return start;
    }
  }

  public sealed class ControlType {
    public static readonly ControlType Document = new ControlType("ControlType.Document");
    public static readonly ControlType Pane = new ControlType("ControlType.Pane");
    ControlType(string programmaticName) { ProgrammaticName = programmaticName; }
    public string ProgrammaticName { get; private set; }
  }

  public sealed class AutomationElementInformation {
    public string FrameworkId { get; internal set; }
    public ControlType ControlType { get; internal set; }
  }

  public sealed class AutomationPattern {
  }

  public sealed class AutomationElement {
    static readonly AutomationElement DocumentElement = new AutomationElement(ControlType.Document);
    static readonly AutomationElement Desktop = new AutomationElement(ControlType.Pane);

    AutomationElement(ControlType controlType) {
      Current = new AutomationElementInformation { FrameworkId = "Stub", ControlType = controlType };
    }

    public AutomationElementInformation Current { get; private set; }

    // A point with a negative coordinate is off the screen. The document fills its lines by its
    // longest line; the rest is desktop.
    public static AutomationElement FromPoint(Point pt) {
      if (pt.X < 0 || pt.Y < 0) return null;
      bool inDocument = pt.X < Screen.Width * Screen.CellWidth && pt.Y < Screen.Lines.Length * Screen.CellHeight;
      return inDocument ? DocumentElement : Desktop;
    }

    // Only the document supports TextPattern.
    public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject) {
      patternObject = this == DocumentElement && pattern == TextPattern.Pattern ? new TextPattern() : null;
      return patternObject != null;
    }
  }

  public sealed class TextPattern {
    public static readonly AutomationPattern Pattern = new AutomationPattern();

    // The range holds the character under the point, or the line's last character when the point lies
    // past the end of its line.
    public TextPatternRange RangeFromPoint(Point screenLocation) {
      int line = (int)(screenLocation.Y / Screen.CellHeight);
      int column = Math.Min((int)(screenLocation.X / Screen.CellWidth), Math.Max(Screen.Lines[line].Length - 1, 0));
      int start = Screen.LineStart(line) + column;
      return new TextPatternRange(start, Math.Min(start + 1, Screen.Text.Length));
    }
  }
}

namespace System.Windows.Automation.Text {
  public enum TextUnit { Word }

  public sealed class TextPatternRange {
    int _start, _end;

    internal TextPatternRange(int start, int end) { _start = start; _end = end; }

    static int Kind(char c) { return char.IsLetterOrDigit(c) ? 0 : char.IsWhiteSpace(c) ? 1 : 2; }

    // A word is a run of letters and digits, a run of white space, or one punctuation character.
    public void ExpandToEnclosingUnit(TextUnit unit) {
      var text = Screen.Text;
      if (_start >= text.Length) return;
      int kind = Kind(text[_start]);
      _end = _start + 1;
      if (kind == 2) return;
      while (_end < text.Length && Kind(text[_end]) == kind) _end++;
      while (_start > 0 && Kind(text[_start - 1]) == kind) _start--;
    }

    public string GetText(int maxLength) {
      return Screen.Text.Substring(_start, Math.Min(maxLength, _end - _start));
    }

    // Each line that the range covers gives one rectangle; a newline takes the cell after its line.
    public Rect[] GetBoundingRectangles() {
      var rectangles = new List<Rect>();
      for (int line = 0, lineStart = 0; line < Screen.Lines.Length; line++) {
        int lineEnd = lineStart + Screen.Lines[line].Length + 1;
        int from = Math.Max(_start, lineStart), to = Math.Min(_end, lineEnd);
        if (from < to) {
          rectangles.Add(new Rect((from - lineStart) * Screen.CellWidth, line * Screen.CellHeight,
            (to - from) * Screen.CellWidth, Screen.CellHeight));
        }
        lineStart = lineEnd;
      }
      return rectangles.ToArray();
    }
  }
}
