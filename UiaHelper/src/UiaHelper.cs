/*
 * Serves a line-based JSON protocol: each stdin line names an id and screen coordinates, and each
 * reply line gives the word under that point. Main parses the request and hands it to Lookup,
 * which finds the UI Automation element at the point, takes a text range there and widens it to a
 * whole word. The reply carries the word's text, its non-empty bounding rectangles and a
 * framework/control-type label. Failures come back with ok false and an error code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Web.Script.Serialization;

sealed class Request { public int id { get; set; } public double x { get; set; } public double y { get; set; } }
sealed class RectangleResult { public double left { get; set; } public double top { get; set; } public double width { get; set; } public double height { get; set; } }
/// <summary>
/// On success, text, rectangles and provider are set; on failure, only id, ok and error are set.
/// </summary>
sealed class Response {
  public int id { get; set; } public bool ok { get; set; } public string text { get; set; }
  public List<RectangleResult> rectangles { get; set; } public string provider { get; set; } public string error { get; set; }
}

static class Program {
  [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr value);
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

  static void Main() {
    // Any exception from this call is swallowed, so the loop still runs if it fails.
    try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch {}
    // The false argument keeps UTF-8 output free of a byte order mark that would prefix the first
    // reply.
    Console.InputEncoding = new UTF8Encoding(false);
    Console.OutputEncoding = new UTF8Encoding(false);
    string line;
    while ((line = Console.ReadLine()) != null) {
      // Blank lines get no reply, so replies can be fewer than input lines.
      if (line.Trim().Length == 0) continue;
      Response response;
      try {
        var request = Json.Deserialize<Request>(line);
        response = Lookup(request);
      } catch (Exception ex) {
        // Reports only the exception type name, with the id salvaged separately because the
        // request failed to parse or look up.
        response = new Response { id = ExtractId(line), ok = false, error = ex.GetType().Name };
      }
      Console.WriteLine(Json.Serialize(response));
      // Flushing each reply lets a reader waiting on the pipe receive it at once.
      Console.Out.Flush();
    }
  }

  static Response Lookup(Request request) {
    var point = new Point(request.x, request.y);
    var element = AutomationElement.FromPoint(point);
    if (element == null) return Failure(request.id, "element-not-found");
    object value;
    if (!element.TryGetCurrentPattern(TextPattern.Pattern, out value)) return Failure(request.id, "text-pattern-unsupported");
    var textPattern = (TextPattern)value;
    var range = textPattern.RangeFromPoint(point);
    if (range == null) return Failure(request.id, "range-not-found");
    range.ExpandToEnclosingUnit(TextUnit.Word);
    // Caps the returned text at 256 characters.
    var text = range.GetText(256);
    var rectangles = new List<RectangleResult>();
    foreach (var rect in range.GetBoundingRectangles()) {
      // Zero-area rectangles are dropped, so the list may be empty even on success.
      if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0) continue;
      rectangles.Add(new RectangleResult { left = rect.Left, top = rect.Top, width = rect.Width, height = rect.Height });
    }
    var provider = element.Current.FrameworkId + ":" + element.Current.ControlType.ProgrammaticName;
    return new Response { id = request.id, ok = true, text = text, rectangles = rectangles, provider = provider };
  }

  static Response Failure(int id, string error) { return new Response { id = id, ok = false, error = error }; }
  static int ExtractId(string line) {
    try {
      var value = Json.Deserialize<Dictionary<string, object>>(line);
      object id;
      // A missing id gives 0; a non-numeric one makes Convert throw, which is caught and also
      // gives 0.
      if (value != null && value.TryGetValue("id", out id)) return Convert.ToInt32(id);
    } catch {}
    return 0;
  }
}
