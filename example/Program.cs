/*
 * Walks through one editing session from the command line. The project file is opened if present
 * or else created, and a mouse stroke is captured and stored. An erase event is then added, both
 * edits get undo and redo actions, and the visible runs are printed. Next the history is stepped
 * back and forward, the charset grid is searched, and the file is reopened to read back counts.
 * Exit code 2 means no path was given, 1 means an exception was caught in the try, and 0 means
 * success.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using MAKIMOJI.Core.Editing;
using MAKIMOJI.Core.Models;
using MAKIMOJI.Core.Services;
using MAKIMOJI.Ink;
using MAKIMOJI.Persistence.Sqlite;

namespace MAKIMOJI.Example;

/// <summary>
/// Does the editor's part once: draws, erases, undoes and redoes one glyph, searches the grid and
/// reopens the project.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: MAKIMOJI.Example.exe PATH.mkmj [CHARACTER]");
            return 2;
        }
        string path = args[0];
        string character = args.Length > 1 ? args[1] : "あ";
        // ConvertToUtf32 reads a whole surrogate pair, so a character such as U+20B9F gives one
        // codepoint.
        int codepoint = char.ConvertToUtf32(character, 0);
        try
        {
            // The session has to be disposed before the reopen below, because an open project
            // cannot be opened again until then.
            using (ProjectSession session = File.Exists(path) ? ProjectRepository.Open(path) : ProjectRepository.CreateNew(path, "Example"))
            {
                var history = new UndoRedoHistory();
                // Per the canvas tests this gives scale 0.6 and origin (100, 0), so pixel x maps
                // to (x - 100) / 0.6. The points at pixels 200..470 land at 166.7..616.7, 50 units
                // apart, at y 500.
                var transform = CanvasTransform.Create(800, 600);
                var buffer = new StrokeCaptureBuffer();
                buffer.Begin(codepoint, InkDeviceKind.Mouse, (float)session.ProjectInfo.DefaultBrushWidth, session.ProjectInfo.PressureEnabled);
                // A horizontal line of mouse pixels, 30 apart, across the middle of the canvas.
                for (int x = 200; x <= 470; x += 30) buffer.AddPoint(WpfInputNormalizer.FromMouse(new Point(x, 300), transform, (uint)x));
                InkStroke stroke = buffer.Complete();
                long strokeId = session.AppendStroke(stroke);
                history.Record(() => session.SetStrokeActive(strokeId, false), () => session.SetStrokeActive(strokeId, true));

                // Centres the eraser on point 5 of 10, at x about 416.7. With radius 20, as in the
                // erase tests, the printed runs come out at about 166.7-396.7 and 436.7-616.7.
                var eraser = new EraseEvent { Codepoint = codepoint, EraserRadius = 20, Path = new[] { stroke.OriginalPoints[stroke.OriginalPoints.Count / 2] } };
                long eraseId = session.AppendEraseEvent(eraser);
                history.Record(() => session.SetEraseEventActive(eraseId, false), () => session.SetEraseEventActive(eraseId, true));
                var snapshot = session.LoadGlyphEditorSnapshot(codepoint);
                foreach (InkStroke drawn in snapshot.Strokes)
                {
                    // Erase events whose edit sequence is not above the stroke's are skipped. This
                    // eraser counts because it was appended after the stroke.
                    var runs = PointEraseProcessor.ApplySegments(drawn.OriginalPoints, snapshot.EraseEvents, drawn.EditSequence);
                    Console.WriteLine("stroke " + drawn.Id + " visible runs: " + string.Join(", ",
                        runs.Select(run => string.Format(CultureInfo.InvariantCulture, "{0:0.0}-{1:0.0}", run[0].X, run[run.Count - 1].X))));
                }

                history.Undo(); history.Undo();
                Console.WriteLine("after undo: " + StatusOf(session, codepoint));
                history.Redo(); history.Redo();
                Console.WriteLine("after redo: " + StatusOf(session, codepoint));

                // Entries read like "U+3041". Dropping the two-character prefix leaves hex digits,
                // so "U+4E9C" parses to 0x4E9C.
                var order = CharsetLoader.Load(session.ProjectInfo.CharsetVersion).ManualOrder
                    .Select(entry => int.Parse(entry.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToList();
                var statuses = session.LoadGlyphs().ToDictionary(glyph => glyph.Codepoint, glyph => glyph.Status);
                var found = GlyphGridQuery.Filter(order, statuses, character, GlyphStatus.Completed);
                Console.WriteLine("completed glyphs matching " + character + ": " + string.Join(" ", found.Select(value => "U+" + value.ToString("X4"))));
            }

            using (ProjectSession reopened = ProjectRepository.Open(path))
            {
                Console.WriteLine("reopened \"" + reopened.ProjectInfo.Title + "\": " + reopened.CountGlyphs() + " glyphs, "
                    + reopened.LoadStrokes(codepoint).Count + " strokes of " + character);
            }
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("error: " + exception.GetType().Name + ": " + exception.Message);
            return 1;
        }
    }

    private static GlyphStatus StatusOf(ProjectSession session, int codepoint)
        => session.LoadGlyphs().Single(glyph => glyph.Codepoint == codepoint).Status;
}
