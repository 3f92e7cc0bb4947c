/*
 * Builds the launcher's pointer-driven controls on one base class. Clickable turns mouse enter,
 * leave, left press and left release into the virtual Hover and Press hooks and raises Click, and
 * each button subclass overrides those hooks to animate its own brushes or layers through
 * Motion.To. A click fires only when the press began while the control was enabled and the release
 * lands inside its bounds. Check and Choice each keep a flag and repaint from it together with
 * hover state, and Check toggles itself on every click. ProgressLine is separate: it draws a
 * rounded track in OnRender from three render-affecting dependency properties that its Set method
 * animates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Fenvafen.Launcher;

/// <summary>
///     A border that acts as a button: it passes pointer hover and press on to its subclasses and raises
///     <see cref="Click" /> when the left button is released over it.
/// </summary>
internal class Clickable : Border
{
    /// <summary>
    /// Set only when a left press starts while enabled, and cleared on the next left release.
    /// OnMouseLeave reads it to drop the pressed look but leaves it set.
    /// </summary>
    private bool pressed;

    public event System.Action Click;

    private bool enabled = true;

    /// <summary>
    /// Disabling turns both hooks off and shows the arrow cursor. Re-enabling restores the hand
    /// and, if the pointer is already over the control, replays the hover so it does not wait for a
    /// fresh mouse enter.
    /// </summary>
    public bool Enabled
    {
        get
        {
            return enabled;
        }
        set
        {
            enabled = value;
            base.Cursor = (value ? Cursors.Hand : Cursors.Arrow);
            if (!value)
            {
                Hover(on: false);
                Press(on: false);
            }
            else if (base.IsMouseOver)
            {
                Hover(on: true);
            }
        }
    }

    public Clickable()
    {
        // A transparent background, unlike a null one, makes the whole border hit-testable, so
        // gaps between child elements still receive the mouse events below.
        Background = Brushes.Transparent;
        base.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Callers may invoke this directly as well as through the mouse path. It does nothing while
    /// disabled or when no handler is attached.
    /// </summary>
    public void Fire()
    {
        if (enabled && Click != null)
        {
            Click();
        }
    }

    /// <summary>
    /// Empty by default. It receives false on leave even while disabled, so overrides must accept
    /// an off call that was never preceded by an on call.
    /// </summary>
    protected virtual void Hover(bool on)
    {
    }

    /// <summary>
    /// Receives true only for a press that began while enabled, and false on release, on leave
    /// while pressed, and on disabling.
    /// </summary>
    protected virtual void Press(bool on)
    {
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        if (enabled)
        {
            Hover(on: true);
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // Leave is not gated on enabled the way enter is; turning hover off when it is already off
        // only replays the rest look.
        Hover(on: false);
        if (pressed)
        {
            Press(on: false);
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Marked handled even when disabled, so the press never bubbles on to ancestor elements.
        e.Handled = true;
        if (enabled)
        {
            pressed = true;
            // Capture routes the matching button-up here even if the pointer is released outside
            // the control.
            CaptureMouse();
            Press(on: true);
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (pressed)
        {
            pressed = false;
            // Under capture IsMouseOver stays true wherever the pointer is, so the release point
            // is tested against the control's own bounds; a release outside it cancels the click.
            bool mouseOver = new Rect(base.RenderSize).Contains(e.GetPosition(this));
            ReleaseMouseCapture();
            Press(on: false);
            if (mouseOver)
            {
                Fire();
            }
        }
    }
}

/// <summary>
///     The wide gold button, with a warm wash on hover and a slight settle on press. While its action cannot be
///     used it shows a dim plate instead of the gold face.
/// </summary>
internal sealed class PrimaryButton : Clickable
{
    /// <summary>
    /// The layers are stacked in the grid from back to front as glow, plate, face, shine and wash,
    /// with the text host last. Set cross-fades face and shine against plate to switch between the
    /// usable and unusable looks.
    /// </summary>
    private readonly Border plate;

    private readonly Border face;

    private readonly Border shine;

    private readonly Border wash;

    private readonly Border glow;

    private readonly TrackedTextHost host;

    /// <summary>
    /// Kept so Set can size each new label; Set also passes fontSize × 0.11 as the last text
    /// argument, which is 1.76 for a size of 16.
    /// </summary>
    private readonly double fontSize;

    private readonly bool danger;

    /// <summary>
    /// Mirrors the last canPress given to Set, and Hover and Press read it. It starts true, which
    /// matches the initial layer opacities: face visible and plate hidden.
    /// </summary>
    private bool active = true;

    public string Label { get; private set; }

    public PrimaryButton(double width, double height, double fontSize, bool danger = false)
    {
        this.fontSize = fontSize;
        this.danger = danger;
        base.Width = width;
        base.Height = height;
        Grid grid = new Grid();
        base.Child = grid;
        // Short buttons round to half their height and taller ones cap at 11. A height of 18 gives
        // 9, and a height of 44 gives 11.
        double radius = System.Math.Min(11.0, height / 2.0);
        // A blurred, inset fill of the accent colour sits behind everything as a halo. Its resting
        // opacity of 0.42 is the same rest value that Hover and Set return to.
        glow = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = Theme.Brush(danger ? Theme.RedBright : Theme.GoldMid),
            Margin = new Thickness(10.0, 12.0, 10.0, 4.0),
            Effect = new System.Windows.Media.Effects.BlurEffect
            {
                Radius = 26.0,
                KernelType = System.Windows.Media.Effects.KernelType.Gaussian,
                RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance
            },
            Opacity = 0.42,
            IsHitTestVisible = false
        };
        grid.Children.Add(glow);
        // Starts invisible; Set fades it in only when the button cannot be pressed.
        plate = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = Theme.Brush(Theme.Rgb(0x1C1611), 0.86),
            BorderBrush = Theme.Vertical(Theme.Alpha(Theme.Gold, 0.5), 0.0, Theme.Alpha(Theme.Gold, 0.18), 1.0),
            BorderThickness = new Thickness(1.0),
            Opacity = 0.0
        };
        grid.Children.Add(plate);
        face = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = (danger ? Theme.Vertical(Theme.Rgb(0xC9523C), 0.0, Theme.Rgb(0xA23726), 0.46, Theme.Rgb(0x6E2016), 1.0) : Theme.Vertical(Theme.Rgb(0xFBEBC2), 0.0, Theme.Rgb(0xEACB84), 0.46, Theme.Rgb(0xC9983F), 1.0))
        };
        grid.Children.Add(face);
        shine = new Border
        {
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1.0),
            IsHitTestVisible = false,
            BorderBrush = (danger ? Theme.Vertical(Theme.Alpha(Colors.White, 0.45), 0.0, Theme.Alpha(Colors.White, 0.1), 0.5, Theme.Alpha(Theme.Rgb(0x2E0C08), 0.65), 1.0) : Theme.Vertical(Theme.Alpha(Colors.White, 0.85), 0.0, Theme.Alpha(Colors.White, 0.1), 0.5, Theme.Alpha(Theme.Rgb(0x6B4A12), 0.65), 1.0))
        };
        grid.Children.Add(shine);
        wash = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = Brushes.White,
            Opacity = 0.0,
            IsHitTestVisible = false
        };
        grid.Children.Add(wash);
        host = new TrackedTextHost();
        grid.Children.Add(host);
        // Press casts RenderTransform to TranslateTransform to nudge the button down, so it must
        // stay that type.
        base.RenderTransform = new TranslateTransform();
    }

    /// <summary>
    /// Changes the label and the usable state in one call, and every layer fade lasts 180. The
    /// glow's target reads IsMouseOver, so a pointer already over a newly usable button gets the
    /// brighter 0.78 halo at once.
    /// </summary>
    public void Set(string label, bool canPress)
    {
        Label = label;
        active = canPress;
        // active is assigned before Enabled because the setter calls Hover and Press, and those
        // overrides must already see the new state.
        Enabled = canPress;
        // Usable buttons get dark text, or light text on the danger variant, over the face.
        // Unusable ones get dimmed gold text over the plate.
        host.Show(new TrackedText(Strings.Upper(label), Theme.Title, fontSize, FontWeights.Bold, canPress ? (danger ? Theme.Rgb(0xFFF1DC) : Theme.Rgb(0x2A1A08)) : Theme.Alpha(Theme.Gold, 0.78), fontSize * 0.11));
        Motion.To(face, UIElement.OpacityProperty, canPress ? 1.0 : 0.0, 180);
        Motion.To(shine, UIElement.OpacityProperty, canPress ? 1.0 : 0.0, 180);
        Motion.To(plate, UIElement.OpacityProperty, canPress ? 0.0 : 1.0, 180);
        Motion.To(glow, UIElement.OpacityProperty, canPress ? (base.IsMouseOver ? 0.78 : 0.42) : 0.0, 180);
    }

    protected override void Hover(bool on)
    {
        // An unusable button is treated as never hovered, so the wash stays off and the glow is
        // driven to 0.
        if (!active)
        {
            on = false;
        }
        Motion.To(wash, UIElement.OpacityProperty, on ? 0.16 : 0.0, 140);
        // Active values: under the pointer the wash goes to 0.16 and the glow to 0.78; away from
        // it they go to 0 and 0.42.
        Motion.To(glow, UIElement.OpacityProperty, active ? (on ? 0.78 : 0.42) : 0.0, 160);
    }

    protected override void Press(bool on)
    {
        ((TranslateTransform)base.RenderTransform).Y = (on ? 1.0 : 0.0);
        if (active)
        {
            // The wash clears quickly while pressed. On release it returns to 0.16 only if
            // IsMouseOver is still true.
            Motion.To(wash, UIElement.OpacityProperty, on ? 0.0 : (base.IsMouseOver ? 0.16 : 0.0), 60);
        }
    }
}

/// <summary>
///     Centres a single piece of <see cref="TrackedText" />, replacing whatever it showed before.
/// </summary>
internal sealed class TrackedTextHost : Grid
{
    public TrackedTextHost()
    {
        // Hit testing skips this grid and the text it holds.
        base.IsHitTestVisible = false;
    }

    public void Show(TrackedText text)
    {
        // Clearing first keeps at most one child, so each PrimaryButton.Set replaces the label
        // instead of stacking a new one on top.
        base.Children.Clear();
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        base.Children.Add(text);
    }
}

/// <summary>
///     An icon-only control whose background and icon ease to the given colours on hover.
/// </summary>
internal sealed class IconButton : Clickable
{
    private readonly SolidColorBrush ink;

    private readonly Color hoverBack;

    private readonly Color hoverInk;

    private readonly Color restInk;

    /// <summary>
    /// A fresh mutable brush, not the frozen Brushes.Transparent, so Hover can change its colour.
    /// </summary>
    private readonly SolidColorBrush back = new SolidColorBrush(Colors.Transparent);

    public IconButton(string icon, double size, Color hoverBack, Color hoverInk, bool filled = false, double box = 34.0)
    {
        this.hoverBack = hoverBack;
        this.hoverInk = hoverInk;
        // The rest icon colour is fixed parchment at 0.78. Hover eases both back and ink toward
        // the constructor's colours over 120.
        restInk = Theme.Alpha(Theme.Parchment, 0.78);
        ink = new SolidColorBrush(restInk);
        // The box is slightly wider than tall; the default 34 gives 38 wide by 32 high.
        base.Width = box + 4.0;
        base.Height = box - 2.0;
        base.CornerRadius = new CornerRadius(8.0);
        Background = back;
        Path path = Theme.Icon(icon, size, ink, filled, 1.7);
        path.HorizontalAlignment = HorizontalAlignment.Center;
        path.VerticalAlignment = VerticalAlignment.Center;
        base.Child = path;
    }

    protected override void Hover(bool on)
    {
        Motion.To(back, on ? hoverBack : Colors.Transparent, 120);
        Motion.To(ink, on ? hoverInk : restInk, 120);
    }
}

/// <summary>
///     A text-only control: it warms under the pointer and shows a gold line beneath it.
/// </summary>
internal sealed class NavLink : Clickable
{
    private readonly TrackedText text;

    private readonly Border line;

    public NavLink(string label)
    {
        Grid grid = new Grid
        {
            Margin = new Thickness(0.0, 0.0, 0.0, 0.0)
        };
        // The rest colour here must match the one Hover returns to, so the look after the pointer
        // leaves equals the initial look.
        text = new TrackedText(Strings.Upper(label), Theme.Text, 12.0, FontWeights.Bold, Theme.Alpha(Theme.Parchment, 0.8), 1.3)
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        // The underline sits 5 units above the bottom of the 34-high link and starts invisible;
        // Hover fades it to 0.9.
        line = new Border
        {
            Height = 1.5,
            Background = Theme.Brush(Theme.Gold),
            VerticalAlignment = VerticalAlignment.Bottom,
            Opacity = 0.0,
            Margin = new Thickness(0.0, 0.0, 0.0, 5.0)
        };
        grid.Children.Add(text);
        grid.Children.Add(line);
        base.Child = grid;
        Padding = new Thickness(0.0, 0.0, 0.0, 0.0);
        base.Height = 34.0;
        // Adds 26 units of space after each link.
        base.Margin = new Thickness(0.0, 0.0, 26.0, 0.0);
    }

    protected override void Hover(bool on)
    {
        // Recolours the text's own Fill, so both the text and the underline change over the same
        // 120.
        Motion.To(text.Fill, on ? Theme.GoldLight : Theme.Alpha(Theme.Parchment, 0.8), 120);
        Motion.To(line, UIElement.OpacityProperty, on ? 0.9 : 0.0, 120);
    }
}

/// <summary>
///     A small bordered plate with an optional icon and a label, whose edge and text warm to gold as the pointer
///     crosses.
/// </summary>
internal sealed class GhostButton : Clickable
{
    private readonly TextBlock word;

    private readonly bool filledIcon;

    /// <summary>
    /// Instance brushes shared by the border, label and icon, so one colour change in Hover reaches
    /// every element that uses them.
    /// </summary>
    private readonly SolidColorBrush back = new SolidColorBrush(Theme.Alpha(Colors.White, 0.04));

    private readonly SolidColorBrush edge = new SolidColorBrush(Theme.Alpha(Theme.Gold, 0.34));

    private readonly SolidColorBrush ink = new SolidColorBrush(Theme.Alpha(Theme.Parchment, 0.92));

    /// <summary>
    /// A fixed 16-unit box with an 8-unit gap before the label. SetIcon collapses it when there is
    /// no icon, which removes the gap too.
    /// </summary>
    private readonly Grid iconHost = new Grid
    {
        Width = 16.0,
        Height = 16.0,
        Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
        VerticalAlignment = VerticalAlignment.Center
    };

    public GhostButton(string icon, string label, double height = 34.0, double fontSize = 13.0, bool filledIcon = false)
    {
        this.filledIcon = filledIcon;
        base.Height = height;
        // Half the height, capped at 9 by a strict test: height 16 gives 8, height 20 gives 10,
        // and height 22 gives 9.
        base.CornerRadius = new CornerRadius((height / 2.0 > 10.0) ? 9.0 : (height / 2.0));
        Background = back;
        BorderBrush = edge;
        BorderThickness = new Thickness(1.0);
        Padding = new Thickness(13.0, 0.0, 15.0, 0.0);
        StackPanel stackPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        stackPanel.Children.Add(iconHost);
        word = new TextBlock
        {
            Text = label,
            FontFamily = Theme.Text,
            FontWeight = FontWeights.Bold,
            FontSize = fontSize,
            Foreground = ink,
            VerticalAlignment = VerticalAlignment.Center
        };
        stackPanel.Children.Add(word);
        base.Child = stackPanel;
        SetIcon(icon);
    }

    public void Set(string icon, string label, bool filled = false)
    {
        word.Text = label;
        SetIcon(icon, filled);
    }

    /// <summary>
    /// A null filled means the constructor's filledIcon is used. Set always passes a bool, which
    /// defaults to false, so after Set the constructor's choice no longer applies.
    /// </summary>
    private void SetIcon(string icon, bool? filled = null)
    {
        iconHost.Children.Clear();
        if (icon == null)
        {
            iconHost.Visibility = Visibility.Collapsed;
            return;
        }
        iconHost.Visibility = Visibility.Visible;
        // Built with the shared ink brush, so the icon warms together with the label.
        Path path = Theme.Icon(icon, 16.0, ink, filled ?? filledIcon, 1.9);
        path.HorizontalAlignment = HorizontalAlignment.Center;
        path.VerticalAlignment = VerticalAlignment.Center;
        iconHost.Children.Add(path);
    }

    protected override void Hover(bool on)
    {
        // Both hue and alpha change: white at 0.04 at rest, and gold at 0.14 under the pointer.
        Motion.To(back, Theme.Alpha(on ? Theme.Gold : Colors.White, on ? 0.14 : 0.04), 120);
        Motion.To(edge, Theme.Alpha(Theme.Gold, on ? 0.75 : 0.34), 120);
        Motion.To(ink, on ? Theme.GoldLight : Theme.Alpha(Theme.Parchment, 0.92), 120);
    }
}

/// <summary>
///     A gold-bordered square beside its label that fills gold with a drawn tick when on. Every click toggles it
///     and raises <see cref="Changed" />.
/// </summary>
internal sealed class Check : Clickable
{
    private readonly SolidColorBrush fill = new SolidColorBrush();

    private readonly SolidColorBrush edge = new SolidColorBrush();

    private readonly SolidColorBrush ink;

    private readonly Path tick;

    /// <summary>
    /// The label's rest colour is parchment at the constructor's opacity, which is 0.8 by default.
    /// </summary>
    private readonly Color restInk;

    private bool on;

    public event System.Action<bool> Changed;

    public bool On
    {
        get
        {
            return on;
        }
        set
        {
            on = value;
            Paint(base.IsMouseOver, 120);
        }
    }

    public Check(string label, bool on, double fontSize = 12.5, double opacity = 0.8)
    {
        // Assigned to the field rather than to On, so no repaint runs before the brushes and tick
        // exist. The Paint call below then sets the first colours instantly, with 0.
        this.on = on;
        restInk = Theme.Alpha(Theme.Parchment, opacity);
        ink = new SolidColorBrush(restInk);
        StackPanel stackPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid grid = new Grid
        {
            Width = 17.0,
            Height = 17.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(4.5),
            Background = fill,
            BorderBrush = edge,
            BorderThickness = new Thickness(1.0)
        });
        // The tick is drawn in dark ink on top of the box. Paint only shows or hides it through
        // opacity.
        tick = Theme.Icon(Icons.Check, 13.0, Theme.Brush(Theme.Rgb(0x2A1A08)), filled: false, 2.6);
        tick.HorizontalAlignment = HorizontalAlignment.Center;
        tick.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(tick);
        stackPanel.Children.Add(grid);
        stackPanel.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = Theme.Text,
            FontSize = fontSize,
            Foreground = ink,
            Margin = new Thickness(9.0, 0.0, 0.0, 1.0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        base.Child = stackPanel;
        Padding = new Thickness(2.0, 3.0, 4.0, 3.0);
        Paint(hover: false, 0);
        // Subscribing to its own Click makes every accepted click toggle the box.
        base.Click += Toggle;
    }

    /// <summary>
    /// Fill and border take the gold look whenever the box is on, whatever the hover. When off, the
    /// border brightens from 0.5 to 0.85 on hover. The label follows hover alone.
    /// </summary>
    private void Paint(bool hover, int milliseconds)
    {
        Motion.To(fill, on ? Theme.GoldMid : Theme.Alpha(Colors.Black, 0.35), milliseconds);
        Motion.To(edge, on ? Theme.GoldLight : Theme.Alpha(Theme.Gold, hover ? 0.85 : 0.5), milliseconds);
        Motion.To(ink, hover ? Theme.GoldLight : restInk, milliseconds);
        // The tick switches instantly while the colours ease, so it can appear before the gold
        // fill has finished.
        tick.Opacity = (on ? 1.0 : 0.0);
    }

    protected override void Hover(bool hover)
    {
        Paint(hover, 120);
    }

    private void Toggle()
    {
        // Going through On repaints with the current IsMouseOver. Changed then receives the new
        // value; setting On from code repaints without raising Changed.
        On = !on;
        if (Changed != null)
        {
            Changed(on);
        }
    }
}

/// <summary>
///     One button of a set of choices. It shows whether it is <see cref="Chosen" /> and carries the
///     <see cref="Value" /> it stands for; whatever owns the set decides which one is chosen.
/// </summary>
internal sealed class Choice : Clickable
{
    private bool chosen;

    /// <summary>
    /// Carried only for the owner of the set; nothing in this class reads it.
    /// </summary>
    public readonly object Value;

    private readonly SolidColorBrush back = new SolidColorBrush();

    private readonly SolidColorBrush edge = new SolidColorBrush();

    private readonly SolidColorBrush ink = new SolidColorBrush();

    public bool Chosen
    {
        get
        {
            return chosen;
        }
        set
        {
            chosen = value;
            // Repaints over 140 but raises no event and leaves sibling choices untouched.
            Paint(base.IsMouseOver, 140);
        }
    }

    public Choice(string label, object value, double height = 34.0, double fontSize = 13.0)
    {
        Value = value;
        base.Height = height;
        base.CornerRadius = new CornerRadius(9.0);
        Background = back;
        BorderBrush = edge;
        BorderThickness = new Thickness(1.0);
        base.Child = new TextBlock
        {
            Text = label,
            FontFamily = Theme.Text,
            FontSize = fontSize,
            FontWeight = FontWeights.Bold,
            Foreground = ink,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Paint(hover: false, 0);
    }

    private void Paint(bool hover, int milliseconds)
    {
        // The chosen look ignores hover: gold background at 0.2, edge at 0.85, light gold text. An
        // unchosen button brightens on hover from 0.035 to 0.09 background and from 0.16 to 0.4
        // edge.
        Motion.To(back, chosen ? Theme.Alpha(Theme.Gold, 0.2) : Theme.Alpha(Colors.White, hover ? 0.09 : 0.035), milliseconds);
        Motion.To(edge, chosen ? Theme.Alpha(Theme.Gold, 0.85) : Theme.Alpha(Theme.Gold, hover ? 0.4 : 0.16), milliseconds);
        Motion.To(ink, chosen ? Theme.GoldLight : Theme.Alpha(Theme.Parchment, hover ? 0.95 : 0.74), milliseconds);
    }

    protected override void Hover(bool on)
    {
        Paint(on, 120);
    }
}

/// <summary>
///     A single slim gold line: at rest it is a faint track, while busy it is lit. Measured work fills the line
///     from the left with a passing sheen; work without a measure slides a short bright segment along it on a
///     1.9 s cycle, which stands still when motion is switched off.
/// </summary>
internal sealed class ProgressLine : FrameworkElement
{
    /// <summary>
    /// Shown is the displayed fill fraction from 0 to 1, Phase is the 0 to 1 position in the cycle
    /// (0.55 when still), and Glow is the opacity of the whole lit layer. AffectsRender makes every
    /// change, animated ones included, trigger a redraw.
    /// </summary>
    public static readonly DependencyProperty ShownProperty = DependencyProperty.Register("Shown", typeof(double), typeof(ProgressLine), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PhaseProperty = DependencyProperty.Register("Phase", typeof(double), typeof(ProgressLine), new FrameworkPropertyMetadata(0.55, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GlowProperty = DependencyProperty.Register("Glow", typeof(double), typeof(ProgressLine), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    private bool busy;

    /// <summary>
    /// False when the last Set received a negative fraction; OnRender then draws the sliding
    /// segment instead of the fill.
    /// </summary>
    private bool measured = true;

    private readonly Brush track = Theme.Brush(Theme.Parchment, 0.16);

    public ProgressLine()
    {
        base.Height = 6.0;
        base.SnapsToDevicePixels = true;
        base.IsHitTestVisible = false;
    }

    public void Set(bool busy, double fraction)
    {
        bool wasBusy = this.busy;
        this.busy = busy;
        measured = fraction >= 0.0;
        // Measured fractions are clamped, so 1.4 becomes 1. The target is 0 whenever the line is
        // idle or the work is unmeasured.
        double target = ((busy && measured) ? System.Math.Max(0.0, System.Math.Min(1.0, fraction)) : 0.0);
        // Jumps instead of easing when work starts, when it stops, or when the fill would move
        // backwards. With Shown at 0.3 during work, a new 0.5 eases over 260 and a new 0.2 jumps.
        if (!wasBusy || !busy || target < (double)GetValue(ShownProperty))
        {
            // A running animation takes precedence over local values, so it is removed first or
            // the SetValue below would stay hidden.
            BeginAnimation(ShownProperty, null);
            SetValue(ShownProperty, target);
        }
        else
        {
            Motion.To(this, ShownProperty, target, 260);
        }
        Motion.To(this, GlowProperty, busy ? 1.0 : 0.0, 220);
        // The cycle starts or stops only when busy changes, so repeated Set calls during work do
        // not restart it.
        if (busy != wasBusy)
        {
            if (busy && !Motion.Off)
            {
                DoubleAnimation doubleAnimation = new DoubleAnimation(0.0, 1.0, System.TimeSpan.FromMilliseconds(1900.0))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                // Limits this endless animation to 30 frames per second.
                Timeline.SetDesiredFrameRate(doubleAnimation, 30);
                BeginAnimation(PhaseProperty, doubleAnimation);
            }
            else
            {
                // Removing the animation returns Phase to its registered default of 0.55, the
                // still position.
                BeginAnimation(PhaseProperty, null);
            }
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
        double width = base.ActualWidth;
        double height = base.ActualHeight;
        double radius = height / 2.0;
        // Nothing is drawn before the element has a width.
        if (!(width <= 0.0))
        {
            context.DrawRoundedRectangle(track, null, new Rect(0.0, 0.0, width, height), radius, radius);
            double glow = (double)GetValue(GlowProperty);
            double phase = (double)GetValue(PhaseProperty);
            // The lit layer is skipped once Glow has faded to nearly nothing.
            if (!(glow <= 0.001))
            {
                context.PushOpacity(glow);
                if (measured)
                {
                    double shown = (double)GetValue(ShownProperty);
                    // The fill is never narrower than the height, so a tiny fraction still shows a
                    // round cap: width 300 at 0.01 draws 6, not 3.
                    double filled = System.Math.Max(height, width * shown);
                    Rect rectangle = new Rect(0.0, 0.0, filled, height);
                    context.DrawRoundedRectangle(Theme.Horizontal(Theme.GoldDeep, 0.0, Theme.GoldMid, 0.6, Theme.GoldLight, 1.0), null, rectangle, radius, radius);
                    // Clips the sheen to the filled shape; the first Pop below removes this clip.
                    context.PushClip(new RectangleGeometry(rectangle, radius, radius));
                    double sheenWidth = 110.0;
                    // At phase 0 the sheen sits just left of the fill, and at phase 1 it has
                    // passed the fill's right end. With a fill of 200, phase 0.5 puts its left
                    // edge at 45.
                    double sheenLeft = (0.0 - sheenWidth) + (filled + sheenWidth) * phase;
                    LinearGradientBrush linearGradientBrush = new LinearGradientBrush(Theme.Alpha(Colors.White, 0.0), Theme.Alpha(Colors.White, 0.0), 0.0)
                    {
                        MappingMode = BrushMappingMode.Absolute,
                        StartPoint = new Point(sheenLeft, 0.0),
                        EndPoint = new Point(sheenLeft + sheenWidth, 0.0)
                    };
                    // Replaces the constructor's two stops with a clear–white–clear ramp that
                    // peaks at 0.7 in the middle.
                    linearGradientBrush.GradientStops.Clear();
                    linearGradientBrush.GradientStops.Add(new GradientStop(Theme.Alpha(Colors.White, 0.0), 0.0));
                    linearGradientBrush.GradientStops.Add(new GradientStop(Theme.Alpha(Colors.White, 0.7), 0.5));
                    linearGradientBrush.GradientStops.Add(new GradientStop(Theme.Alpha(Colors.White, 0.0), 1.0));
                    context.DrawRectangle(linearGradientBrush, null, new Rect(sheenLeft, 0.0, sheenWidth, height));
                    context.Pop();
                    // A glowing knob marks the end of the fill: a halo of 2.2 times the height
                    // around a solid core just under the line's radius.
                    Point center = new Point(filled - radius, radius);
                    RadialGradientBrush radialGradientBrush = new RadialGradientBrush(Theme.Alpha(Theme.Rgb(0xFFF3D0), 0.55), Theme.Alpha(Theme.Rgb(0xFFF3D0), 0.0));
                    context.DrawEllipse(radialGradientBrush, null, center, height * 2.2, height * 2.2);
                    context.DrawEllipse(Theme.Brush(Theme.Rgb(0xFFF8E4)), null, center, radius * 0.95, radius * 0.95);
                }
                else
                {
                    // The segment is 26% of the width and travels from fully off the left to fully
                    // off the right. With width 300 it is 78 long; at phase 0.55 it spans about
                    // 130 to 208.
                    double segment = width * 0.26;
                    double start = (width + segment) * phase - segment;
                    double end = start + segment;
                    start = System.Math.Max(0.0, start);
                    end = System.Math.Min(width, end);
                    // After trimming to the track, pieces no longer than the height are skipped,
                    // so no thin sliver shows at either end.
                    if (end - start > height)
                    {
                        context.DrawRoundedRectangle(Theme.Horizontal(Theme.Alpha(Theme.GoldDeep, 0.2), 0.0, Theme.GoldLight, 0.5, Theme.Alpha(Theme.GoldDeep, 0.2), 1.0), null, new Rect(start, 0.0, end - start, height), radius, radius);
                    }
                }
                // Removes the opacity pushed for Glow.
                context.Pop();
            }
        }
    }
}
