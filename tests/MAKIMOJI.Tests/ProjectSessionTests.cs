/*
 * Checks editing through a session: stroke numbering and glyph status, refused strokes, erase
 * events, clearing and restoring a glyph, settings and transforms across reopens, and reference
 * font fallback by category. StatusOf reads one glyph's status from the full glyph list.
 */
using System;
using System.IO;
using System.Linq;
using MAKIMOJI.Core.Models;
using MAKIMOJI.Persistence.Sqlite;
using Xunit;

namespace MAKIMOJI.Tests;

public class ProjectSessionTests : TempProjectFolder
{
    private const int A = 0x3042;

    private static GlyphStatus StatusOf(ProjectSession session, int codepoint)
        => session.LoadGlyphs().Single(glyph => glyph.Codepoint == codepoint).Status;

    [Fact]
    public void AppendStrokeNumbersStrokesAndSetsTheStatus()
    {
        new PumpingContext().Run(async () =>
        {
            using var session = ProjectRepository.CreateNew(ProjectPath(), "Title");
            var first = MouseStroke(A);
            // AppendStrokeAsync returns the new id and also writes it to the stroke. It sets
            // StrokeIndex and EditSequence in append order too, here 0 and 1, and sync and async
            // calls mix on one session.
            long firstId = await session.AppendStrokeAsync(first);
            var second = MouseStroke(A);
            session.AppendStroke(second);
            Assert.Equal(firstId, first.Id);
            Assert.Equal(new[] { 0, 1 }, new[] { first.StrokeIndex, second.StrokeIndex });
            Assert.Equal(new long?[] { 0, 1 }, new[] { first.EditSequence, second.EditSequence });

            var snapshot = await session.LoadGlyphEditorSnapshotAsync(A);
            // The first stroke turns the glyph from Missing to Completed.
            Assert.Equal(GlyphStatus.Completed, snapshot.Glyph.Status);
            Assert.Equal(new[] { first.Id, second.Id }, snapshot.Strokes.Select(stroke => stroke.Id));
            Assert.Equal(first.OriginalPoints, snapshot.Strokes[0].OriginalPoints);

            // The status stays Completed while any stroke is active and falls back to Missing when
            // the last one is deactivated. LoadStrokes leaves inactive strokes out unless its flag
            // is true.
            session.SetStrokeActive(second.Id, false);
            Assert.Equal(GlyphStatus.Completed, StatusOf(session, A));
            session.SetStrokeActive(first.Id, false);
            Assert.Equal(GlyphStatus.Missing, StatusOf(session, A));
            Assert.Empty(session.LoadStrokes(A));
            Assert.Equal(2, session.LoadStrokes(A, true).Count);
        });
    }

    [Fact]
    public void AReviewGlyphStaysReviewAfterANewStroke()
    {
        using var session = ProjectRepository.CreateNew(ProjectPath(), "Title");
        // A new stroke does not move a Review glyph to Completed, and status 3 is refused.
        session.SetGlyphStatus(A, GlyphStatus.Review);
        session.AppendStroke(MouseStroke(A));
        Assert.Equal(GlyphStatus.Review, StatusOf(session, A));
        Assert.Throws<ArgumentOutOfRangeException>(() => session.SetGlyphStatus(A, (GlyphStatus)3));
    }

    [Fact]
    public void RefusedStrokesStoreNothing()
    {
        using var session = ProjectRepository.CreateNew(ProjectPath(), "Title");
        // A mouse stroke that claims pressure is refused with ArgumentException, and a codepoint
        // outside the charset, U+0020, with InvalidDataException. Neither failure assigns an Id,
        // stores a stroke or changes the status.
        var withPressure = MouseStroke(A);
        withPressure.HasPressure = true;
        Assert.Throws<ArgumentException>(() => session.AppendStroke(withPressure));
        var outside = MouseStroke(0x20);
        Assert.Throws<InvalidDataException>(() => session.AppendStroke(outside));
        Assert.Equal(0, outside.Id);
        Assert.Empty(session.LoadStrokes(A, true));
        Assert.Empty(session.LoadStrokes(0x20, true));
        Assert.Equal(GlyphStatus.Missing, StatusOf(session, A));
    }

    [Fact]
    public void EraseEventsFollowTheStrokeAndCanBeUndone()
    {
        using var session = ProjectRepository.CreateNew(ProjectPath(), "Title");
        var stroke = MouseStroke(A);
        session.AppendStroke(stroke);
        var erase = new EraseEvent { Codepoint = A, EraserRadius = 20, Path = new[] { new InkPoint(300, 500, 1, 0) } };
        long eraseId = session.AppendEraseEvent(erase);
        // The erase event's sequence is above the stroke's, which lets the eraser cut the stroke
        // when segments are built.
        Assert.True(erase.EditSequence > stroke.EditSequence);
        Assert.Equal(new[] { eraseId }, session.LoadEraseEvents(A).Select(item => item.Id));
        // An erase event leaves the status at Completed.
        Assert.Equal(GlyphStatus.Completed, StatusOf(session, A));

        session.SetEraseEventActive(eraseId, false);
        // LoadEraseEvents includes inactive events when its flag is false, the opposite sense of
        // the flag on LoadStrokes.
        Assert.Empty(session.LoadEraseEvents(A));
        Assert.Single(session.LoadEraseEvents(A, false));
    }

    [Fact]
    public void RestoreClearedGlyphBringsBackWhatWasVisible()
    {
        using var session = ProjectRepository.CreateNew(ProjectPath(), "Title");
        var undone = MouseStroke(A);
        var kept = MouseStroke(A);
        session.AppendStroke(undone);
        session.AppendStroke(kept);
        // The undone stroke is inactive before the clear, so the snapshot holds only the kept one.
        // Restoring brings back that stroke and the Review status, while the undone one stays
        // hidden.
        session.SetStrokeActive(undone.Id, false);
        session.SetGlyphStatus(A, GlyphStatus.Review);

        var snapshot = session.ClearGlyph(A);
        Assert.Empty(session.LoadStrokes(A));
        Assert.Equal(GlyphStatus.Missing, StatusOf(session, A));

        session.RestoreClearedGlyph(snapshot);
        Assert.Equal(new[] { kept.Id }, session.LoadStrokes(A).Select(stroke => stroke.Id));
        Assert.Equal(GlyphStatus.Review, StatusOf(session, A));
    }

    [Fact]
    public void SettingsAndTransformsSurviveAReopenAndBadValuesChangeNothing()
    {
        string path = ProjectPath();
        using (var session = ProjectRepository.CreateNew(path, "Title"))
        {
            session.UpdateTitle("Renamed");
            session.UpdateGlyphTransform(A, 10, -5, 1.5, 60);
            session.UpdateProjectSettings("Meiryo", 0.3, 50, 30, false, "あ\U00020B9F");
        }

        using (var session = ProjectRepository.Open(path))
        {
            var glyph = session.LoadGlyphs().Single(item => item.Codepoint == A);
            Assert.Equal((10d, -5d, 1.5, (int?)60), (glyph.ManualTranslateX, glyph.ManualTranslateY, glyph.ManualScale, glyph.CorrectionOverride));
            var info = session.ProjectInfo;
            Assert.Equal(("Renamed", "Meiryo", 0.3, 50, 30d, false, "あ\U00020B9F"),
                (info.Title, info.ReferenceFont, info.ReferenceOpacity, info.CorrectionStrength, info.DefaultBrushWidth, info.PressureEnabled, info.LastPreviewText));

            // A scale of 5 and an opacity of 0.6 are refused, while 1.5 and 0.3 were stored. The
            // combined update fails on the lone surrogate and writes neither its settings nor its
            // transform, as the values after reopening show.
            Assert.Throws<ArgumentOutOfRangeException>(() => session.UpdateGlyphTransform(A, 0, 0, 5, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => session.UpdateProjectSettings("Meiryo", 0.6, 50, 30, false, ""));
            Assert.Throws<ArgumentException>(() => session.UpdateProjectSettingsAndGlyphTransform("Other", 0.2, 10, 20, true, "\uD842", A, 0, 0, 2, null));
            Assert.Equal((0.3, "あ\U00020B9F"), (session.ProjectInfo.ReferenceOpacity, session.ProjectInfo.LastPreviewText));
        }

        using (var session = ProjectRepository.Open(path))
        {
            Assert.Equal(("Meiryo", "あ\U00020B9F"), (session.ProjectInfo.ReferenceFont, session.ProjectInfo.LastPreviewText));
            Assert.Equal(1.5, session.LoadGlyphs().Single(item => item.Codepoint == A).ManualScale);
        }
    }

    [Fact]
    public void ReferenceFontFallsBackFromTheCategoryToTheProject()
    {
        using var session = ProjectRepository.CreateNew(ProjectPath(), "Title");
        // With no profiles, the project's own reference font, Yu Gothic, is used.
        Assert.Equal("Yu Gothic", session.GetReferenceFontForCategory("japanese"));
        session.UpdateReferenceFontProfile("default", "Default Font");
        session.UpdateReferenceFontProfile("katakana", "Kana Font");
        session.UpdateReferenceFontProfile("latin", "Latin Font");
        // Per the assertions, japanese falls back to the katakana profile, other to latin, and
        // kanji to default. Once set, a profile for the exact category wins.
        Assert.Equal("Kana Font", session.GetReferenceFontForCategory("japanese"));
        Assert.Equal("Latin Font", session.GetReferenceFontForCategory("other"));
        Assert.Equal("Default Font", session.GetReferenceFontForCategory("kanji"));
        session.UpdateReferenceFontProfile("japanese", "Japanese Font");
        Assert.Equal("Japanese Font", session.GetReferenceFontForCategory("japanese"));
        // Four profiles exist: default, katakana, latin and japanese.
        Assert.Equal(4, session.LoadReferenceFontProfiles().Count);
    }
}
