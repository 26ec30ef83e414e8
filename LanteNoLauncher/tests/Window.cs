using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using LanteNo.Launcher.Core;
using LanteNo.Launcher.Core.Tests;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanteNo.Launcher.Tests;

/// <summary>
/// The launcher window on a UI thread of its own, over a release served from memory: the
/// engine is built as Program.cs builds it, and the test drives MainForm by its buttons,
/// pumping the window's messages while it waits.
/// </summary>
internal sealed class Window : IDisposable
{
    public readonly TestRelease Release = new();
    public Engine Engine = null!;
    public MainForm Form = null!;

    // One UI thread for every test: Mono's WinForms posts async continuations to the thread
    // that first made a WindowsFormsSynchronizationContext.
    private static readonly BlockingCollection<Action> Work = [];

    static Window()
    {
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var action in Work.GetConsumingEnumerable())
                action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action<Window> test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                using var window = new Window();
                test(window);
            }
            catch (Exception e)
            {
                failure = e;
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        if (failure != null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Shows a new window, which checks for updates at once.</summary>
    public void Open(bool supportView = false)
    {
        Engine = Release.NewEngine();
        Form = new MainForm(Engine, new FileLog(Path.Combine(Release.Root, "logs")), Release.Exe,
            shellIntegration: false, supportView: supportView);
        Form.Show();
    }

    public void Until(Func<bool> done, string what)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException($"Waited for {what}; the window says \"{Form.StatusText}\" / \"{Form.DetailText}\".");
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    public void UntilReady() => Until(() => Form.StatusText == "Ready to play." && Form.PrimaryEnabled, "Ready to play");

    /// <summary>Waits for engine work started outside the window, pumping its messages.</summary>
    public T Wait<T>(Task<T> task)
    {
        Until(() => task.IsCompleted, "the engine");
        return task.GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        Form?.Dispose();
        Release.Dispose();
    }
}
