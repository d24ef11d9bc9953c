/*
 * Keeps a capped history of reversible edits on two stacks, each entry holding either sync or
 * async undo and redo delegates. Recording pushes onto the undo stack, empties the redo stack and
 * drops the oldest entries past capacity. Undo and Redo move the top entry across only after its
 * delegate has finished.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MAKIMOJI.Core.Editing;

/// <summary>Stores independent reversible operations for undo and redo.</summary>
public sealed class UndoRedoHistory
{
    private readonly int _capacity;
    private readonly Stack<Operation> _undo = new Stack<Operation>();
    private readonly Stack<Operation> _redo = new Stack<Operation>();

    /// <summary>
    /// Capacity must be at least 50 and caps the undo stack. Undo and Redo only move entries
    /// between the stacks, so both counts together stay within it.
    /// </summary>
    public UndoRedoHistory(int capacity = 50)
    {
        if (capacity < 50) throw new ArgumentOutOfRangeException(nameof(capacity),
            "Undo history capacity must be at least 50.");
        _capacity = capacity;
    }

    public int UndoCount => _undo.Count;
    public int RedoCount => _redo.Count;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void Record(Action undo, Action redo)
    {
        if (undo is null || redo is null) throw new ArgumentNullException(undo is null ? nameof(undo)
            : nameof(redo));
        _undo.Push(new Operation(undo, redo));
        _redo.Clear();
        while (_undo.Count > _capacity) RemoveOldest(_undo);
    }

    public void RecordAsync(Func<Task> undo, Func<Task> redo)
    {
        if (undo is null || redo is null) throw new ArgumentNullException(undo is null ? nameof(undo)
            : nameof(redo));
        _undo.Push(new Operation(undo, redo));
        _redo.Clear();
        while (_undo.Count > _capacity) RemoveOldest(_undo);
    }

    public bool Undo()
    {
        if (_undo.Count == 0) return false;
        // Peek first and pop only after the delegate returns, so an exception leaves the operation
        // on the undo stack and the redo stack unchanged.
        var operation = _undo.Peek();
        operation.Undo();
        _undo.Pop();
        _redo.Push(operation);
        return true;
    }

    public bool Redo()
    {
        if (_redo.Count == 0) return false;
        var operation = _redo.Peek();
        operation.Redo();
        _redo.Pop();
        _undo.Push(operation);
        return true;
    }

    public async Task<bool> UndoAsync()
    {
        if (_undo.Count == 0) return false;
        var operation = _undo.Peek();
        // ConfigureAwait(true) resumes on the captured context, so the stack updates run there
        // once the task completes.
        await operation.UndoAsync().ConfigureAwait(true);
        _undo.Pop(); _redo.Push(operation);
        return true;
    }

    public async Task<bool> RedoAsync()
    {
        if (_redo.Count == 0) return false;
        var operation = _redo.Peek();
        await operation.RedoAsync().ConfigureAwait(true);
        _redo.Pop(); _undo.Push(operation);
        return true;
    }


    private static void RemoveOldest(Stack<Operation> stack)
    {
        // ToArray lists a stack top first, so the oldest entry is last, and pushing the others
        // back from second-to-last down keeps their order. Example: the stack [c top, b, a] gives
        // {c, b, a}, and pushing b then c leaves [c, b].
        var values = stack.ToArray();
        stack.Clear();
        for (int index = values.Length - 2; index >= 0; index--) stack.Push(values[index]);
    }

    /// <summary>
    /// Each instance sets only one delegate pair, and each method checks which one is non-null.
    /// </summary>
    private sealed class Operation
    {
        private readonly Action _undo;
        private readonly Action _redo;
        private readonly Func<Task> _undoAsync;
        private readonly Func<Task> _redoAsync;

        public Operation(Action undo, Action redo) { _undo = undo; _redo = redo; }
        public Operation(Func<Task> undo, Func<Task> redo) { _undoAsync = undo; _redoAsync = redo; }
        public void Undo()
        {
            // An async pair run through the sync path blocks on its task until it completes.
            if (_undo is not null) _undo();
            else _undoAsync().GetAwaiter().GetResult();
        }

        public void Redo()
        {
            if (_redo is not null) _redo();
            else _redoAsync().GetAwaiter().GetResult();
        }

        public Task UndoAsync()
        {
            if (_undoAsync is not null) return _undoAsync();
            _undo();
            return Task.CompletedTask;
        }

        public Task RedoAsync()
        {
            if (_redoAsync is not null) return _redoAsync();
            _redo();
            return Task.CompletedTask;
        }
    }
}
