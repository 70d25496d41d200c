// Stands in for the Mac Catalyst host: UIKit's UIApplication.Main, Foundation's Register attribute and MAUI's
// Apple-only MauiUIApplicationDelegate. It lets the delegate build the MauiApp, creates the application's window
// through the app's own CreateWindow with a MauiContext over the app's services, runs a main-thread dispatcher,
// and, as there is no screen here, prints what the window shows, until the app quits or the process is
// interrupted (Ctrl+C, SIGTERM).
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;

namespace Foundation
{
    /// <summary>Stands in for the attribute that registers a class with the Objective-C runtime.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }
}

namespace UIKit
{
    /// <summary>Stands in for UIApplication: Main creates the delegate and runs the main loop.</summary>
    public class UIApplication : Foundation.NSObject
    {
        public static void Main(string[] args, Type? principalClass, Type? delegateClass)
            => ((Microsoft.Maui.MauiUIApplicationDelegate)Activator.CreateInstance(delegateClass!)!).Run();
    }
}

namespace Microsoft.Maui
{
    /// <summary>Stands in for MAUI's Apple application delegate.</summary>
    public abstract class MauiUIApplicationDelegate : Foundation.NSObject
    {
        protected abstract MauiApp CreateMauiApp();

        internal void Run()
        {
            var loop = new MainLoop();
            SynchronizationContext.SetSynchronizationContext(loop);
            DispatcherProvider.SetCurrent(loop);
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; loop.Quit(); });
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; loop.Quit(); });

            var services = CreateMauiApp().Services;
            var context = new MauiContext(services);
            var application = services.GetRequiredService<IApplication>();
            var handler = new ApplicationHandler(loop);
            handler.SetMauiContext(context);
            application.Handler = handler;
            var window = application.CreateWindow(new ActivationState(context));
            window.Created();
            window.Activated();
            Report((Window)window);
            loop.Run();
            // As on the platform, the window is destroyed when the app quits.
            window.Destroying();
        }

        /// <summary>Prints the window, its page and the texts the page shows, then each text as it changes.</summary>
        private static void Report(Window window)
        {
            Console.WriteLine($"Window \"{window.Title}\" {window.Width}x{window.Height}");
            Console.WriteLine($"Page {window.Page?.GetType().FullName} bound to {window.Page?.BindingContext?.GetType().FullName}");
            foreach (var view in Visible(window.Page))
            {
                if (view is ContentView hosted)
                {
                    Console.WriteLine($"  {view.GetType().Name} shows {hosted.Content?.GetType().Name}");
                    continue;
                }
                if (view is not (Label or Button))
                    continue;
                if (Text(view) is { Length: > 0 } text)
                    Console.WriteLine($"  {view.GetType().Name}: {text}");
                view.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == "Text")
                        Console.WriteLine($"  {view.GetType().Name} now: {Text(view)}");
                };
            }
        }

        private static string? Text(Element view) => view switch { Label l => l.Text, Button b => b.Text, _ => null };

        /// <summary>The visible elements in order; a hosted view (ContentView) is listed but not entered.</summary>
        private static IEnumerable<Element> Visible(Element? element)
        {
            if (element == null || element is VisualElement { IsVisible: false })
                yield break;
            yield return element;
            if (element is ContentView)
                yield break;
            foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
                foreach (var e in Visible(child))
                    yield return e;
        }

        /// <summary>The application's handler: it keeps the MauiContext and ends the main loop when the app quits.</summary>
        private sealed class ApplicationHandler(MainLoop loop) : ElementHandler<IApplication, MainLoop>(
            new PropertyMapper<IApplication, ApplicationHandler>(),
            new CommandMapper<IApplication, ApplicationHandler> { ["Terminate"] = (h, _, _) => h.PlatformView.Quit() })
        {
            protected override MainLoop CreatePlatformElement() => loop;
        }

        /// <summary>The main thread's run loop: its synchronization context, dispatcher and dispatcher provider.</summary>
        internal sealed class MainLoop : SynchronizationContext, IDispatcherProvider, IDispatcher
        {
            private readonly BlockingCollection<Action> _queue = [];
            private readonly Thread _thread = Thread.CurrentThread;

            public bool IsDispatchRequired => Thread.CurrentThread != _thread;

            public void Run()
            {
                foreach (var action in _queue.GetConsumingEnumerable())
                    action();
            }

            public void Quit() => _queue.CompleteAdding();

            public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

            /// <summary>Queues the action; false once the loop has ended.</summary>
            public bool Dispatch(Action action)
            {
                try
                {
                    return _queue.TryAdd(action);
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }

            public bool DispatchDelayed(TimeSpan delay, Action action)
            {
                _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
                return true;
            }

            public IDispatcherTimer CreateTimer() => new Timer(this);

            public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

            public override SynchronizationContext CreateCopy() => this;

            private sealed class Timer(MainLoop loop) : IDispatcherTimer
            {
                private System.Threading.Timer? _timer;

                public TimeSpan Interval { get; set; }
                public bool IsRepeating { get; set; } = true;
                public bool IsRunning => _timer != null;
                public event EventHandler? Tick;

                public void Start()
                {
                    Stop();
                    _timer = new System.Threading.Timer(_ => loop.Dispatch(OnTick), null, Interval,
                        IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
                }

                public void Stop()
                {
                    _timer?.Dispose();
                    _timer = null;
                }

                private void OnTick()
                {
                    if (!IsRunning)
                        return;
                    if (!IsRepeating)
                        Stop();
                    Tick?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
