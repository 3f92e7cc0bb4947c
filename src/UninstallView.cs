/*
 * Builds the uninstall window's look in code, as a dark rounded plate on a shadow with layered
 * art, a logo, a title, a status sentence, a keep-data check and a row of buttons. The view does
 * no removal itself: it raises DragAsked from the top strip, CloseAsked from the close controls
 * and Cancel, and RemoveAsked with the check's state. Its host moves it on with ShowWorking and
 * then ShowResult, whose text Sentence can build from an Uninstaller result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Fenvafen.Launcher
{
    // The uninstall window's content: background art, the logo, the title,
    // a status sentence, the "keep my data" check and the buttons.
    internal sealed class UninstallView : Grid
    {
        public const double W = 560, H = 372;

        public event Action<bool> RemoveAsked;
        public event Action CloseAsked;
        public event MouseButtonEventHandler DragAsked;

        private readonly TextBlock sentence;
        private readonly Check keep;
        private readonly StackPanel buttons;
        private readonly PrimaryButton remove;
        private readonly GhostButton cancel;

        public UninstallView()
        {
            // These are W and H plus a 30-unit margin on each side (560+60, 372+60), leaving room
            // around the plate for the drop shadow; the host sizes its window from these.
            Width = 620;
            Height = 432;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

            // This black rounded border sits under the plate only to cast the drop shadow and
            // takes no clicks.
            Children.Add(new Border
            {
                Margin = new Thickness(30),
                CornerRadius = new CornerRadius(14),
                Background = Brushes.Black,
                IsHitTestVisible = false,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 30, ShadowDepth = 8, Direction = 270, Opacity = 0.62,
                    Color = Colors.Black, RenderingBias = RenderingBias.Performance
                }
            });

            var plate = new Grid { Margin = new Thickness(30), Width = W, Height = H, Background = Theme.Brush(Theme.InkDeep) };
            // Rounds the plate's corners with the same 14-unit radius as the shadow border and the
            // outline, so the art does not show past them.
            plate.Clip = new RectangleGeometry(new Rect(0, 0, W, H), 14, 14);
            Children.Add(plate);

            var art = new Image
            {
                Source = Theme.Picture("bg1b.jpg"), Stretch = Stretch.UniformToFill,
                Opacity = 0.75, IsHitTestVisible = false
            };
            RenderOptions.SetBitmapScalingMode(art, BitmapScalingMode.HighQuality);
            plate.Children.Add(art);
            // Shades the art more heavily toward the bottom, behind the text and buttons.
            plate.Children.Add(new Border
            {
                Background = Theme.Vertical(Theme.Alpha(Theme.InkDeep, 0.35), 0d, Theme.Alpha(Theme.InkDeep, 0.86), 0.55, Theme.Alpha(Theme.InkDeep, 0.96), 1d),
                IsHitTestVisible = false
            });

            // Dragging strip along the top.
            var strip = new Border
            {
                Height = 150, VerticalAlignment = VerticalAlignment.Top,
                Background = Brushes.Transparent
            };
            // The Transparent background, unlike none, lets the strip receive clicks; the corner
            // close button, added later, lies above it and takes its own presses.
            strip.MouseLeftButtonDown += (sender, e) => { if (DragAsked != null) DragAsked(this, e); };
            plate.Children.Add(strip);

            var body = new StackPanel { Margin = new Thickness(40, 22, 40, 28) };
            var logo = new Image
            {
                Source = Theme.Picture("logo.png"), Width = 236,
                HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false
            };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
            body.Children.Add(logo);

            body.Children.Add(new TrackedText(Strings.Upper(Strings.T("uninst.title")), Theme.Title,
                16.5, FontWeights.Bold, Theme.Gold, 2.2)
            { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 12) });

            // With BlockLineHeight each line is exactly 21 units, so the 42 to 63 limits hold the
            // sentence at two to three lines, and longer text is cut off rather than pushing the
            // check down.
            sentence = new TextBlock
            {
                Text = Strings.T("uninst.text"), FontFamily = Theme.Text, FontSize = 14.5,
                Foreground = Theme.Brush(Theme.Parchment), TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, LineHeight = 21,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                MinHeight = 42, MaxHeight = 63
            };
            body.Children.Add(sentence);

            keep = new Check(Strings.T("uninst.keep"), false, 13.5, 0.92)
            { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
            body.Children.Add(keep);
            plate.Children.Add(body);

            buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 30)
            };
            cancel = new GhostButton(null, Strings.T("uninst.cancel"), 44, 14, false)
            { MinWidth = 150, Margin = new Thickness(0, 0, 14, 0) };
            cancel.Click += () => { if (CloseAsked != null) CloseAsked(); };
            buttons.Children.Add(cancel);
            remove = new PrimaryButton(212, 44, 15, true);
            remove.Set(Strings.T("uninst.remove"), true);
            // The check's state is read at click time and passed to the host as the keep-data
            // choice.
            remove.Click += () => { if (RemoveAsked != null) RemoveAsked(keep.On); };
            buttons.Children.Add(remove);
            plate.Children.Add(buttons);

            // Close button in the corner.
            var close = new IconButton(Icons.Close, 17, Theme.Rgb(0xA83424),
                Colors.White, false, 34)
            { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 10, 10, 0) };
            close.Click += () => { if (CloseAsked != null) CloseAsked(); };
            plate.Children.Add(close);

            // Added last so the gold outline draws over all the plate's other children.
            plate.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
                IsHitTestVisible = false,
                BorderBrush = Theme.Vertical(Theme.Alpha(Theme.Gold, 0.42), 0d, Theme.Alpha(Theme.Gold, 0.14), 0.5, Theme.Alpha(Theme.Gold, 0.26), 1d)
            });
        }

        public void ShowWorking()
        {
            sentence.Text = Strings.T("uninst.working");
            keep.Visibility = Visibility.Hidden;
            // Cancel is collapsed so the remove button, relabelled with the working text, stands
            // alone in the centred row.
            cancel.Visibility = Visibility.Collapsed;
            remove.Set(Strings.T("uninst.working"), false);
        }

        public void ShowResult(string text, bool trouble, bool again)
        {
            sentence.Text = text;
            sentence.Foreground = Theme.Brush(trouble ? Theme.Danger : Theme.Parchment);
            // The check is shown again only when removal may be retried.
            keep.Visibility = again ? Visibility.Visible : Visibility.Hidden;
            // The row is rebuilt: with again, the same cancel and remove buttons go back and
            // remove gets its first label again; otherwise a new Close button that raises
            // CloseAsked replaces both, so no further removal can start from this view.
            buttons.Children.Clear();
            if (again)
            {
                cancel.Visibility = Visibility.Visible;
                buttons.Children.Add(cancel);
                remove.Set(Strings.T("uninst.remove"), true);
                buttons.Children.Add(remove);
            }
            else
            {
                var close = new PrimaryButton(212, 44, 15, false);
                close.Set(Strings.T("uninst.close"), true);
                close.Click += () => { if (CloseAsked != null) CloseAsked(); };
                buttons.Children.Add(close);
            }
        }

        public static string Sentence(Uninstaller.Result result, bool kept)
        {
            // Done gets a second line with the shortened user-data path when data was kept; any
            // kind not listed, Failed among them, falls to the default and includes result.Detail.
            switch (result.Kind)
            {
                case Uninstaller.Kind.Done:
                    return Strings.T("uninst.done") + (kept ? "\n" + Strings.T("uninst.kept", Docks.Shorten(Paths.UserData)) : "");
                case Uninstaller.Kind.Running:
                    return Strings.T("uninst.running");
                case Uninstaller.Kind.Refused:
                    return Strings.T("uninst.refused");
                default:
                    return Strings.T("uninst.failed", result.Detail);
            }
        }
    }
}
