/*
 * Checks UndoRedoHistory through its public calls: undo runs steps newest first and redo replays
 * them in reverse, a new record empties redo, a full history drops its oldest step and refuses
 * capacities below 50, a throwing undo keeps its step, and sync and async steps share one history.
 * Each test builds its own history, so no state passes between tests.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MAKIMOJI.Core.Editing;
using Xunit;

namespace MAKIMOJI.Tests;

public class UndoRedoHistoryTests
{
    [Fact]
    public void UndoThenRedoRunInOrder()
    {
        var log = new List<string>();
        var history = new UndoRedoHistory();
        history.Record(() => log.Add("undo1"), () => log.Add("redo1"));
        history.Record(() => log.Add("undo2"), () => log.Add("redo2"));
        Assert.True(history.Undo());
        Assert.True(history.Undo());
        Assert.False(history.Undo());
        Assert.True(history.Redo());
        Assert.Equal(new[] { "undo2", "undo1", "redo1" }, log);
    }

    [Fact]
    public void NewRecordClearsRedo()
    {
        var history = new UndoRedoHistory();
        history.Record(() => { }, () => { });
        history.Undo();
        history.Record(() => { }, () => { });
        Assert.False(history.CanRedo);
        Assert.False(history.Redo());
    }

    [Fact]
    public void PastCapacityTheOldestStepIsDropped()
    {
        var undone = new List<int>();
        var history = new UndoRedoHistory(50);
        for (int step = 0; step < 51; step++)
        {
            // A for loop has one variable for all iterations, so each lambda needs its own copy;
            // capturing step directly would make every undo add 51.
            int value = step;
            history.Record(() => undone.Add(value), () => { });
        }
        Assert.Equal(50, history.UndoCount);
        while (history.Undo()) { }
        // With 51 records and room for 50, step 0 is dropped; undo runs newest first, so the last
        // value added is 1.
        Assert.Equal(1, undone[undone.Count - 1]);
        Assert.DoesNotContain(0, undone);
    }

    [Fact]
    public void CapacityBelowFiftyIsRefused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new UndoRedoHistory(49));
    }

    [Fact]
    public void UndoThatThrowsLeavesBothStacks()
    {
        var history = new UndoRedoHistory();
        history.Record(() => { }, () => { });
        history.Undo();
        history.Record(() => throw new InvalidOperationException("failed"), () => { });
        Assert.Throws<InvalidOperationException>(() => history.Undo());
        // The throwing step stays on the undo stack, and redo is empty because the second Record
        // cleared it.
        Assert.Equal(1, history.UndoCount);
        Assert.Equal(0, history.RedoCount);
    }

    [Fact]
    public async Task AsyncUndoAndRedoRunBothKindsOfStep()
    {
        var log = new List<string>();
        var history = new UndoRedoHistory();
        history.Record(() => log.Add("sync undo"), () => log.Add("sync redo"));
        history.RecordAsync(
            async () => { await Task.Yield(); log.Add("async undo"); },
            async () => { await Task.Yield(); log.Add("async redo"); });
        Assert.True(await history.UndoAsync());
        Assert.True(await history.UndoAsync());
        Assert.True(await history.RedoAsync());
        Assert.True(await history.RedoAsync());
        // The async step was recorded last, so UndoAsync runs it first, and the async calls also
        // run the sync step.
        Assert.Equal(new[] { "async undo", "sync undo", "sync redo", "async redo" }, log);
        Assert.Equal(2, history.UndoCount);
    }
}
