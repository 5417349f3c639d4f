/*
 * Decides whether the energy-squares shader can be used and caches one answer, shared by every
 * control, for each capability signature. EnsureChecked runs the check under a lock, on the
 * calling thread if that thread is STA or otherwise on a helper STA thread it waits for. With
 * hardware support the check only constructs the effect, while software-only support renders a
 * small test strip and times it. The cache is keyed by
 * EnergySquaresShaderEffect.CapabilityDetails, so a change there makes CachedResult return null
 * and the next EnsureChecked run again. MarkUnavailableForSession overrides the cache and raises
 * Changed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal static class EnergySquaresCapability
    {
        private static readonly object SyncRoot = new object();
        private static EnergySquaresCapabilityResult cachedResult;
        private static string cachedSignature;
        private const int SmokeWidth = 240;
        private const int SmokeHeight = 28;
        private const double MaxSmokeRenderMs = 120.0d;
        public static event EventHandler Changed;
        public static EnergySquaresCapabilityResult CachedResult
        {
            get
            {
                lock (SyncRoot)
                {
                    // Null means nothing has been checked for the current signature, and callers
                    // read it as unknown.
                    return string.Equals(cachedSignature, CurrentSignature(), StringComparison.Ordinal) ? cachedResult : null;
                }
            }
        }
        public static EnergySquaresCapabilityResult EnsureChecked()
        {
            lock (SyncRoot)
            {
                string key = CurrentSignature();
                if (cachedResult != null && string.Equals(cachedSignature, key, StringComparison.Ordinal))
                    return cachedResult;
                // The check runs while the lock is held, so concurrent callers wait for one result
                // instead of checking twice.
                cachedResult = Thread.CurrentThread.GetApartmentState() == ApartmentState.STA ? RunCheckCore() : RunCheckOnStaThread();
                cachedSignature = key;
                return cachedResult;
            }
        }
        public static void MarkUnavailableForSession(string messageKey, string details)
        {
            lock (SyncRoot)
            {
                cachedResult = EnergySquaresCapabilityResult.Unavailable(messageKey, details);
                cachedSignature = CurrentSignature();
            }

            // Raised after the lock is released and on the caller's thread, so listeners must
            // marshal to their own dispatcher.
            Changed?.Invoke(null, EventArgs.Empty);
        }
        private static EnergySquaresCapabilityResult RunCheckOnStaThread()
        {
            EnergySquaresCapabilityResult result = null;
            // WPF visuals need an STA thread, and Join blocks the caller until the check ends.
            Thread thread = new Thread(() => { result = RunCheckCore(); }){ IsBackground = true, Name = "Energy Squares capability check" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // RunCheckCore catches its own exceptions, so this fallback covers only a result left
            // null.
            return result ?? EnergySquaresCapabilityResult.Unavailable("Energy_squares_not_available", EnergySquaresShaderEffect.CapabilityDetails + " message=\"Energy Squares capability check did not return a result.\"");
        }
        private static EnergySquaresCapabilityResult RunCheckCore()
        {
            try
            {
                bool hardwareSupported = EnergySquaresShaderEffect.IsHardwareSupported;
                bool softwareSupported = EnergySquaresShaderEffect.IsSoftwareSupported;
                if (!hardwareSupported && !softwareSupported)
                    return EnergySquaresCapabilityResult.Unavailable("Energy_squares_not_available", EnergySquaresShaderEffect.CapabilityDetails);
                if (hardwareSupported)
                {
                    // On hardware, construction alone is the test, and an exception lands in the
                    // catch as unavailable.
                    new EnergySquaresShaderEffect();
                    return EnergySquaresCapabilityResult.Available(EnergySquaresShaderEffect.CapabilityDetails + " smoke_skipped=hardware_shader_supported");
                }
                long started = Stopwatch.GetTimestamp();
                // On the software-only path, a 240 × 28 white strip is shaded with the inputs the
                // control uses for a non-wave style, with one burst at its middle, x 120 and y 14.
                // The timing covers setup, layout and rendering together.
                EnergySquaresShaderEffect effect = new EnergySquaresShaderEffect
                {
                    Viewport = new Point(SmokeWidth, SmokeHeight),
                    TimeFade = new Point(0.45d, 1.0d),
                    SeedPitch = new Point(7.0d, 4.25d),
                    StyleProgress = new Point(2.0d, 1.0d)
                };
                effect.SetBurst(0, new Point(MaxSmokeRenderMs, 14.0d), new Point(0.05d, 1.0d));
                Rectangle rectangle = new Rectangle { Width = SmokeWidth, Height = SmokeHeight, Fill = Brushes.White, Effect = effect };
                Size viewportSize = new Size(SmokeWidth, SmokeHeight);
                rectangle.Measure(viewportSize);
                rectangle.Arrange(new Rect(viewportSize));
                rectangle.UpdateLayout();
                RenderTargetBitmap bitmap = new RenderTargetBitmap(SmokeWidth, SmokeHeight, 96.0d, 96.0d, PixelFormats.Pbgra32);
                bitmap.Render(rectangle);
                int stride = SmokeWidth * 4;
                byte[] pixels = new byte[stride * SmokeHeight];
                bitmap.CopyPixels(pixels, stride, 0);
                int drawn = 0;
                int energyPixels = 0;
                // Pbgra32 stores bytes as blue, green, red, alpha. Transparent pixels are skipped,
                // and any drawn pixel that is not pure white counts as shaded.
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    byte b = pixels[i];
                    byte g = pixels[i + 1];
                    byte r = pixels[i + 2];
                    byte a = pixels[i + 3];
                    if (a == 0) continue;
                    drawn++;
                    if (r != 255 || g != 255 || b != 255)
                        energyPixels++;
                }
                double elapsedMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
                string details = string.Format("{0} smoke_ms={1:0.###} drawn_pixels={2} energy_pixels={3}", EnergySquaresShaderEffect.CapabilityDetails, elapsedMs, drawn, energyPixels);

                // Fewer than 8 shaded pixels means the effect drew almost nothing, and over 120 ms
                // counts as too slow even when it drew.
                if (energyPixels < 8)
                    return EnergySquaresCapabilityResult.Unavailable("Energy_squares_could_not_render", details);
                if (elapsedMs > MaxSmokeRenderMs)
                    return EnergySquaresCapabilityResult.Unavailable("Energy_squares_too_slow", details);
                return EnergySquaresCapabilityResult.Available(details);
            }
            catch (Exception ex)
            {
                string details = EnergySquaresShaderEffect.CapabilityDetails + " message=\"" + ex.Message + "\"";
                return EnergySquaresCapabilityResult.Unavailable("Energy_squares_not_available", details);
            }
        }
        private static string CurrentSignature() { return EnergySquaresShaderEffect.CapabilityDetails; }
    }

    internal sealed class EnergySquaresCapabilityResult
    {
        private EnergySquaresCapabilityResult(bool canUse, string messageKey, string details)
        {
            CanUse = canUse;
            MessageKey = messageKey;
            Details = details;
        }
        public bool CanUse { get; }
        public string MessageKey { get; }
        public string Details { get; }
        /// <summary>
        /// Available results carry an empty message key, and only Unavailable ones name a message.
        /// </summary>
        public static EnergySquaresCapabilityResult Available(string details) { return new EnergySquaresCapabilityResult(true, "", details); }
        public static EnergySquaresCapabilityResult Unavailable(string messageKey, string details) { return new EnergySquaresCapabilityResult(false, messageKey, details); }
    }
}
