// Stand-in for the MAUI platform (window, renderer, touch, screen reader), which cannot run
// here. It starts the app through MauiProgram.CreateMauiApp(), shows the current page as
// numbered text lines and acts on typed commands as a person would:
//   type N text | tap N | toggle N | pick N index | back | wait seconds | quit
// It runs the app on one UI thread and prints what the screen reader is told to announce.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace MauiHost
{
    static class Program
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread uiThread;
        static Window window;
        static IMauiContext context;
        static string lastScreen = "";
        static List<Element> shown = new List<Element>();

        static void Main()
        {
            uiThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            DispatcherProvider.SetCurrent(new UiDispatcher());
            typeof(SemanticScreenReader).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { new ScreenReader() });

            var mauiApp = global::App.MauiProgram.CreateMauiApp();
            context = new MauiContext(mauiApp.Services);
            var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
            app.Handler = new StandInHandler();
            window = (Window)((IApplication)app).CreateWindow(new ActivationState(context));
            window.PropertyChanged += (sender, e) => Attach(window.Page);
            window.ModalPushed += (sender, e) => Attach(e.Modal);
            Show();

            new Thread(() => ReadCommands(app)) { IsBackground = true }.Start();
            // The screen is printed again whenever it changes.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(250);
                    RunOnUi(Show);
                }
            }) { IsBackground = true }.Start();
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                action();
            }
        }

        /// <summary>
        /// Reads the commands from standard input, one a line, and runs each on the UI thread. The end
        /// of the input quits the app.
        /// </summary>
        static void ReadCommands(Application app)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                Console.WriteLine("> " + line.Trim());
                if (words[0] == "wait")
                {
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1])));
                }
                else
                {
                    RunOnUi(() => Act(app, words));
                    Thread.Sleep(300);
                }
            }
            RunOnUi(app.Quit);
        }

        static void RunOnUi(Action action)
        {
            using var done = new ManualResetEventSlim();
            Enqueue(() =>
            {
                try { action(); }
                finally { done.Set(); }
            });
            done.Wait();
        }

        // Work that comes after the app has quit is dropped.
        static void Enqueue(Action action)
        {
            try { queue.Add(action); }
            catch (InvalidOperationException) { }
        }

        static Page TopPage => window.Navigation.ModalStack.LastOrDefault() ?? window.Page;

        static void Act(Application app, string[] words)
        {
            Element element = null;
            if (words.Length > 1 && int.TryParse(words[1], out int number) && number >= 1 && number <= shown.Count)
            {
                element = shown[number - 1];
            }
            var view = element as VisualElement;
            if (view != null && !view.IsEnabled)
            {
                Console.WriteLine("(disabled)");
                return;
            }
            switch (words[0], element)
            {
                case ("type", Entry entry):
                    string text = words.Length > 2 ? words[2] : "";
                    entry.Text = text.Length > entry.MaxLength && entry.MaxLength >= 0 ? text.Substring(0, entry.MaxLength) : text;
                    break;
                case ("tap", Button button):
                    ((IButton)button).Clicked();
                    break;
                case ("toggle", Switch toggle):
                    toggle.IsToggled = !toggle.IsToggled;
                    break;
                case ("pick", Picker picker):
                    picker.SelectedIndex = int.Parse(words[2]);
                    break;
                case ("back", _):
                    Page page = TopPage;
                    if (!page.SendBackButtonPressed() && page == window.Page)
                    {
                        app.Quit();
                    }
                    break;
                case ("quit", _):
                    app.Quit();
                    break;
                default:
                    Console.WriteLine("? commands: type N text, tap N, toggle N, pick N index, back, wait seconds, quit");
                    break;
            }
        }

        /// <summary>
        /// Prints the current page, top modal page first, when it has changed, and gives each
        /// shown element a stand-in handler.
        /// </summary>
        static void Show()
        {
            Page page = TopPage;
            Attach(page);
            shown = new List<Element>();
            var screen = new StringBuilder("== " + (page.Title ?? page.GetType().Name) + "\n");
            Collect(page, screen);
            if (screen.ToString() != lastScreen)
            {
                lastScreen = screen.ToString();
                Console.Write(lastScreen);
            }
        }

        static void Collect(Element element, StringBuilder screen)
        {
            if (element is VisualElement view && !view.IsVisible) return;
            string description = SemanticProperties.GetDescription(element);
            string line = element switch
            {
                Label label => "label: " + label.Text,
                Entry entry => "entry: " + entry.Placeholder + " [" + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text) + "]",
                Button button => "button: " + button.Text,
                Switch toggle => "switch: " + description + (toggle.IsToggled ? " [on]" : " [off]"),
                Picker picker => "picker: " + picker.Title + " (" + string.Join(", ", picker.Items.Select((item, i) => i + " " + item)) + ") [" + picker.SelectedItem + "]",
                _ => null
            };
            if (line != null)
            {
                shown.Add(element);
                if (element is VisualElement visual && !visual.IsEnabled) line += " (disabled)";
                if (!AutomationProperties.GetIsInAccessibleTree(element) ?? false) line += " (hidden from the screen reader)";
                screen.Append(shown.Count + " " + line + "\n");
            }
            foreach (Element child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            {
                Collect(child, screen);
            }
        }

        // A page is given its stand-in handlers as soon as it is shown.
        static void Attach(Element element)
        {
            element.Handler ??= new StandInHandler();
            foreach (Element child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            {
                Attach(child);
            }
        }

        class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state) => Enqueue(() => callback(state));

            public override void Send(SendOrPostCallback callback, object state)
            {
                if (Thread.CurrentThread == uiThread) callback(state);
                else RunOnUi(() => callback(state));
            }
        }

        class UiDispatcher : IDispatcher, IDispatcherProvider
        {
            public bool IsDispatchRequired => Thread.CurrentThread != uiThread;

            public IDispatcher GetForCurrentThread() => this;

            public bool Dispatch(Action action)
            {
                Enqueue(action);
                return true;
            }

            public bool DispatchDelayed(TimeSpan delay, Action action)
            {
                Task.Delay(delay).ContinueWith(t => Enqueue(action));
                return true;
            }

            /// <summary>
            /// This stub throws instead of returning a timer, unlike a MAUI dispatcher, so app code
            /// that creates dispatcher timers fails under this host.
            /// </summary>
            public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
        }

        class ScreenReader : ISemanticScreenReader
        {
            /// <summary>
            /// The stub prints the announced text to the console, where MAUI would hand it to the
            /// platform screen reader to speak.
            /// </summary>
            public void Announce(string text) => Console.WriteLine("(screen reader) " + text);
        }

        /// <summary>
        /// Stand-in handler: accepts every update; the app's Quit ends the host.
        /// </summary>
        class StandInHandler : IViewHandler
        {
            /// <summary>
            /// The stub returns the handler itself here, where a MAUI handler returns the native
            /// control it created.
            /// </summary>
            public object PlatformView => this;
            public IElement VirtualView { get; private set; }
            IView IViewHandler.VirtualView => VirtualView as IView;
            public IMauiContext MauiContext => context;
            public bool HasContainer { get; set; }
            public object ContainerView => null;

            /// <summary>
            /// The stub ignores the given context, and MauiContext always returns the host's shared
            /// one, unlike MAUI handlers, which keep the context they are given.
            /// </summary>
            public void SetMauiContext(IMauiContext mauiContext) { }
            public void SetVirtualView(IElement view) => VirtualView = view;
            /// <summary>
            /// The stub ignores every property change, where a MAUI handler maps it onto the native
            /// control; only the element's own properties, which Show reads, change.
            /// </summary>
            public void UpdateValue(string property) { }
            public void DisconnectHandler() { }
            /// <summary>
            /// The stub reports zero size for every view, unlike MAUI handlers, which measure the
            /// native view, so layout results here carry no real sizes.
            /// </summary>
            public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
            public void PlatformArrange(Rect frame) { }

            public void Invoke(string command, object args)
            {
                (args as RetrievePlatformValueRequest<bool>)?.TrySetResult(true);
                if (command == "Terminate")
                {
                    Console.WriteLine("(app quit)");
                    queue.CompleteAdding();
                }
            }
        }
    }
}
