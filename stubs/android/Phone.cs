// Stand-in for the phone: one window (OpenTK) whose frames draw the page's OpenGLView, a touch
// screen (mouse: click taps, drag pans), the Back key (Escape), the Home button (Home), alerts and
// modal pages printed on stdout, and the main-thread queue, ticker and timers that Xamarin.Forms
// runs on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Input;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ClearBufferMask = OpenTK.Graphics.ES30.ClearBufferMask;
using GL = OpenTK.Graphics.ES30.GL;

namespace Android
{
    public static class Phone
    {
        public const string Storage = "/storage/emulated/0";
        public const int Width = 480, Height = 800;

        internal static readonly PhoneTicker Ticker = new PhoneTicker();
        static readonly Queue<Action> queue = new Queue<Action>();
        static readonly List<Timer> timers = new List<Timer>();
        static readonly object alerts = new object();
        static GameWindow window;
        static bool closed;
        static bool home;
        static global::Android.App.Activity activity;
        static Xamarin.Forms.Application application;
        static Point? press;
        static bool panning;

        /// <summary>Opens the window (once) and starts the activity.</summary>
        public static global::Android.App.Activity Launch(Type activityType)
        {
            if (window == null)
            {
                window = new GameWindow(Width, Height, GraphicsMode.Default, "Android");
                window.MouseDown += (s, e) => Press(e.X, e.Y);
                window.MouseMove += (s, e) => Move(e.X, e.Y);
                window.MouseUp += (s, e) => Release(e.X, e.Y);
                window.KeyDown += (s, e) =>
                {
                    if (e.Key == Key.Escape) Back();
                    if (e.Key == Key.Home) Home();
                };
                window.Closing += (s, e) =>
                {
                    closed = true;
                    if (!home) application?.SendSleep();
                };
                window.Visible = true;
                MessagingCenter.Subscribe<Page, AlertArguments>(alerts, "Xamarin.SendAlert", (page, args) =>
                {
                    Console.WriteLine(args.Title + ": " + args.Message);
                    // An alert is only printed and answered false at once; a phone would show a
                    // dialog and wait for the user.
                    args.SetResult(false);
                });
            }
            // A fresh start: nothing pending, no permission granted yet.
            queue.Clear();
            timers.Clear();
            Xamarin.Essentials.Platform.Granted.Clear();
            activity = (global::Android.App.Activity)Activator.CreateInstance(activityType);
            activity.Create();
            return activity;
        }

        /// <summary>
        /// Frames at 60 a second, as a phone's display draws them, until the activity finishes or
        /// the window is closed.
        /// </summary>
        public static void Run()
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!closed && !activity.IsFinishing)
            {
                clock.Restart();
                Frame();
                TimeSpan rest = TimeSpan.FromSeconds(1.0 / 60) - clock.Elapsed;
                if (rest > TimeSpan.Zero) Thread.Sleep(rest);
            }
            window.Dispose();
        }

        public static void Frame()
        {
            window.ProcessEvents();
            if (closed) return;
            window.MakeCurrent();
            if (home)
            {
                // The phone shows its home screen: none of the app runs.
                GL.ClearColor(0, 0, 0, 1);
                GL.Clear(ClearBufferMask.ColorBufferBit);
                window.SwapBuffers();
                return;
            }
            // The count is taken first, so actions posted while the queue runs wait for the next
            // frame.
            for (int n = queue.Count; n > 0; n--)
            {
                queue.Dequeue()();
            }
            foreach (Timer t in timers.ToArray())
            {
                // Due moves on by one interval from its last value, so a timer that fell behind
                // fires once per frame until it catches up; Xamarin.Forms on Android instead
                // schedules the next run one interval after the callback.
                if (DateTime.Now < t.Due) continue;
                t.Due += t.Interval;
                if (!t.Callback()) timers.Remove(t);
            }
            Ticker.Pump();
            var view = application?.MainPage == null ? null : Descendants(application.MainPage).OfType<OpenGLView>().FirstOrDefault();
            if (view?.OnDisplay != null && view.Width > 0 && view.Height > 0)
            {
                Rectangle r = Bounds(view);
                GL.Viewport((int)r.X, Height - (int)(r.Y + r.Height), (int)r.Width, (int)r.Height);
                view.OnDisplay(r);
            }
            window.SwapBuffers();
        }

        internal static void Post(Action action) => queue.Enqueue(action);

        internal static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            timers.Add(new Timer { Due = DateTime.Now + interval, Interval = interval, Callback = callback });
        }

        /// <summary>Shows the app's page; again whenever the app's MainPage is replaced.</summary>
        internal static void Show(Xamarin.Forms.Application app)
        {
            application = app;
            app.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(app.MainPage)) ShowPage(app.MainPage);
            };
            app.ModalPushed += (s, e) =>
            {
                ShowPage(e.Modal);
                foreach (WebView web in Descendants(e.Modal).OfType<WebView>())
                {
                    string url = (web.Source as UrlWebViewSource)?.Url;
                    Console.WriteLine(url);
                    const string assets = "file:///android_asset/";
                    if (url != null && url.StartsWith(assets))
                    {
                        // The asset page is printed as text rather than rendered, as a phone's
                        // WebView would.
                        Console.WriteLine(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", url.Substring(assets.Length))));
                    }
                }
            };
            ShowPage(app.MainPage);
        }

        static void ShowPage(Page page)
        {
            foreach (VisualElement v in Descendants(page).OfType<VisualElement>())
            {
                ((IVisualElementController)v).IsPlatformEnabled = true;
            }
            page.Layout(new Rectangle(0, 0, Width, Height));
            page.SendAppearing();
        }

        static IEnumerable<Element> Descendants(Element e)
        {
            yield return e;
            foreach (Element child in ((IElementController)e).LogicalChildren)
            {
                foreach (Element d in Descendants(child)) yield return d;
            }
        }

        /// <summary>The element's rectangle in the window, its translation included.</summary>
        static Rectangle Bounds(VisualElement v)
        {
            double x = 0, y = 0;
            for (Element e = v; e is VisualElement ve; e = e.Parent)
            {
                x += ve.X + ve.TranslationX;
                y += ve.Y + ve.TranslationY;
            }
            return new Rectangle(x, y, v.Width, v.Height);
        }

        static bool Shown(VisualElement v)
        {
            for (Element e = v; e is VisualElement ve; e = e.Parent)
            {
                if (!ve.IsVisible) return false;
            }
            return true;
        }

        static Page TopPage()
        {
            var modals = application.MainPage.Navigation.ModalStack;
            return modals.Count > 0 ? modals[modals.Count - 1] : application.MainPage;
        }

        static OpenGLView GLViewAt(double x, double y)
        {
            var view = Descendants(TopPage()).OfType<OpenGLView>().FirstOrDefault();
            return view != null && Bounds(view).Contains(x, y) ? view : null;
        }

        public static void Press(double x, double y)
        {
            press = new Point(x, y);
            panning = false;
        }

        public static void Move(double x, double y)
        {
            if (press == null) return;
            var view = GLViewAt(press.Value.X, press.Value.Y);
            if (view == null) return;
            double dx = x - press.Value.X, dy = y - press.Value.Y;
            // A drag becomes a pan only once the press has moved 5 pixels in all, counting x and y
            // together: for example, 3 across and 2 down starts it.
            if (!panning && Math.Abs(dx) + Math.Abs(dy) < 5) return;
            foreach (var pan in view.GestureRecognizers.OfType<PanGestureRecognizer>())
            {
                if (!panning) pan.SendPanStarted(view, 1);
                pan.SendPan(view, dx, dy, 1);
            }
            panning = true;
        }

        /// <summary>Ends a drag, or taps: the topmost shown button there, else the GL view.</summary>
        public static void Release(double x, double y)
        {
            if (press == null) return;
            Point at = press.Value;
            press = null;
            if (panning)
            {
                var view = GLViewAt(at.X, at.Y);
                foreach (var pan in view.GestureRecognizers.OfType<PanGestureRecognizer>())
                {
                    pan.SendPanCompleted(view, 1);
                }
                panning = false;
                return;
            }
            var button = Descendants(TopPage()).OfType<Button>().LastOrDefault(b => Shown(b) && Bounds(b).Contains(x, y));
            if (button != null)
            {
                button.SendClicked();
                return;
            }
            var gl = GLViewAt(x, y);
            foreach (var tap in gl?.GestureRecognizers.OfType<TapGestureRecognizer>() ?? Enumerable.Empty<TapGestureRecognizer>())
            {
                tap.SendTapped(gl);
            }
        }

        /// <summary>The Back key: pops a modal page, else the page's handler; unhandled, it finishes.</summary>
        public static void Back()
        {
            var navigation = application.MainPage.Navigation;
            if (navigation.ModalStack.Count > 0)
            {
                navigation.PopModalAsync();
            }
            else if (!application.MainPage.SendBackButtonPressed())
            {
                activity.Finish();
            }
        }

        /// <summary>The Home button: the app goes to sleep; again, it resumes.</summary>
        static void Home()
        {
            home = !home;
            if (home)
            {
                application.SendSleep();
            }
            else
            {
                application.SendResume();
            }
        }

        class Timer
        {
            public DateTime Due;
            public TimeSpan Interval;
            public Func<bool> Callback;
        }

        internal class PhoneTicker : Ticker
        {
            bool enabled;

            protected override void EnableTimer() => enabled = true;

            protected override void DisableTimer() => enabled = false;

            internal void Pump()
            {
                if (enabled) SendSignals();
            }
        }
    }
}
