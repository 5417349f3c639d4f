/*
 * Slides tree row header elements vertically during a drag and can hide a row by holding its
 * opacity at zero. Callers bracket each pass with BeginUpdate and EndUpdate and call Update for
 * each row they still show. Rows not updated during a pass are restored and dropped in EndUpdate.
 * Each tracked row's render transform is replaced by a group holding its original transform plus a
 * per-row translation, which Restore undoes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MelsaVel.Source.Windows.Components
{
    internal sealed class ConnectionTreeDragPresentation
    {
        private readonly Dictionary<FrameworkElement, RowVisual> visuals =
            new Dictionary<FrameworkElement, RowVisual>();
        private readonly HashSet<FrameworkElement> used = new HashSet<FrameworkElement>();

        public double GetAnimatedOffset(FrameworkElement headerChrome)
        {
            RowVisual visual;
            // Untracked rows report 0; tracked rows report the live, possibly mid-animation, Y.
            return visuals.TryGetValue(headerChrome, out visual) ? visual.Translation.Y : 0;
        }
        public void BeginUpdate() { used.Clear(); }

        public void Update(FrameworkElement headerChrome, double offset, bool hidden)
        {
            used.Add(headerChrome);
            RowVisual visual;
            if (!visuals.TryGetValue(headerChrome, out visual))
            {
                // The original transform is kept so Restore can put it back.
                visual = new RowVisual { OriginalTransform = headerChrome.RenderTransform };
                visuals.Add(headerChrome, visual);
                var group = new TransformGroup();
                group.Children.Add(visual.OriginalTransform);
                group.Children.Add(visual.Translation);
                headerChrome.SetCurrentValue(UIElement.RenderTransformProperty, group);
            }
            if (visual.Hidden != hidden)
            {
                // A zero-length animation to 0 holds opacity at 0 without touching the local
                // value; passing null removes it and reveals the prior opacity.
                headerChrome.BeginAnimation(UIElement.OpacityProperty,
                    hidden ? new DoubleAnimation(0, TimeSpan.Zero) : null);
                visual.Hidden = hidden;
            }
            // An unchanged target does not restart the slide, e.g. a target of 20 with an offset
            // of 20.005 returns here.
            if (Math.Abs(visual.Target - offset) < 0.01) return;

            // The current animated Y is read before the animation is cleared. The base value is
            // set to the target, so the row stays there when the Stop-fill animation ends.
            double from = visual.Translation.Y;
            visual.Target = offset;
            visual.Translation.BeginAnimation(TranslateTransform.YProperty, null);
            visual.Translation.Y = offset;
            visual.Translation.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(from, offset, TimeSpan.FromMilliseconds(140))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                    FillBehavior = FillBehavior.Stop
                });
        }

        public void EndUpdate()
        {
            // The keys are copied with ToList because entries are removed inside the loop.
            foreach (var header in visuals.Keys.Where(header => !used.Contains(header)).ToList())
            {
                Restore(header, visuals[header]);
                visuals.Remove(header);
            }
        }

        public void Reset()
        {
            foreach (var item in visuals)
                Restore(item.Key, item.Value);
            visuals.Clear();
            used.Clear();
        }

        private static void Restore(FrameworkElement header, RowVisual visual)
        {
            visual.Translation.BeginAnimation(TranslateTransform.YProperty, null);
            header.SetCurrentValue(UIElement.RenderTransformProperty, visual.OriginalTransform);
            if (visual.Hidden)
                header.BeginAnimation(UIElement.OpacityProperty, null);
        }

        private sealed class RowVisual
        {
            public Transform OriginalTransform { get; set; } = Transform.Identity;
            public TranslateTransform Translation { get; } = new TranslateTransform();
            public double Target { get; set; }
            public bool Hidden { get; set; }
        }
    }
}
