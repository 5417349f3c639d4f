/*
 * Draws an animated energy-squares fill over a progress bar by setting an
 * EnergySquaresShaderEffect on the control and painting a white rounded shape for that effect to
 * shade. Changes to properties, load state, visibility, size and the host window all lead to
 * UpdateAnimationState, which starts or stops the energy. While it runs, a
 * CompositionTarget.Rendering handler paces frames to TargetFrameRate, advances time, fade and
 * bursts in Step, and sends only changed values to the shader. OnRender measures its own cost, and
 * if that cost stays high, a latched fallback turns the energy off and requests the plain line
 * progress instead. Whether the shader may be used comes from EnergySquaresCapability, whose
 * Changed event can also tear the effect down.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public class EnergyRippleControl : FrameworkElement
    {
        /// <summary>
        /// Size of the burst ring: once all eight slots are used, FireBurstAt overwrites the
        /// oldest, and PushBurstToShader sends each slot by its index.
        /// </summary>
        private const int MaxBursts = 8;
        /// <summary>
        /// After 20 unmeasured warm-up frames, render costs fill a 120-sample ring, and four frames
        /// in a row over CatastrophicFrameMs switch to the fallback at once.
        /// </summary>
        private const int PerfSampleSize = 120;
        private const int PerfWarmupFrames = 20;
        private const int CatastrophicSlowFrameLimit = 4;
        private const double DefaultCellPitch = 4.25d;
        private const double WaveCellPitch = 4.0d;
        /// <summary>
        /// The wave head moves 2.5 progress units per animation second, so a sweep from 0 to 1
        /// takes 0.4 animation seconds, about 0.53 real seconds after AnimationSpeedScale.
        /// </summary>
        private const double WaveSweepRate = 2.5d;
        private const double WaveFadeOutSeconds = 1.0d;
        /// <summary>
        /// Lowest head fraction, so the wave head stays 4% in even at zero progress.
        /// </summary>
        private const double WaveMinProgress = 0.04d;
        /// <summary>
        /// Progress is in percent: 50 becomes 0.5.
        /// </summary>
        private const double ProgressPercentScale = 0.01d;
        /// <summary>
        /// Animation time runs at three quarters of real time, while fades count real time.
        /// </summary>
        private const double AnimationSpeedScale = 0.75d;
        private const double FadeInSeconds = 0.7d;
        private const double FadeOutSeconds = 3.0d;
        /// <summary>
        /// HardBudgetMs applies to the 95th-percentile cost of a full sample window, and
        /// CatastrophicFrameMs to single frames.
        /// </summary>
        private const double HardBudgetMs = 2.0d;
        private const double CatastrophicFrameMs = 4.0d;

        /// <summary>
        /// The white input that the effect recolors; the capability smoke test renders the same
        /// white fill.
        /// </summary>
        private static readonly Brush ShaderInputBrush = Brushes.White;

        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register("Progress", typeof(double), typeof(EnergyRippleControl),
                new FrameworkPropertyMetadata(0.0, OnAnimationDriverChanged));

        public static readonly DependencyProperty ProgressBarStyleProperty =
            DependencyProperty.Register("ProgressBarStyle", typeof(int), typeof(EnergyRippleControl),
                new FrameworkPropertyMetadata(1, OnAnimationDriverChanged));

        public static readonly DependencyProperty IsDisconnectedProperty =
            DependencyProperty.Register("IsDisconnected", typeof(bool), typeof(EnergyRippleControl),
                new FrameworkPropertyMetadata(false, OnAnimationDriverChanged));

        public static readonly DependencyProperty EnergyTintProperty =
            DependencyProperty.Register("EnergyTint", typeof(Brush), typeof(EnergyRippleControl),
                new FrameworkPropertyMetadata(null, OnPaletteChanged));

        /// <summary>
        /// The rendering handler clamps this to 1–60, so values above 60 still pace at 60.
        /// </summary>
        public static readonly DependencyProperty TargetFrameRateProperty =
            DependencyProperty.Register("TargetFrameRate", typeof(int), typeof(EnergyRippleControl),
                new FrameworkPropertyMetadata(60, OnAnimationDriverChanged));

        /// <summary>
        /// Has no change callback: it is an output, written only through the private setter, that
        /// tells the host to show the plain line progress.
        /// </summary>
        public static readonly DependencyProperty ShowLineProgressProperty =
            DependencyProperty.Register("ShowLineProgress", typeof(bool), typeof(EnergyRippleControl),
                new FrameworkPropertyMetadata(true));

        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Random random = new Random();
        /// <summary>
        /// Bursts are kept here and mirrored into the shader one slot at a time.
        /// </summary>
        private readonly Burst[] bursts = new Burst[MaxBursts];
        private readonly double[] renderSamples = new double[PerfSampleSize];

        /// <summary>
        /// Created on demand by EnsureShader, and dropped when the capability later reports that it
        /// cannot be used.
        /// </summary>
        private EnergySquaresShaderEffect shader;
        private Window hostWindow;
        /// <summary>
        /// Zero makes the next rendering tick only record a start time instead of stepping.
        /// </summary>
        private double lastFrameTime;
        private double frameAccumulator;
        /// <summary>
        /// Animation seconds, reset when the energy starts from a full fade-out.
        /// </summary>
        private double time;
        /// <summary>
        /// Runs from 0 to 1 and is sent with time to the shader.
        /// </summary>
        private double fade;
        /// <summary>
        /// Picked in 0–512 each time the energy starts from a full fade-out.
        /// </summary>
        private double seed;
        /// <summary>
        /// -1000 makes the first burst-delay check in Step pass at once.
        /// </summary>
        private double lastBurstTime = -1000.0;
        private double nextBurstDelay = 0.3d;
        /// <summary>
        /// Animation seconds since the energy started; burst strength ramps up over the first 1.6
        /// of them.
        /// </summary>
        private double pressElapsed;
        /// <summary>
        /// Wave head position from 0 to 1, which chases NormalizedProgress.
        /// </summary>
        private double displayedProgress;
        private double cellPitch = DefaultCellPitch;
        /// <summary>
        /// Head x in pixels at the last wave burst.
        /// </summary>
        private double lastHeadBurstX;
        private int burstIndex;
        /// <summary>
        /// The normalized style being drawn, compared with the requested style to detect a switch.
        /// </summary>
        private int activeEnergyStyle = 1;
        private int renderSampleIndex;
        private int renderSampleCount;
        private int hardBudgetStrikes;
        private int catastrophicSlowFrameStrikes;
        private bool energyRequested;
        private bool rendering;
        /// <summary>
        /// Latched by ActivatePerfFallback and cleared only by UpdateAnimationState once Progress
        /// is zero or below.
        /// </summary>
        private bool perfFallbackActive;
        /// <summary>
        /// Set when constructing the shader throws, after which EnsureShader refuses until the
        /// capability handler clears it.
        /// </summary>
        private bool shaderLoadFailed;
        private bool deferredAnimationStateUpdateQueued;
        /// <summary>
        /// Last values sent to the shader, where -1 and NaN force a send. A comparison with NaN is
        /// false, so the first seed and progress sends happen through the pitch and style
        /// sentinels.
        /// </summary>
        private double lastShaderWidth = -1.0;
        private double lastShaderHeight = -1.0;
        private double lastShaderSeed = double.NaN;
        private double lastShaderPitch = -1.0;
        private double lastShaderProgress = double.NaN;
        private int lastShaderStyle = -1;

        public double Progress { get { return (double)GetValue(ProgressProperty); } set { SetValue(ProgressProperty, value); } }
        public int ProgressBarStyle { get { return (int)GetValue(ProgressBarStyleProperty); } set { SetValue(ProgressBarStyleProperty, value); } }
        public bool IsDisconnected { get { return (bool)GetValue(IsDisconnectedProperty); } set { SetValue(IsDisconnectedProperty, value); } }
        public Brush EnergyTint { get { return (Brush)GetValue(EnergyTintProperty); } set { SetValue(EnergyTintProperty, value); } }
        public int TargetFrameRate { get { return (int)GetValue(TargetFrameRateProperty); } set { SetValue(TargetFrameRateProperty, value); } }
        public bool ShowLineProgress { get { return (bool)GetValue(ShowLineProgressProperty); } private set { SetValue(ShowLineProgressProperty, value); } }

        public EnergyRippleControl()
        {
            // The control only paints and never takes input.
            IsHitTestVisible = false;
            SnapsToDevicePixels = true;
            Loaded += EnergyRippleControlLoaded;
            Unloaded += EnergyRippleControlUnloaded;
            IsEnabledChanged += EnergyRippleControlIsEnabledChanged;
            IsVisibleChanged += EnergyRippleControlIsVisibleChanged;
            SizeChanged += EnergyRippleControlSizeChanged;
            // No shader exists yet, so this only clears the burst array.
            ResetBursts();
        }

        /// <summary>
        /// Paints only while there is fade, the active style is an energy-square style, a shader
        /// exists and the fallback is off. The radius of half the height gives pill-shaped ends,
        /// e.g. height 12 gives radius 6, and the effect set on the control turns the shape into
        /// squares. The timed span covers only recording this draw call, and TrackRenderCost
        /// receives it.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (fade <= 0.0d || !ProgressBarStyleIDs.IsEnergySquare(activeEnergyStyle)) return;
            if (perfFallbackActive || shader == null || !IsActuallyRenderable()) return;

            long started = Stopwatch.GetTimestamp();
            double width = Math.Max(0.0d, ActualWidth);
            double height = Math.Max(0.0d, ActualHeight);
            if (width <= 0.0d || height <= 0.0d) return;
            double radius = height * 0.5d;
            drawingContext.DrawRoundedRectangle(ShaderInputBrush, null, new Rect(0.0d, 0.0d, width, height), radius, radius);
            long elapsedTicks = Stopwatch.GetTimestamp() - started;
            TrackRenderCost(elapsedTicks);
        }

        /// <summary>
        /// Changes to progress, style, disconnect state or frame rate re-evaluate at once; a tint
        /// change only repaints.
        /// </summary>
        private static void OnAnimationDriverChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { ((EnergyRippleControl)d).UpdateAnimationState(); }
        private static void OnPaletteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { ((EnergyRippleControl)d).InvalidateVisual(); }


        /// <summary>
        /// Removing before adding keeps a single subscription when the control is loaded again. The
        /// static event is unsubscribed on unload so it stops holding a reference to the control.
        /// </summary>
        private void EnergyRippleControlLoaded(object sender, RoutedEventArgs e) { EnergySquaresCapability.Changed -= EnergySquaresCapabilityChanged; EnergySquaresCapability.Changed += EnergySquaresCapabilityChanged; HookHostWindow(); ScheduleAnimationStateUpdate(); }
        /// <summary>
        /// Unloading is a hard stop with no fade-out, and zeroing fade makes the next start reseed.
        /// </summary>
        private void EnergyRippleControlUnloaded(object sender, RoutedEventArgs e) { EnergySquaresCapability.Changed -= EnergySquaresCapabilityChanged; deferredAnimationStateUpdateQueued = false; StopRendering(); UnhookHostWindow(); Effect = null; energyRequested = false; fade = 0.0d; }
        private void EnergyRippleControlIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) { ScheduleAnimationStateUpdate(); }
        private void EnergyRippleControlIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) { ScheduleAnimationStateUpdate(); }
        /// <summary>
        /// The viewport is sent to the shader before the state check, so a restart sees the new
        /// size.
        /// </summary>
        private void EnergyRippleControlSizeChanged(object sender, SizeChangedEventArgs e) { UpdateShaderState(); ScheduleAnimationStateUpdate(); }
        private void HostWindowStateChanged(object sender, EventArgs e) { ScheduleAnimationStateUpdate(); }
        private void HostWindowIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) { ScheduleAnimationStateUpdate(); }

        /// <summary>
        /// Can be raised on any thread through MarkUnavailableForSession; when it is, only
        /// UpdateAnimationState is posted to the UI thread.
        /// </summary>
        private void EnergySquaresCapabilityChanged(object sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(UpdateAnimationState)); return; }
            // When the current style uses squares and the cached check now says unusable, the
            // effect comes off at once and the shader is dropped. Clearing shaderLoadFailed leaves
            // the capability result as the only reason the line progress is shown.
            if (ProgressBarStyleIDs.IsEnergySquare(ProgressBarStyle)
                && EnergySquaresCapability.CachedResult?.CanUse == false)
            {
                StopEnergy(false);
                shader = null;
                shaderLoadFailed = false;
            }
            UpdateAnimationState();
        }

        /// <summary>
        /// Evaluates now and again at ApplicationIdle priority, after layout and window state have
        /// settled. The flag keeps at most one idle pass queued, and that pass does nothing once
        /// the control is unloaded.
        /// </summary>
        private void ScheduleAnimationStateUpdate()
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(ScheduleAnimationStateUpdate)); return; }
            UpdateAnimationState();
            if (deferredAnimationStateUpdateQueued) return;
            deferredAnimationStateUpdateQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                deferredAnimationStateUpdateQueued = false;
                if (IsLoaded) UpdateAnimationState();
            }));
        }

        /// <summary>
        /// A fallback is lifted only when Progress is zero or below, so the next run can try the
        /// energy again with fresh samples. If the energy is wanted and drawable it starts.
        /// Otherwise it fades out gracefully while the control is loaded and visible, has an energy
        /// style, has no fallback and the capability is not known to be unusable (a null cached
        /// result counts as usable); in every other case it stops hard.
        /// </summary>
        private void UpdateAnimationState()
        {
            if (Progress <= 0.0d && perfFallbackActive)
            {
                perfFallbackActive = false;
                cellPitch = CurrentCellPitch();
                ResetPerfSamples();
            }

            ShowLineProgress = ShouldShowLineProgress();

            bool wants = WantsEnergy();
            if (wants && IsActuallyRenderable()) StartEnergy();
            else StopEnergy(IsLoaded && IsVisible && ProgressBarStyleIDs.IsEnergySquare(ProgressBarStyle) && !perfFallbackActive
                && (EnergySquaresCapability.CachedResult?.CanUse ?? true));
        }

        private bool WantsEnergy()
        {
            // Cheaper checks come first, so EnsureChecked, which may run the capability check
            // synchronously, is reached only when the rest pass.
            return ProgressBarStyleIDs.IsEnergySquare(ProgressBarStyle)
                && Progress > 0.0d
                && !IsDisconnected
                && !perfFallbackActive
                && !shaderLoadFailed
                && EnergySquaresCapability.EnsureChecked().CanUse;
        }

        private bool ShouldShowLineProgress()
        {
            // Line progress is always shown for other styles; for energy styles it shows only
            // while there is progress and the energy cannot be drawn.
            if (!ProgressBarStyleIDs.IsEnergySquare(ProgressBarStyle)) return true;
            return Progress > 0.0d && (perfFallbackActive || shaderLoadFailed || !EnergySquaresCapability.EnsureChecked().CanUse);
        }

        private bool IsActuallyRenderable()
        {
            // Needs more than 2 px in both dimensions. A host window must also be enabled, not
            // minimized and active, so the energy stops when the window loses activation; without
            // a window the control counts as renderable.
            if (!IsLoaded || !IsEnabled || !IsVisible || ActualWidth <= 2.0d || ActualHeight <= 2.0d) return false;
            Window host = hostWindow ?? Window.GetWindow(this);
            if (host == null) return true;
            return host.IsEnabled && host.WindowState != WindowState.Minimized && host.IsActive;
        }

        /// <summary>
        /// Called on every update that wants energy. A shader that cannot be made falls back to
        /// line progress, and a style switch resets pitch, wave head, bursts, samples and the
        /// shader caches.
        /// </summary>
        private void StartEnergy()
        {
            int requestedStyle = ProgressBarStyleIDs.Normalize(ProgressBarStyle);
            if (!EnsureShader()) { ShowLineProgress = true; return; }

            bool styleChanged = activeEnergyStyle != requestedStyle;
            if (styleChanged)
            {
                activeEnergyStyle = requestedStyle;
                cellPitch = CurrentCellPitch();
                displayedProgress = 0.0d;
                lastHeadBurstX = 0.0d;
                lastShaderPitch = -1.0d;
                lastShaderProgress = double.NaN;
                lastShaderStyle = -1;
                ResetBursts();
                ResetPerfSamples();
            }

            // A fresh start from zero fade picks a new seed, resets time and bursts, and fires an
            // opening burst of gain 0.3825, BurstGain(1, 0). A new request during a fade-out
            // resumes from the current fade and time instead.
            if (!energyRequested)
            {
                energyRequested = true;
                Effect = shader;
                if (fade <= 0.0d)
                {
                    seed = random.NextDouble() * 512.0d;
                    time = 0.0d;
                    lastFrameTime = 0.0d;
                    fade = 0.0d;
                    pressElapsed = 0.0d;
                    cellPitch = CurrentCellPitch();
                    displayedProgress = 0.0d;
                    lastHeadBurstX = 0.0d;
                    ResetBursts();
                    ResetPerfSamples();
                    FireBurst(BurstGain(1.0d, 0.0d));
                    UpdateShaderState();
                }
            }
            else if (styleChanged)
            {
                // A style switch while running fires one full-strength burst of 0.85.
                FireBurst(BurstGain(1.0d, 1.0d));
                UpdateShaderState();
            }

            EnsureRendering();
        }

        /// <summary>
        /// A graceful stop keeps the rendering loop going so Step can fade out, and the rendering
        /// handler removes the effect once fade reaches zero. A hard stop clears everything now.
        /// </summary>
        private void StopEnergy(bool graceful)
        {
            energyRequested = false;
            if (!graceful)
            {
                fade = 0.0d;
                StopRendering();
                Effect = null;
                InvalidateVisual();
                return;
            }

            if (fade > 0.0d) EnsureRendering();
            else Effect = null;
        }

        /// <summary>
        /// Does nothing if already running; setting lastFrameTime to zero turns the first tick into
        /// a baseline tick.
        /// </summary>
        private void EnsureRendering()
        {
            if (rendering) return;
            rendering = true;
            lastFrameTime = 0.0d;
            frameAccumulator = 0.0d;
            CompositionTarget.Rendering += CompositionTargetRendering;
            InvalidateVisual();
        }

        private void StopRendering()
        {
            if (!rendering) return;
            CompositionTarget.Rendering -= CompositionTargetRendering;
            rendering = false;
        }

        /// <summary>
        /// Runs once per composition frame. A control that is no longer renderable is stopped hard,
        /// and a step happens only after a full interval of real time has built up.
        /// </summary>
        private void CompositionTargetRendering(object sender, EventArgs e)
        {
            if (!IsActuallyRenderable()) { StopEnergy(false); return; }
            double now = clock.Elapsed.TotalSeconds;
            // e.g. TargetFrameRate 30 gives 1/30 s, zero or below gives 1 s, and above 60 gives
            // 1/60 s.
            double frameInterval = 1.0d / Math.Max(1, Math.Min(60, TargetFrameRate));
            if (lastFrameTime <= 0.0d)
            {
                lastFrameTime = now;
                frameAccumulator = 0.0d;
                UpdateShaderState();
                InvalidateVisual();
                return;
            }
            double rawDt = now - lastFrameTime;
            lastFrameTime = now;
            // A backward clock reading discards the time built up so far.
            if (rawDt < 0.0d) { frameAccumulator = 0.0d; return; }
            // The accumulator is capped at 0.1 s or one frame interval, whichever is longer, so a
            // stall cannot produce a large jump.
            frameAccumulator = Math.Min(frameAccumulator + rawDt, Math.Max(0.1d, frameInterval));
            if (frameAccumulator < frameInterval) return;

            // The whole accumulator is stepped, not one interval. At 30 fps with ticks of 0.0167
            // s, the second tick holds 0.0334, steps 0.0334 and keeps about 0.0001; a remainder
            // above one interval is dropped rather than carried over.
            double dt = frameAccumulator;
            frameAccumulator = Math.Max(0.0d, frameAccumulator - frameInterval);
            if (frameAccumulator > frameInterval) frameAccumulator = 0.0d;
            Step(Math.Min(Math.Max(dt, 0.0d), 0.1d));
            UpdateShaderState();
            InvalidateVisual();

            // This ends a graceful stop once the fade-out has finished.
            if (!energyRequested && fade <= 0.0d)
            {
                fade = 0.0d;
                Effect = null;
                StopRendering();
            }
        }

        /// <summary>
        /// While requested, fade rises over 0.7 real seconds, the wave head advances, and a burst
        /// fires every 0.3–0.75 animation seconds. Burst gain grows with hold: 0.85 × 0.45 = 0.3825
        /// at the start and 0.85 from 1.6 s on, then it is scaled by 0.85–1.15 and clamped to 1 in
        /// FireBurstAt. When not requested, fade falls over 3 s, or 1 s for wave styles.
        /// </summary>
        private void Step(double dt)
        {
            double animationDt = dt * AnimationSpeedScale;
            time += animationDt;
            if (energyRequested)
            {
                fade = Math.Min(1.0d, fade + dt / FadeInSeconds);
                pressElapsed += animationDt;
                if (ProgressBarStyleIDs.IsWave(activeEnergyStyle)) StepWave(animationDt);
                if (time - lastBurstTime > nextBurstDelay)
                {
                    double hold = Math.Min(pressElapsed / 1.6d, 1.0d);
                    nextBurstDelay = 0.3d + 0.45d * random.NextDouble();
                    FireBurst(BurstGain(1.0d, hold) * (0.85d + 0.3d * random.NextDouble()));
                }
            }
            else
            {
                double fadeSeconds = ProgressBarStyleIDs.IsWave(activeEnergyStyle)
                    ? WaveFadeOutSeconds
                    : FadeOutSeconds;
                fade = Math.Max(0.0d, fade - dt / fadeSeconds);
            }
        }

        /// <summary>
        /// Moves displayedProgress toward the target by at most one step per call in either
        /// direction; at 60 fps, dt 0.0125 gives a step of 0.03125. A burst fires at the head each
        /// time the head passes two cell pitches, 8 px for the wave pitch of 4, and a backward move
        /// only resets the marker.
        /// </summary>
        private void StepWave(double dt)
        {
            double targetProgress = NormalizedProgress();
            double step = Math.Max(0.0d, dt) * WaveSweepRate;
            if (displayedProgress < targetProgress) displayedProgress = Math.Min(displayedProgress + step, targetProgress);
            else displayedProgress = Math.Max(displayedProgress - step, targetProgress);

            double headFraction = WaveHeadFraction();
            double headX = headFraction * Math.Max(0.0d, ActualWidth);
            if (headX < lastHeadBurstX) { lastHeadBurstX = headX; return; }
            if (headX - lastHeadBurstX >= 2.0d * Math.Max(cellPitch, 1.0d))
            {
                FireBurstAt(BurstGain(1.0d, 1.0d), HeadX(), RandomHeadY());
                lastHeadBurstX = headX;
            }
        }

        /// <summary>
        /// Skipped until layout has given a size. Wave styles burst at the head and others at a
        /// random x, with y always in the 35%–65% band of the height.
        /// </summary>
        private void FireBurst(double gain)
        {
            if (ActualWidth <= 0.0d || ActualHeight <= 0.0d) return;
            if (ProgressBarStyleIDs.IsWave(activeEnergyStyle)) FireBurstAt(gain, HeadX(), RandomHeadY());
            else FireBurstAt(gain, random.NextDouble() * ActualWidth, RandomHeadY());
        }

        /// <summary>
        /// The slot is written before the ring index advances, and only that slot is sent; the
        /// ninth burst overwrites the first.
        /// </summary>
        private void FireBurstAt(double gain, double x, double y)
        {
            int index = burstIndex;
            bursts[index] = new Burst { Time = time, X = x, Y = y, Gain = Clamp01(gain) };
            burstIndex = (burstIndex + 1) % MaxBursts;
            lastBurstTime = time;
            PushBurstToShader(index);
        }

        private double HeadX() { return WaveHeadFraction() * Math.Max(0.0d, ActualWidth); }
        private double RandomHeadY() { return ActualHeight * (0.35d + 0.3d * random.NextDouble()); }
        private double WaveHeadFraction() { return Math.Min(Math.Max(displayedProgress, WaveMinProgress), 1.0d); }
        private double NormalizedProgress() { return Clamp01(Progress * ProgressPercentScale); }

        /// <summary>
        /// Time -1000 with gain 0 marks a slot empty, and every slot is resent so the shader drops
        /// old bursts.
        /// </summary>
        private void ResetBursts()
        {
            for (int i = 0; i < MaxBursts; i++)
            {
                bursts[i].Time = -1000.0;
                bursts[i].Gain = 0.0;
                bursts[i].X = 0.0;
                bursts[i].Y = 0.0;
            }
            burstIndex = 0;
            lastBurstTime = -1000.0;
            nextBurstDelay = 0.3d;
            PushAllBurstsToShader();
        }

        /// <summary>
        /// Sends only what changed: the viewport when it moves by more than 0.25 px, seed or pitch,
        /// and style or head when they change by more than 0.0005. Size has a floor of 1, and
        /// TimeFade goes on every call. Wave styles send style 1 with the head fraction, and others
        /// send style 2 with progress 1, the whole bar.
        /// </summary>
        private void UpdateShaderState()
        {
            if (shader == null) return;
            double viewportWidth = Math.Max(1.0d, ActualWidth);
            double viewportHeight = Math.Max(1.0d, ActualHeight);
            if (Math.Abs(viewportWidth - lastShaderWidth) > 0.25d || Math.Abs(viewportHeight - lastShaderHeight) > 0.25d)
            {
                lastShaderWidth = viewportWidth;
                lastShaderHeight = viewportHeight;
                shader.Viewport = new Point(viewportWidth, viewportHeight);
            }
            shader.TimeFade = new Point(time, fade);
            if (Math.Abs(seed - lastShaderSeed) > double.Epsilon || Math.Abs(cellPitch - lastShaderPitch) > double.Epsilon)
            {
                lastShaderSeed = seed;
                lastShaderPitch = cellPitch;
                shader.SeedPitch = new Point(seed, cellPitch);
            }
            int shaderStyle = ProgressBarStyleIDs.IsWave(activeEnergyStyle) ? 1 : 2;
            double shaderProgress = ProgressBarStyleIDs.IsWave(activeEnergyStyle) ? WaveHeadFraction() : 1.0d;
            if (shaderStyle != lastShaderStyle || Math.Abs(shaderProgress - lastShaderProgress) > 0.0005d)
            {
                lastShaderStyle = shaderStyle;
                lastShaderProgress = shaderProgress;
                shader.StyleProgress = new Point(shaderStyle, shaderProgress);
            }
        }

        private double CurrentCellPitch()
        {
            return ProgressBarStyleIDs.IsWave(activeEnergyStyle)
                ? WaveCellPitch
                : DefaultCellPitch;
        }

        private void PushAllBurstsToShader()
        {
            if (shader == null) return;
            for (int i = 0; i < MaxBursts; i++) PushBurstToShader(i);
        }

        private void PushBurstToShader(int index)
        {
            if (shader == null) return;
            shader.SetBurst(index, new Point(bursts[index].X, bursts[index].Y), new Point(bursts[index].Time, bursts[index].Gain));
        }

        /// <summary>
        /// An exception during construction latches shaderLoadFailed and marks the capability
        /// unavailable for the session, which raises Changed for every listening control.
        /// </summary>
        private bool EnsureShader()
        {
            if (shaderLoadFailed) return false;
            if (shader != null) return true;
            try
            {
                if (!EnergySquaresCapability.EnsureChecked().CanUse) return false;
                shader = new EnergySquaresShaderEffect();
                return true;
            }
            catch (Exception ex)
            {
                shaderLoadFailed = true;
                string details = EnergySquaresShaderEffect.CapabilityDetails + " message=\"" + ex.Message + "\"";
                EnergySquaresCapability.MarkUnavailableForSession("Energy_squares_not_available", details);
                return false;
            }
        }

        /// <summary>
        /// With baseGain 1 the first factor is 0.85, and hold from 0 to 1 scales it from 45% to
        /// 100%.
        /// </summary>
        private static double BurstGain(double baseGain, double hold)
        {
            return Math.Min((0.15d + FadeInSeconds * baseGain)
                     * (0.45d + 0.55d * hold), 1.0d);
        }

        private static double Clamp01(double value)
        {
            if (value <= 0.0d) return 0.0d;
            if (value >= 1.0d) return 1.0d;
            return value;
        }

        /// <summary>
        /// Only OnRender calls this. The first 20 calls are warm-up. A frame over 4 ms adds a
        /// strike and any faster frame clears the strikes, with four in a row causing the fallback;
        /// every other sample, slow or not, goes into the ring. At each full window, after 120, 240
        /// and so on samples, the sorted value at index 113 is checked against 2 ms, and two
        /// over-budget windows in a row cause the fallback.
        /// </summary>
        private void TrackRenderCost(long elapsedTicks)
        {
            double elapsedMs = elapsedTicks * 1000.0d / Stopwatch.Frequency;
            renderSampleIndex++;
            if (renderSampleIndex <= PerfWarmupFrames) return;
            if (elapsedMs > CatastrophicFrameMs)
            {
                catastrophicSlowFrameStrikes++;
                if (catastrophicSlowFrameStrikes >= CatastrophicSlowFrameLimit) { ActivatePerfFallback(); return; }
            }
            else catastrophicSlowFrameStrikes = 0;

            int sampleBase = renderSampleIndex - PerfWarmupFrames - 1;
            renderSamples[sampleBase % PerfSampleSize] = elapsedMs;
            renderSampleCount = Math.Min(renderSampleCount + 1, PerfSampleSize);
            if (renderSampleCount < PerfSampleSize || ((sampleBase + 1) % PerfSampleSize) != 0) return;

            double[] ordered = new double[PerfSampleSize];
            Array.Copy(renderSamples, ordered, PerfSampleSize);
            Array.Sort(ordered);
            if (ordered[PercentileIndex(PerfSampleSize, 0.95d)] > HardBudgetMs)
            {
                hardBudgetStrikes++;
                if (hardBudgetStrikes >= 2) ActivatePerfFallback();
            }
            else hardBudgetStrikes = 0;
        }

        /// <summary>
        /// For 120 samples at 0.95: ceil(114) − 1 = 113, clamped to the array bounds.
        /// </summary>
        private static int PercentileIndex(int sampleCount, double percentile)
        {
            return Math.Max(0, Math.Min(sampleCount - 1, (int)Math.Ceiling(sampleCount * percentile) - 1));
        }

        /// <summary>
        /// A hard stop plus a latch that WantsEnergy honors until progress returns to zero.
        /// </summary>
        private void ActivatePerfFallback()
        {
            perfFallbackActive = true;
            ShowLineProgress = true;
            energyRequested = false;
            fade = 0.0d;
            Effect = null;
            StopRendering();
            InvalidateVisual();
        }

        /// <summary>
        /// Restarts warm-up and the window counters; the next full window of 120 samples overwrites
        /// every old ring value before it is judged.
        /// </summary>
        private void ResetPerfSamples()
        {
            renderSampleIndex = 0;
            renderSampleCount = 0;
            hardBudgetStrikes = 0;
            catastrophicSlowFrameStrikes = 0;
        }

        /// <summary>
        /// Follows the window that owns the control, so activation, minimizing and enable changes
        /// re-run the state check; any earlier window is detached first.
        /// </summary>
        private void HookHostWindow()
        {
            UnhookHostWindow();
            hostWindow = Window.GetWindow(this);
            if (hostWindow == null) return;
            hostWindow.Activated += HostWindowStateChanged;
            hostWindow.Deactivated += HostWindowStateChanged;
            hostWindow.StateChanged += HostWindowStateChanged;
            hostWindow.IsEnabledChanged += HostWindowIsEnabledChanged;
        }

        private void UnhookHostWindow()
        {
            if (hostWindow == null) return;
            hostWindow.Activated -= HostWindowStateChanged;
            hostWindow.Deactivated -= HostWindowStateChanged;
            hostWindow.StateChanged -= HostWindowStateChanged;
            hostWindow.IsEnabledChanged -= HostWindowIsEnabledChanged;
            hostWindow = null;
        }

        /// <summary>
        /// Time is in animation seconds, and the shader gets X,Y and Time,Gain as two points.
        /// </summary>
        private struct Burst
        {
            public double Time;
            public double X;
            public double Y;
            public double Gain;
        }
    }
}
