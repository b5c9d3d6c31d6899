/*
 * Attached properties that XAML sets to add motion. Reveal fades and slides an element in each
 * time it becomes visible, HoverLift raises it while the mouse is over it, and Switch slides a
 * checkbox template's knob. Each change callback removes its handlers before adding them, so
 * setting true twice never subscribes twice, and false detaches. All motion goes through
 * Translation and Tween and is skipped when client-area animation is off or high contrast is on.
 * In that case values jump straight to their final state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeTro.App;

/// <summary>
/// Declarative XAML attached properties keep animation local and removable. Reveal
/// starts exactly when an existing card becomes visible, which normally means when
/// a navigation choice chooses that page. A refresh leaves it unchanged and does not
/// replay the motion.
/// </summary>
public static class UiMotion
{
    public static readonly DependencyProperty RevealProperty =
        DependencyProperty.RegisterAttached(
            "Reveal", typeof(bool), typeof(UiMotion),
            new PropertyMetadata(false, RevealChanged));

    public static readonly DependencyProperty HoverLiftProperty =
        DependencyProperty.RegisterAttached(
            "HoverLift", typeof(double), typeof(UiMotion),
            new PropertyMetadata(0.0, HoverChanged));

    public static readonly DependencyProperty SwitchProperty =
        DependencyProperty.RegisterAttached(
            "Switch", typeof(bool), typeof(UiMotion),
            new PropertyMetadata(false, SwitchChanged));

    public static bool GetReveal(DependencyObject element) => (bool)element.GetValue(RevealProperty);
    public static void SetReveal(DependencyObject element, bool value) => element.SetValue(RevealProperty, value);
    public static double GetHoverLift(DependencyObject element) => (double)element.GetValue(HoverLiftProperty);
    public static void SetHoverLift(DependencyObject element, double value) => element.SetValue(HoverLiftProperty, value);
    public static bool GetSwitch(DependencyObject element) => (bool)element.GetValue(SwitchProperty);
    public static void SetSwitch(DependencyObject element, bool value) => element.SetValue(SwitchProperty, value);

    /// <summary>
    /// Read on every use, so a system setting change affects the next animation.
    /// </summary>
    private static bool Animate =>
        SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;

    /// <summary>
    /// A frozen TranslateTransform cannot be animated, so it is replaced by a modifiable copy of
    /// its current value. Any other kind of RenderTransform is replaced by a fresh
    /// TranslateTransform.
    /// </summary>
    private static TranslateTransform Translation(FrameworkElement element)
    {
        if (element.RenderTransform is TranslateTransform existing && !existing.IsFrozen)
            return existing;
        var transform = (element.RenderTransform as TranslateTransform)?.CloneCurrentValue()
                        ?? new TranslateTransform();
        element.RenderTransform = transform;
        return transform;
    }

    /// <summary>
    /// FillBehavior Stop releases the property when the animation ends, so it falls back to its
    /// local value; callers set that local value to the target first.
    /// </summary>
    private static DoubleAnimation Tween(double from, double to, int milliseconds)
    {
        return new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            // Never leave a completed animation preventing future state updates.
            FillBehavior = FillBehavior.Stop,
        };
    }

    private static void RevealChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not FrameworkElement element) return;

        // Removing first keeps a repeated true from adding a second handler.
        element.IsVisibleChanged -= VisibilityChanged;
        if ((bool)args.NewValue)
            element.IsVisibleChanged += VisibilityChanged;
    }

    private static void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        // Animation state must win over the XAML's initial value and remains
        // removable when a completed entrance transparently returns to it.
        var element = (FrameworkElement)sender;
        var translation = Translation(element);
        // Passing null clears any running animation so the local values set next take effect:
        // opacity 1 and offset 0 are the rest state.
        element.BeginAnimation(UIElement.OpacityProperty, null);
        translation.BeginAnimation(TranslateTransform.YProperty, null);
        element.Opacity = 1.0;
        translation.Y = 0.0;

        // Hiding, or disabled animation, leaves the element at rest.
        if (!(bool)args.NewValue || !Animate)
            return;

        // Opacity rises from 0.35 to 1 over 190 ms while the element slides up from 10 px to 0
        // over 240 ms, ending on the local values set above.
        element.BeginAnimation(UIElement.OpacityProperty, Tween(0.35, 1.0, 190));
        translation.BeginAnimation(
            TranslateTransform.YProperty,
            Tween(10.0, 0.0, 240));
    }

    private static void HoverChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not FrameworkElement element) return;

        element.MouseEnter -= HoverEnter;
        element.MouseLeave -= HoverLeave;
        // A zero or negative lift only detaches.
        if ((double)args.NewValue <= 0.0) return;

        element.MouseEnter += HoverEnter;
        element.MouseLeave += HoverLeave;
    }

    private static void HoverEnter(object sender, System.Windows.Input.MouseEventArgs args)
    {
        Lift((FrameworkElement)sender, true);
    }

    private static void HoverLeave(object sender, System.Windows.Input.MouseEventArgs args)
    {
        Lift((FrameworkElement)sender, false);
    }

    private static void Lift(FrameworkElement element, bool hover)
    {
        var translation = Translation(element);
        double from = translation.Y;
        // From is read before the animation is cleared, so a reversed hover starts from the
        // current animated position. Example: HoverLift 4 moves Y to −4 while hovering an enabled
        // element, and back to 0 otherwise.
        double to = hover && Animate && element.IsEnabled ? -GetHoverLift(element) : 0.0;
        translation.BeginAnimation(TranslateTransform.YProperty, null);
        // The local value is set to the target first, so the element stays there after the
        // animation stops.
        translation.Y = to;
        if (Animate)
            translation.BeginAnimation(TranslateTransform.YProperty, Tween(from, to, 150));
    }

    private static void SwitchChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not CheckBox check) return;

        check.Loaded -= SwitchLoaded;
        check.Checked -= SwitchToggled;
        check.Unchecked -= SwitchToggled;
        check.Indeterminate -= SwitchToggled;
        if (!(bool)args.NewValue) return;

        check.Loaded += SwitchLoaded;
        check.Checked += SwitchToggled;
        check.Unchecked += SwitchToggled;
        check.Indeterminate += SwitchToggled;
    }

    private static void SwitchLoaded(object sender, RoutedEventArgs args)
        => UpdateSwitch((CheckBox)sender, animate: false);

    private static void SwitchToggled(object sender, RoutedEventArgs args)
        => UpdateSwitch((CheckBox)sender, animate: true);

    private static void UpdateSwitch(CheckBox check, bool animate)
    {
        // The knob is found by the name "SwitchKnob" in the applied template; without it nothing
        // moves.
        if (check.Template?.FindName("SwitchKnob", check) is not FrameworkElement knob)
            return;
        var transform = Translation(knob);
        double from = transform.X;
        // Checked puts the knob 16 px right; unchecked and indeterminate both put it at 0.
        int to = check.IsChecked == true ? 16 : 0;
        transform.BeginAnimation(TranslateTransform.XProperty, null);
        transform.X = to;
        // The Loaded pass and toggles before load jump without sliding, so the knob is not seen
        // moving into its initial place.
        if (animate && check.IsLoaded && Animate)
            transform.BeginAnimation(TranslateTransform.XProperty, Tween(from, to, 170));
    }
}
