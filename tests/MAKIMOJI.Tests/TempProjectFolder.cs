using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MAKIMOJI.Core.Models;

namespace MAKIMOJI.Tests;

/// <summary>A temporary folder for the project files of one test, deleted afterwards.</summary>
public abstract class TempProjectFolder : IDisposable
{
    protected TempProjectFolder()
    {
        Folder = Path.Combine(Path.GetTempPath(), "makimoji-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
    }

    protected string Folder { get; }

    protected string ProjectPath(string name = "project.mkmj") => Path.Combine(Folder, name);

    protected static InkStroke MouseStroke(int codepoint) => new InkStroke
    {
        Codepoint = codepoint,
        DeviceKind = InkDeviceKind.Mouse,
        BaseWidth = 26f,
        OriginalPoints = new[] { new InkPoint(100, 500, 1, 0), new InkPoint(600, 500, 1, 10) },
    };

    public void Dispose() => Directory.Delete(Folder, true);

    /// <summary>The caller's part: a context that runs posted work on the test's own thread, which
    /// then owns the project lock, as the editor's UI thread does.</summary>
    protected sealed class PumpingContext : SynchronizationContext
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        public override void Post(SendOrPostCallback callback, object? state) => _queue.Add(() => callback(state));

        public void Run(Func<Task> start)
        {
            var previous = Current;
            SetSynchronizationContext(this);
            try
            {
                var task = start();
                task.ContinueWith(_ => _queue.CompleteAdding(), TaskScheduler.Default);
                foreach (var action in _queue.GetConsumingEnumerable()) action();
                task.GetAwaiter().GetResult();
            }
            finally
            {
                SetSynchronizationContext(previous);
            }
        }
    }
}
