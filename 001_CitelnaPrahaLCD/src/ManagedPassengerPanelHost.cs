/*
 * Hosts a web-rendered passenger panel in a hidden, non-activating WinForms window on its own STA
 * thread and turns its pixels into frames for a shared queue. CreateAsync starts the thread, which
 * builds a UiController, initializes WebView2 with an injected script, navigates to the local
 * server's page and signals readiness before running the message loop. Payload store changes are
 * pushed into the page as script calls, one at a time and coalesced to the newest snapshot, while
 * the page script reports DOM changes and animations back as web messages. A timer on the UI
 * thread combines those signals to decide when to capture the window, and each captured or black
 * frame is published to the queue. Disposal posts Close to the UI thread, waits up to eight
 * seconds for the loop to end, then disposes the server and the queue.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace CitelnaPrahaLCD;

/// <summary>
/// Owns the UI thread, the local server and the frame queue; callers on other threads reach the
/// controller only through Post.
/// </summary>
internal sealed class ManagedPassengerPanelHost : IPassengerPanelHost, IAsyncDisposable
{
    /// <summary>
    /// The same queue instance is disposed at the end of DisposeAsync, after the UI thread has
    /// stopped or the wait for it has given up.
    /// </summary>
    public PanelFrameQueue Frames => frames;

    /// <summary>
    /// Runs in every document before its own scripts and reports over chrome.webview.postMessage:
    /// 'dirty' when the DOM, a canvas or an animation frame changes (coalesced to one per
    /// microtask), 'active' with a millisecond window clamped to 0..20000 during which frames
    /// should come at the animation rate, and 'continuous-start'/'continuous-stop' with a
    /// per-element id for infinite animations. Durations take the largest entry of a list, so
    /// '0.3s, 150ms' gives 0.3 s. The installed flag stops a second run from wrapping
    /// requestAnimationFrame and the canvas methods twice, and cpLcdOmsi starts with valid:false so
    /// the page can read it before any payload arrives.
    /// </summary>
    internal const string InstrumentationScript = """
(() => {
  'use strict';
  if (window.__cpLcdHostInstalled) return;
  window.__cpLcdHostInstalled = true;
  window.cpLcdOmsi = window.cpLcdOmsi || {valid:false,stopIndex:0,stopCount:0,firstMinute:0,clockText:'',destinationDepSeconds:0,remaining:[]};
  const post = value => { try { chrome.webview.postMessage(value); } catch (_) {} };
  const activeFor = milliseconds => post({kind:'active', milliseconds:Math.min(20000, Math.max(0, Math.ceil(milliseconds)))});
  let mutationQueued = false;
  const dirty = () => {
    if (mutationQueued) return;
    mutationQueued = true;
    queueMicrotask(() => { mutationQueued = false; post({kind:'dirty'}); });
  };
  const seconds = value => String(value || '').split(',').reduce((max, part) => {
    part = part.trim();
    const parsed = parseFloat(part);
    if (!Number.isFinite(parsed)) return max;
    return Math.max(max, part.endsWith('ms') ? parsed / 1000 : parsed);
  }, 0);
  const finiteAnimationMs = target => {
    const style = getComputedStyle(target);
    return Math.ceil(1000 * (seconds(style.transitionDuration) + seconds(style.transitionDelay)));
  };
  const ids = new WeakMap();
  let nextId = 1;
  const animationId = target => {
    let id = ids.get(target);
    if (!id) { id = `a${nextId++}`; ids.set(target, id); }
    return id;
  };
  addEventListener('transitionrun', event => {
    activeFor(finiteAnimationMs(event.target) + 100);
  }, true);
  addEventListener('transitionend', dirty, true);
  addEventListener('transitioncancel', dirty, true);
  addEventListener('animationstart', event => {
    const style = getComputedStyle(event.target);
    const iterations = String(style.animationIterationCount || '1').split(',');
    if (iterations.some(value => value.trim() === 'infinite')) {
      post({kind:'continuous-start', id:animationId(event.target)});
    } else {
      const duration = seconds(style.animationDuration);
      const delay = seconds(style.animationDelay);
      const count = Math.max(1, ...iterations.map(value => Number.parseFloat(value) || 1));
      activeFor(1000 * (delay + duration * count) + 100);
    }
  }, true);
  const animationStopped = event => {
    post({kind:'continuous-stop', id:animationId(event.target)});
    dirty();
  };
  addEventListener('animationend', animationStopped, true);
  addEventListener('animationcancel', animationStopped, true);
  // Chromium may defer requestAnimationFrame in an offscreen composition
  // WebView until the compositor is asked for a frame. A short bounded
  // warm-up lets the original frontend start its transition; the exact
  // transition/animation events above then extend the active cadence.
  const nativeRequestAnimationFrame = window.requestAnimationFrame.bind(window);
  window.requestAnimationFrame = callback => {
    activeFor(250);
    return nativeRequestAnimationFrame(timestamp => {
      dirty();
      return callback(timestamp);
    });
  };
  const trackExistingAnimations = () => {
    if (typeof document.getAnimations !== 'function') return;
    for (const animation of document.getAnimations()) {
      const effect = animation.effect;
      const target = effect && effect.target;
      if (!target || animation.playState === 'finished' || animation.playState === 'idle') continue;
      const timing = effect.getComputedTiming ? effect.getComputedTiming() : null;
      if (timing && timing.iterations === Infinity) {
        post({kind:'continuous-start', id:animationId(target)});
      } else if (timing && Number.isFinite(timing.endTime)) {
        activeFor(Math.max(0, timing.endTime - (animation.currentTime || 0)) + 100);
      }
    }
  };
  const installObserver = () => {
    new MutationObserver(dirty).observe(document.documentElement, {
      attributes:true, childList:true, characterData:true, subtree:true
    });
    dirty();
    queueMicrotask(trackExistingAnimations);
  };
  if (document.documentElement) installObserver();
  else addEventListener('DOMContentLoaded', installObserver, {once:true});
  if (window.CanvasRenderingContext2D) {
    for (const name of ['clearRect','drawImage','fill','fillRect','fillText','putImageData','stroke','strokeRect','strokeText']) {
      const original = CanvasRenderingContext2D.prototype[name];
      if (typeof original !== 'function') continue;
      CanvasRenderingContext2D.prototype[name] = function(...args) {
        const result = original.apply(this, args);
        dirty();
        return result;
      };
    }
  }
})();
""";

    private readonly PanelFrameQueue frames = new();
    /// <summary>
    /// Completed by the UI thread once the controller is initialized, or faulted if setup throws;
    /// RunContinuationsAsynchronously keeps CreateAsync's continuation from running inline on the
    /// UI thread before Application.Run starts.
    /// </summary>
    private readonly TaskCompletionSource<UiController> ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly PanelPayloadStore payloadStore;
    private readonly LocalPanelServer server;
    /// <summary>
    /// Completed in the UI thread's finally, whether startup failed or the message loop ended;
    /// DisposeAsync waits on it.
    /// </summary>
    private readonly TaskCompletionSource stopped =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Thread uiThread;
    /// <summary>
    /// Written once in CreateAsync from the ready task and read with Volatile.Read from any thread;
    /// stays null if startup failed or was cancelled, in which case RequestFrame and DisposeAsync
    /// post nothing.
    /// </summary>
    private UiController? controller;
    /// <summary>
    /// 0 until DisposeAsync first runs; the Interlocked.Exchange there makes any later call a
    /// no-op.
    /// </summary>
    private int disposed;

    private ManagedPassengerPanelHost(
        PanelPayloadStore payloadStore,
        string contentRoot)
    {
        this.payloadStore = payloadStore ?? throw new ArgumentNullException(nameof(payloadStore));
        server = new LocalPanelServer(contentRoot, payloadStore);
        // A background thread does not keep the process alive; the STA apartment is needed by
        // WinForms and WebView2 and has to be set before Start.
        uiThread = new Thread(UiThreadMain)
        {
            IsBackground = true,
            Name = "Čitelná Praha panel",
            Priority = ThreadPriority.BelowNormal
        };
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.Start();
    }

    /// <summary>
    /// Waits for the UI thread to report readiness; on cancellation or a startup exception the
    /// partly built host is disposed, which releases the server and the queue, and the exception is
    /// rethrown.
    /// </summary>
    public static async Task<ManagedPassengerPanelHost> CreateAsync(
        PanelPayloadStore payloadStore,
        string contentRoot,
        CancellationToken cancellationToken)
    {
        var host = new ManagedPassengerPanelHost(payloadStore, contentRoot);
        try
        {
            host.controller = await host.ready.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            return host;
        }
        catch
        {
            await host.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Callable from any thread: before the controller exists nothing happens, otherwise the
    /// forced-frame request is marshalled to the UI thread.
    /// </summary>
    public void RequestFrame()
    {
        var currentController = Volatile.Read(ref controller);
        currentController?.Post(currentController.RequestForcedFrame);
    }

    /// <summary>
    /// Body of the STA thread: DPI awareness and WinForms defaults are set before any window is
    /// created, then the controller is built and initialized on this thread, readiness is
    /// signalled, and Application.Run blocks until the form closes.
    /// </summary>
    private void UiThreadMain()
    {
        try
        {
            SetThreadDpiAwarenessContext(new IntPtr(-4));
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The using disposes the controller after the message loop returns or when
            // initialization throws.
            using var controller = new UiController(payloadStore, server, frames);
            controller.InitializeAsync().GetAwaiter().GetResult();
            ready.TrySetResult(controller);
            Application.Run(controller.Form);
        }
        catch (Exception exception)
        {
            // After readiness was signalled this has no effect, since the task is already
            // complete; before it, the exception faults CreateAsync.
            ready.TrySetException(exception);
        }
        finally
        {
            stopped.TrySetResult();
        }
    }

    /// <summary>
    /// Asks the UI thread to close the form, which ends Application.Run and lets the using in
    /// UiThreadMain dispose the controller, waits up to eight seconds for that, then disposes the
    /// server and the frame queue whether or not the wait timed out.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            var currentController = Volatile.Read(ref controller);
            currentController?.Post(currentController.Close);
            try
            {
                await stopped.Task.WaitAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(false);
            }
            catch
            {
                // The controller is being closed through its STA and any hung
                // WebView renderer remains isolated in its own process.
            }
            // This order keeps the server and the queue alive for as long as the controller may
            // still be serving or publishing.
            await server.DisposeAsync().ConfigureAwait(false);
            await frames.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sets the DPI awareness context of the calling thread; the returned previous context is
    /// ignored.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);

    /// <summary>
    /// Owns the form, the WebView, the capture backends and all scheduling state; its fields are
    /// touched from WebView events, the WinForms timer and actions marshalled through Post, so the
    /// plain booleans are used without locks, and only disposed is read across threads.
    /// </summary>
    private sealed class UiController : IDisposable
    {
        /// <summary>
        /// Stopwatch.Frequency / 25 ticks is 40 ms, that is 25 captures per second while a finite
        /// animation runs.
        /// </summary>
        private static readonly long FiniteAnimationFrameIntervalTicks = Stopwatch.Frequency / 25;
        /// <summary>
        /// Also 40 ms, used while an infinite animation is running and no finite window is open.
        /// </summary>
        private static readonly long ContinuousAnimationFrameIntervalTicks = Stopwatch.Frequency / 25;
        /// <summary>
        /// Twenty seconds in Stopwatch ticks, capping a single 'active' message to the same bound
        /// the script uses.
        /// </summary>
        private static readonly long MaximumFiniteAnimationTicks = Stopwatch.Frequency * 20;
        private readonly PanelPayloadStore payloadStore;
        private readonly LocalPanelServer server;
        private readonly PanelFrameQueue frames;
        private readonly WebView2 webView;
        private readonly System.Windows.Forms.Timer scheduler;
        /// <summary>
        /// Ids of elements running infinite animations; while the set is non-empty, the scheduler
        /// keeps capturing at the continuous rate.
        /// </summary>
        private readonly HashSet<string> continuousAnimations = new(StringComparer.Ordinal);
        private IPanelCaptureBackend? primaryCapture;
        private IPanelCaptureBackend? fallbackCapture;
        /// <summary>
        /// Set after three consecutive primary failures and never cleared, so all later captures go
        /// straight to the fallback backend.
        /// </summary>
        private bool useFallback;
        private bool navigationReady;
        private bool captureInProgress;
        /// <summary>
        /// Mirrors the latest applied payload's Powered flag; while false, the scheduler and web
        /// messages are ignored and only black frames are published.
        /// </summary>
        private bool powered;
        private bool suspended;
        /// <summary>
        /// True once a black frame was published for the current off period, so repeated off
        /// payloads do not publish more; cleared when a powered payload is applied.
        /// </summary>
        private bool blackPublished;
        /// <summary>
        /// dirty means the page may have changed since the last capture and forceCapture asks for a
        /// capture; either one makes the next tick capture regardless of the rate, and both start
        /// true so the first tick after navigation captures.
        /// </summary>
        private bool dirty = true;
        private bool forceCapture = true;
        /// <summary>
        /// Stopwatch timestamp until which the finite animation rate applies; only extended by
        /// 'active' messages and reset to 0 on power off or renderer failure.
        /// </summary>
        private long activeUntil;
        private long lastCaptureRequest;
        private long frameSequence;
        /// <summary>
        /// Revision of the last payload pushed to the page; starts at -1 before any payload has
        /// been applied.
        /// </summary>
        private long appliedRevision = -1;
        private int primaryFailures;
        /// <summary>
        /// Coalescing state: Running guards the single drain loop, Pending records that a newer
        /// snapshot exists, and Force accumulates any forced request until the loop takes it.
        /// </summary>
        private bool payloadApplyRunning;
        private bool payloadApplyPending;
        private bool payloadApplyForce;
        private int disposed;

        public PanelHostForm Form { get; }

        public UiController(
            PanelPayloadStore payloadStore,
            LocalPanelServer server,
            PanelFrameQueue frames)
        {
            this.payloadStore = payloadStore;
            this.server = server;
            this.frames = frames;
            // Borderless, nearly transparent, kept out of the taskbar and placed far off-screen at
            // 1000x660, so the page can be rendered and captured without being seen or taking
            // focus.
            Form = new PanelHostForm
            {
                AutoScaleMode = AutoScaleMode.None,
                BackColor = Color.FromArgb(53, 53, 53),
                ClientSize = new Size(1000, 660),
                FormBorderStyle = FormBorderStyle.None,
                Location = new Point(-32000, -32000),
                MaximizeBox = false,
                MinimizeBox = false,
                Opacity = 0.01,
                ShowIcon = false,
                ShowInTaskbar = false,
                SizeGripStyle = SizeGripStyle.Hide,
                StartPosition = FormStartPosition.Manual,
                Text = "Čitelná Praha LCD",
                TopMost = false
            };
            // Same background colour as the form, so areas the page does not paint match the
            // surrounding surface.
            webView = new WebView2
            {
                AllowExternalDrop = false,
                BackColor = Color.FromArgb(53, 53, 53),
                DefaultBackgroundColor = Color.FromArgb(53, 53, 53),
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Size = new Size(1000, 660),
                TabStop = false,
                ZoomFactor = 1
            };
            Form.Controls.Add(webView);
            // A WinForms timer ticks on the UI thread; the 50 ms interval is the idle rate and
            // SchedulerOnTick shortens it to 8 ms while animations are active.
            scheduler = new System.Windows.Forms.Timer { Interval = 50 };
            scheduler.Tick += SchedulerOnTick;
        }

        /// <summary>
        /// Order matters: the form and WebView handles exist and the form is shown before WebView2
        /// starts; the script is registered before navigation so it runs in the first document;
        /// handlers and capture backends are in place before Navigate, so the first
        /// NavigationCompleted and messages are handled. Powered is read once here and later kept
        /// current by payload applies.
        /// </summary>
        public async Task InitializeAsync()
        {
            Form.CreateControl();
            webView.CreateControl();
            Form.Show();
            Form.Update();
            // Per-user WebView2 data folder under local application data, created if missing.
            string profile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RalmeTo",
                "WebView2",
                "CitelnaPrahaLCD");
            Directory.CreateDirectory(profile);
            // Browser switches turning off component updates, sync, the first-run flow and
            // extensions.
            var options = new CoreWebView2EnvironmentOptions(
                "--disable-component-update --disable-sync --no-first-run --disable-extensions");
            var environment = await CoreWebView2Environment
                .CreateAsync(null, profile, options)
                .ConfigureAwait(true);
            await webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
            CoreWebView2 core = webView.CoreWebView2
                ?? throw new InvalidOperationException("WebView2 was not initialized.");
            // Browser UI and input features are turned off; web messaging stays on because the
            // injected script reports through it.
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsBuiltInErrorPageEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsPinchZoomEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsSwipeNavigationEnabled = false;
            core.Settings.IsWebMessageEnabled = true;
            core.Settings.IsZoomControlEnabled = false;
            await core.AddScriptToExecuteOnDocumentCreatedAsync(InstrumentationScript)
                .ConfigureAwait(true);
            core.WebMessageReceived += CoreOnWebMessageReceived;
            core.ProcessFailed += CoreOnProcessFailed;
            webView.NavigationCompleted += WebViewOnNavigationCompleted;
            // Capture from the form's own window handle is tried first, with the WebView preview
            // capture as fallback.
            primaryCapture = new PrintWindowPanelCapture(Form.Handle);
            fallbackCapture = new WebViewPreviewPanelCapture(webView);
            payloadStore.Changed += PayloadStoreOnChanged;
            powered = payloadStore.Current.Powered;
            core.Navigate(server.PanelUri.AbsoluteUri);
            scheduler.Start();
        }

        /// <summary>
        /// Runs an action on the UI thread: queued with BeginInvoke from other threads, run inline
        /// when already there, and dropped after disposal; an InvalidOperationException raised
        /// while the form is going away is swallowed, any other propagates.
        /// </summary>
        public void Post(Action action)
        {
            if (Volatile.Read(ref disposed) != 0 || Form.IsDisposed)
            {
                return;
            }

            try
            {
                if (Form.InvokeRequired)
                {
                    Form.BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch (InvalidOperationException) when (Form.IsDisposed || Form.Disposing)
            {
                // Shutdown closed the panel surface while the action was queued.
            }
        }

        /// <summary>
        /// Runs on the UI thread through Post. While off, a black frame is published on every call,
        /// even if one was already published; while on, the next tick captures and a suspended
        /// WebView is resumed.
        /// </summary>
        public void RequestForcedFrame()
        {
            if (Volatile.Read(ref disposed) != 0)
            {
                return;
            }

            // While the panel is switched off, publish a black frame at once.
            if (!powered)
            {
                // All frames draw their sequence from the one frameSequence counter, so published
                // frames carry increasing numbers.
                frames.PublishLatest(PanelFrame.Rent(Interlocked.Increment(ref frameSequence), true, true));
                blackPublished = true;
                return;
            }

            dirty = true;
            forceCapture = true;
            if (powered && suspended)
            {
                Resume();
            }
        }

        /// <summary>
        /// Only a successful navigation enables capture. The capture layout is applied first, then
        /// a forced payload apply is queued so the new document gets current data even when the
        /// revision is unchanged, and a fonts-ready message asks for another capture once web fonts
        /// have loaded.
        /// </summary>
        private async void WebViewOnNavigationCompleted(
            object? sender,
            CoreWebView2NavigationCompletedEventArgs args)
        {
            if (!args.IsSuccess || Volatile.Read(ref disposed) != 0)
            {
                return;
            }

            try
            {
                navigationReady = true;
                await ApplyCaptureLayoutAsync().ConfigureAwait(true);
                QueuePayloadApply(force: true);
                await webView.CoreWebView2.ExecuteScriptAsync(
                    "document.fonts ? document.fonts.ready.then(()=>chrome.webview.postMessage({kind:'dirty'})) : 0;")
                    .ConfigureAwait(true);
                dirty = true;
                forceCapture = true;
            }
            catch when (Volatile.Read(ref disposed) != 0)
            {
            }
        }

        /// <summary>
        /// Lays the page out at 1760x1163 CSS pixels and zooms the body to 56.818182%, so 1760 px
        /// becomes about 1000 px and 1163 px about 661 px, fitting the 1000x660 view; a
        /// .mainContainer element, if present, is scaled vertically by the given factor from its
        /// top-left corner, and scrolling is disabled and reset to the origin.
        /// </summary>
        private async Task ApplyCaptureLayoutAsync()
        {
            if (webView.CoreWebView2 is not null)
            {
                await webView.CoreWebView2.ExecuteScriptAsync(@"document.documentElement.style.overflow='hidden';document.documentElement.style.width='1760px';document.documentElement.style.height='1163px';document.body.style.overflow='hidden';document.body.style.margin='0';document.body.style.zoom='56.818182%';document.body.style.width='1760px';document.body.style.height='1163px';const lcd=document.querySelector('.mainContainer');if(lcd){lcd.style.transformOrigin='0 0';lcd.style.transform='scaleY(1.075556)';}window.scrollTo(0,0);")
                    .ConfigureAwait(true);
            }
        }

        /// <summary>
        /// The store may raise this on any thread; Post moves the work to the UI thread, where the
        /// coalescing fields live.
        /// </summary>
        private void PayloadStoreOnChanged(object? sender, EventArgs e)
        {
            // Rapid OMSI telemetry must not overlap ExecuteScriptAsync calls.
            // Coalescing to the newest snapshot gives deterministic latency
            // while retaining the original bridge's final state.
            Post(() => QueuePayloadApply(force: false));
        }

        /// <summary>
        /// Records the request and starts a drain loop only when none is running; a running loop
        /// sees the flag on its next pass. Example: three changes during one script call leave
        /// Pending set once, so only the newest payload is applied next.
        /// </summary>
        private void QueuePayloadApply(bool force)
        {
            payloadApplyPending = true;
            payloadApplyForce |= force;
            if (!payloadApplyRunning)
            {
                _ = DrainPayloadUpdatesAsync();
            }
        }

        /// <summary>
        /// Applies one payload at a time; each pass clears the flags before awaiting, so changes
        /// that arrive meanwhile set them again and cause another pass. The finally restarts the
        /// loop when an exception ended it while work was still pending.
        /// </summary>
        private async Task DrainPayloadUpdatesAsync()
        {
            if (payloadApplyRunning)
            {
                return;
            }

            payloadApplyRunning = true;
            try
            {
                while (payloadApplyPending && Volatile.Read(ref disposed) == 0)
                {
                    bool force = payloadApplyForce;
                    payloadApplyPending = false;
                    payloadApplyForce = false;
                    await ApplyPayloadAsync(force).ConfigureAwait(true);
                }
            }
            catch when (Volatile.Read(ref disposed) != 0)
            {
                // The WebView was closed while a coalesced apply task was
                // waiting. Use the normal close path instead of forcing a
                // reload from a dying WebView.
            }
            catch
            {
                // Keep the last valid image and let the next OMSI refresh or
                // renderer event retry after a transient WebView script fault.
                dirty = true;
            }
            finally
            {
                payloadApplyRunning = false;
                if (payloadApplyPending && Volatile.Read(ref disposed) == 0)
                {
                    _ = DrainPayloadUpdatesAsync();
                }
            }
        }

        /// <summary>
        /// Reads the newest snapshot rather than the one current when the change was raised, and an
        /// unforced call with an unchanged revision does nothing. Power off clears animation state,
        /// publishes a black frame once and suspends the WebView if a page is loaded; power on
        /// resumes it, sets window.cpLcdOmsi from the bridge JSON, calls whichever page refresh
        /// function exists, and asks for a capture.
        /// </summary>
        private async Task ApplyPayloadAsync(bool force)
        {
            PanelPayload payload = payloadStore.Current;
            if (!force && payload.Revision == appliedRevision)
            {
                return;
            }

            appliedRevision = payload.Revision;
            powered = payload.Powered;
            if (!powered)
            {
                continuousAnimations.Clear();
                activeUntil = 0;
                dirty = false;
                forceCapture = false;
                if (!blackPublished)
                {
                    frames.PublishLatest(PanelFrame.Rent(Interlocked.Increment(ref frameSequence), true, true));
                    blackPublished = true;
                }
                if (navigationReady)
                {
                    await SuspendAsync().ConfigureAwait(true);
                }
                return;
            }

            blackPublished = false;
            if (suspended)
            {
                Resume();
            }

            CoreWebView2? core = webView.CoreWebView2;
            if (navigationReady && core is not null)
            {
                string json = JsonSerializer.Serialize(payload.BridgeJson);
                await core.ExecuteScriptAsync(
                    $"window.cpLcdOmsi=JSON.parse({json});" +
                    "if(typeof refreshOmsiTimes==='function')refreshOmsiTimes();" +
                    "else if(window.data&&typeof updateTextFields==='function')updateTextFields();")
                    .ConfigureAwait(true);
            }

            dirty = true;
            forceCapture = true;
        }

        /// <summary>
        /// The result of TrySuspendAsync decides suspended; if the call throws, suspended stays
        /// false and the WebView is treated as running.
        /// </summary>
        private async Task SuspendAsync()
        {
            CoreWebView2? core = webView.CoreWebView2;
            if (core is null || suspended)
            {
                return;
            }

            try
            {
                bool completed = await core.TrySuspendAsync().ConfigureAwait(true);
                suspended = completed;
            }
            catch
            {
                suspended = false;
            }
        }

        /// <summary>
        /// A successful resume asks for an immediate capture, so the panel does not keep showing
        /// the frame from before suspension; if Resume throws, suspended is still cleared.
        /// </summary>
        private void Resume()
        {
            CoreWebView2? core = webView.CoreWebView2;
            if (core is null || !suspended)
            {
                return;
            }

            try
            {
                core.Resume();
                suspended = false;
                dirty = true;
                forceCapture = true;
            }
            catch
            {
                suspended = false;
            }
        }

        /// <summary>
        /// Handles the injected script's messages, which are ignored while off. Any message with a
        /// kind, even an unknown one, and any unparsable message marks the page dirty. 'active'
        /// extends activeUntil but never shortens it: with activeUntil 1 s ahead, a 300 ms message
        /// leaves it unchanged.
        /// </summary>
        private void CoreOnWebMessageReceived(
            object? sender,
            CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (!powered || Volatile.Read(ref disposed) != 0)
            {
                return;
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(args.WebMessageAsJson);
                JsonElement root = document.RootElement;
                if (!root.TryGetProperty("kind", out JsonElement kind))
                {
                    return;
                }

                string? value = kind.GetString();
                dirty = true;
                switch (value)
                {
                    case "active":
                        if (root.TryGetProperty("milliseconds", out JsonElement milliseconds))
                        {
                            // Clamped here as well because the value arrives from page content;
                            // for example 450 ms at a Stopwatch frequency of 10,000,000 gives
                            // 4,500,000 ticks.
                            int duration = Math.Clamp(milliseconds.GetInt32(), 0, 20000);
                            long durationTicks = Math.Min(
                                MaximumFiniteAnimationTicks,
                                (long)duration * Stopwatch.Frequency / 1000);
                            activeUntil = Math.Max(
                                activeUntil,
                                Stopwatch.GetTimestamp() + durationTicks);
                        }
                        break;
                    case "continuous-start":
                        if (root.TryGetProperty("id", out JsonElement startId) &&
                            startId.GetString() is { Length: > 0 } addId)
                        {
                            continuousAnimations.Add(addId);
                        }
                        break;
                    case "continuous-stop":
                        if (root.TryGetProperty("id", out JsonElement stopId) &&
                            stopId.GetString() is { Length: > 0 } removeId)
                        {
                            continuousAnimations.Remove(removeId);
                        }
                        break;
                }
            }
            catch (JsonException)
            {
                dirty = true;
            }
        }

        /// <summary>
        /// After a renderer failure, capture stays off until a later navigation completes;
        /// animation state is dropped and a forced capture is queued, and only a render process
        /// exit triggers a reload here.
        /// </summary>
        private void CoreOnProcessFailed(
            object? sender,
            CoreWebView2ProcessFailedEventArgs args)
        {
            navigationReady = false;
            continuousAnimations.Clear();
            activeUntil = 0;
            dirty = true;
            forceCapture = true;
            if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
            {
                try
                {
                    webView.Reload();
                }
                catch
                {
                    // A replacement process may already be in progress.
                }
            }
        }

        /// <summary>
        /// Decides on each tick whether to capture. The rate is the finite interval while
        /// activeUntil lies ahead, else the continuous interval if an infinite animation runs, else
        /// none; the timer runs at 8 ms while a rate applies, otherwise 50 ms. A dirty or forced
        /// page is captured at once, an active clean page once per interval (every 40 ms), an idle
        /// clean page not at all, and only one capture runs at a time.
        /// </summary>
        private async void SchedulerOnTick(object? sender, EventArgs e)
        {
            if (captureInProgress || !navigationReady || !powered || Volatile.Read(ref disposed) != 0)
            {
                return;
            }

            long now = Stopwatch.GetTimestamp();
            long interval = now < activeUntil
                ? FiniteAnimationFrameIntervalTicks
                : continuousAnimations.Count == 0
                    ? 0
                    : ContinuousAnimationFrameIntervalTicks;
            bool active = interval != 0;
            scheduler.Interval = active ? 8 : 50;
            if (!forceCapture && !dirty && !active)
            {
                return;
            }

            if (!forceCapture && !dirty && now - lastCaptureRequest < interval)
            {
                return;
            }

            // Flags are cleared before the await, so changes reported during the capture set them
            // again and a later tick captures again.
            lastCaptureRequest = now;
            captureInProgress = true;
            forceCapture = false;
            dirty = false;
            // On success the frame is published and set to null so the finally does not dispose
            // it; on failure or exception the finally disposes it and dirty asks for a retry.
            PanelFrame? frame = PanelFrame.Rent(Interlocked.Increment(ref frameSequence), false, false);
            try
            {
                if (await CaptureAsync(frame).ConfigureAwait(true))
                {
                    frames.PublishLatest(frame);
                    frame = null;
                }
                else
                {
                    dirty = true;
                }
            }
            catch
            {
                dirty = true;
            }
            finally
            {
                frame?.Dispose();
                captureInProgress = false;
            }
        }

        /// <summary>
        /// Uses the primary backend until three consecutive failures switch permanently to the
        /// fallback, and a failed primary attempt falls through to the fallback in the same call.
        /// Example: failures on calls 1 and 2 each use the fallback, a success on call 3 resets the
        /// count, and three failures in a row set useFallback.
        /// </summary>
        private async ValueTask<bool> CaptureAsync(PanelFrame destination)
        {
            if (!useFallback && primaryCapture is not null)
            {
                if (await primaryCapture.CaptureAsync(destination, CancellationToken.None)
                    .ConfigureAwait(true))
                {
                    primaryFailures = 0;
                    return true;
                }

                if (++primaryFailures >= 3)
                {
                    useFallback = true;
                }
            }

            return fallbackCapture is not null &&
                   await fallbackCapture.CaptureAsync(destination, CancellationToken.None)
                       .ConfigureAwait(true);
        }

        /// <summary>
        /// Closing the form ends Application.Run on the UI thread, after which the using in
        /// UiThreadMain disposes this controller.
        /// </summary>
        public void Close()
        {
            if (!Form.IsDisposed)
            {
                Form.Close();
            }
        }

        /// <summary>
        /// Handlers and the timer are detached before anything is disposed, so no event or tick
        /// reaches a disposed WebView; the disposed flag also stops Post, the drain loop and the
        /// handlers.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            payloadStore.Changed -= PayloadStoreOnChanged;
            scheduler.Stop();
            scheduler.Tick -= SchedulerOnTick;
            webView.NavigationCompleted -= WebViewOnNavigationCompleted;
            if (webView.CoreWebView2 is not null)
            {
                webView.CoreWebView2.WebMessageReceived -= CoreOnWebMessageReceived;
                webView.CoreWebView2.ProcessFailed -= CoreOnProcessFailed;
            }
            fallbackCapture?.Dispose();
            primaryCapture?.Dispose();
            scheduler.Dispose();
            webView.Dispose();
            Form.Dispose();
        }
    }

    /// <summary>
    /// Window that is shown without taking focus; its extended style adds two flags to the base
    /// parameters.
    /// </summary>
    private sealed class PanelHostForm : Form
    {
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= 0x08000000 | 0x00000080;
                return parameters;
            }
        }
    }
}
