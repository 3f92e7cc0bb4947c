/*
 * Builds the launcher's whole window as one WPF Grid: a rounded, shadowed card with a cross-fading
 * background picture under shading layers, a Canvas of controls at fixed positions, and an overlay
 * for the language menu and settings sheet. Build creates every control and can run again, so
 * SetDock, SetPane, SetFooter and SetCanVerify first store their input in fields and then draw it;
 * a rebuild redraws from those fields. User actions leave through the public events, and settings
 * choices write straight into the shared Settings object before raising SettingsChanged. Tick
 * refreshes event countdowns or redraws the pane, and NextPicture fades the backdrop and every
 * Glass pane together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Fenvafen.Launcher
{
    internal sealed class LauncherView : Grid
    {
        /// <summary>
        /// W and H are the card's size, and every Canvas coordinate below is measured from the
        /// card's top-left corner, not the window's, because the shadow margin sits outside the
        /// card.
        /// </summary>
        private const double W = Theme.Width, H = Theme.Height;
        /// <summary>
        /// The right-hand column, the primary button and the install row all share ColumnLeft and
        /// ColumnWidth, so they line up on one edge; Left is the left edge of the logo, nav, hero
        /// and dock text. For example, dock text 636 wide from Left 48 ends at 684, which leaves 40
        /// before the column at 724.
        /// </summary>
        private const double ColumnLeft = 724, ColumnWidth = 340, Left = 48;

        // The three pictures rotate so the launcher doesn't stand still while a
        // player reads the news.
        private static readonly string[] Pictures = { "bg1", "bg2", "bg3" };

        /// <summary>
        /// The clipped, rounded surface that everything visible is drawn on; the outer Grid only
        /// adds room for the shadow.
        /// </summary>
        private readonly Grid card = new Grid();
        /// <summary>
        /// Two layers for cross-fading: pictureBelow shows the current picture and pictureAbove
        /// fades the next one in over it, then hands its source down.
        /// </summary>
        private readonly Image pictureBelow = new Image(), pictureAbove = new Image();
        /// <summary>
        /// Absolutely placed controls; Build clears and refills it, so nothing outside Build should
        /// keep children here.
        /// </summary>
        private readonly Canvas ui = new Canvas();
        /// <summary>
        /// Holds the scrim, language menu and settings sheet; it is drawn above ui and stays
        /// collapsed while neither is open.
        /// </summary>
        private readonly Grid overlay = new Grid();
        /// <summary>
        /// Glass panes whose blurred backdrop has to follow picture changes; Build clears it and
        /// adds the column's glass.
        /// </summary>
        private readonly List<Glass> panes = new List<Glass>();
        /// <summary>
        /// Last dock state handed to SetDock, kept so that a rebuild shows the same state again.
        /// </summary>
        private DockState dock = new DockState();
        private string footer = "";
        /// <summary>
        /// One countdown updater per event row on screen; ShowPane and Build clear it, EventRow
        /// adds to it, and Tick runs each one.
        /// </summary>
        private readonly List<Action<long>> tickers = new List<Action<long>>();
        /// <summary>
        /// The EventsKey value the current event list was drawn with; Tick redraws when a fresh key
        /// differs.
        /// </summary>
        private string eventsKey = "";
        /// <summary>
        /// Kept as fields so a click can re-mark every choice in its group; both are cleared when
        /// BuildSettings runs again.
        /// </summary>
        private readonly List<Choice> modeChoices = new List<Choice>();
        private readonly List<Choice> sizeChoices = new List<Choice>();
        /// <summary>
        /// When set before the settings sheet is built, these sizes are offered instead of the ones
        /// Display.Modes reports.
        /// </summary>
        public static List<Display.Mode> Offered;
        /// <summary>
        /// Remembered so that a verify button created by a later rebuild gets the same enabled
        /// state.
        /// </summary>
        private bool canVerify = true;

        private readonly Settings settings;
        /// <summary>
        /// Index into Pictures of the picture now fully shown; a rebuilt Glass starts from it.
        /// </summary>
        private int picture;
        /// <summary>
        /// True while a cross-fade runs, so NextPicture does not start a second one over it.
        /// </summary>
        private bool fading;
        /// <summary>
        /// Latest pane data; null until SetPane is called, and SetPane may also pass null.
        /// </summary>
        private PaneData pane;
        /// <summary>
        /// Separates "no data asked for yet", which shows an ellipsis, from data that came back
        /// null, unreached or empty, which shows a message.
        /// </summary>
        private bool paneAsked;
        private TextBlock titleText, extraText, detailText, footerText;
        private Grid titleIcon;
        private ProgressLine line;
        private PrimaryButton button;
        private Check installCheck, desktopCheck;
        private Grid installRow;
        private GhostButton side;
        private Border pill;
        private Clickable languageButton;
        private StackPanel column;
        private Glass columnGlass;
        private Clickable hero;
        private bool settingsOpen, languagesOpen;
        private Border scrim, languageMenu, settingsSheet;
        private GhostButton verifyButton;

        /// <summary>
        /// Settings changes are written into the Settings object before SettingsChanged fires, so a
        /// handler reads the new values from it.
        /// </summary>
        public event Action Primary, Side, Minimize, CloseAsked, VerifyAsked, FolderAsked, SettingsChanged;
        public event Action<string> LanguageChosen, Link;
        public event Action<bool> DesktopShortcutAsked;
        public event MouseButtonEventHandler DragAsked;

        public LauncherView(Settings settings)
        {
            // The same Settings instance is read and written by the checkboxes and choices, so
            // changes show up wherever it is shared.
            this.settings = settings;
            // Theme.Shadow on each side is the room the shadow fades into.
            Width = W + 2 * Theme.Shadow;
            Height = H + 2 * Theme.Shadow;
            // Layout rounding and pixel snapping keep the one-pixel borders and rules sharp
            // instead of smeared across two pixel rows.
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
            TextOptions.SetTextHintingMode(this, TextHintingMode.Fixed);

            // A window has no round shadow of its own and the desktop is not
            // ours to put one under. The margin is the room it fades into.
            Children.Add(new Border
            {
                Margin = new Thickness(Theme.Shadow),
                CornerRadius = new CornerRadius(Theme.Radius),
                Background = Brushes.Black,
                IsHitTestVisible = false,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 30, ShadowDepth = 8, Direction = 270,
                    Opacity = 0.62, Color = Colors.Black,
                    RenderingBias = RenderingBias.Performance,
                },
            });

            // Same margin as the shadow border above, so the card covers that border exactly and
            // only its blurred edge shows.
            card.Margin = new Thickness(Theme.Shadow);
            card.Width = W;
            card.Height = H;
            // The rounded clip trims the pictures, shades and controls at the corners; without it
            // the square pictures would poke out past the rounded border.
            card.Clip = new RectangleGeometry(new Rect(0, 0, W, H), Theme.Radius, Theme.Radius);
            card.Background = Theme.Brush(Theme.InkDeep);
            Children.Add(card);

            // The loop variable hides the picture field only inside this loop. Both images fill
            // and crop to the card, and neither takes the mouse, so clicks reach the drag strip
            // and controls.
            foreach (var picture in new Image[] { pictureBelow, pictureAbove })
            {
                picture.Stretch = Stretch.UniformToFill;
                picture.IsHitTestVisible = false;
                RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);
                card.Children.Add(picture);
            }
            // The first picture is shown at once; the upper layer stays transparent until
            // NextPicture fades it in.
            pictureBelow.Source = Theme.Picture(Pictures[0] + ".jpg");
            pictureAbove.Opacity = 0;

            // Shade alphas are built on this base. Left to right, the ink runs from 0.8 at the
            // edge to 0.52 at 26% and clear by 60%, darkening the area behind the logo and hero
            // text.
            const double tint = 0.5;
            Color ink = Theme.InkDeep;
            card.Children.Add(Shade(Theme.Horizontal(Theme.Alpha(ink, tint + 0.3), 0.0,
                Theme.Alpha(ink, 0.52), 0.26, Theme.Alpha(ink, 0), 0.6)));
            // Top to bottom it is 0.66 at the top, clear from 17% to 60%, then 0.86 at 80% and
            // 0.97 at the bottom, where the dock title, progress line and button sit.
            card.Children.Add(Shade(Theme.Vertical(
                Theme.Alpha(ink, tint + 0.16), 0.0, Theme.Alpha(ink, 0), 0.17,
                Theme.Alpha(ink, 0), 0.6, Theme.Alpha(ink, tint + 0.36), 0.8,
                Theme.Alpha(ink, tint + 0.47), 1.0)));
            // One more layer, radial this time: where the words and the panel sit
            // has to hold up in every one of the three pictures.
            var center = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.46),
                GradientOrigin = new Point(0.5, 0.46),
                RadiusX = 0.78,
                RadiusY = 0.85,
            };
            // Clear out to 55% of the radius and 0.55 at the rim, so only the edges and corners
            // darken.
            center.GradientStops.Add(new GradientStop(Theme.Alpha(ink, 0), 0.55));
            center.GradientStops.Add(new GradientStop(Theme.Alpha(ink, 0.55), 1));
            card.Children.Add(Shade(center));

            ui.Width = W;
            ui.Height = H;
            // Added after the shades, so the controls are drawn above them.
            card.Children.Add(ui);
            overlay.Visibility = Visibility.Collapsed;
            // Added after ui so that an open menu or sheet is drawn over the controls and takes
            // their clicks.
            card.Children.Add(overlay);
            // The gold edge goes in last so it draws over everything, including an open overlay;
            // it takes no clicks.
            card.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(Theme.Radius),
                BorderThickness = new Thickness(1),
                IsHitTestVisible = false,
                BorderBrush = Theme.Vertical(Theme.Alpha(Theme.Gold, 0.42), 0.0,
                    Theme.Alpha(Theme.Gold, 0.14), 0.5, Theme.Alpha(Theme.Gold, 0.26), 1.0),
            });

            // The constructor builds the controls once; SetDock and the other setters can only
            // draw after this.
            Build();
        }

        /// <summary>
        /// A full-size, click-through rectangle for stacking gradient shades in the card's single
        /// cell.
        /// </summary>
        private static Rectangle Shade(Brush brush)
        { return new Rectangle { Fill = brush, IsHitTestVisible = false }; }

        /// <summary>
        /// Single-line text cuts off with an ellipsis. Callers that turn on wrapping and set a
        /// MaxHeight of a whole number of LineHeights get a line cap, with the last line cut the
        /// same way.
        /// </summary>
        private static TextBlock Words(string text, double size, Color color, bool bold = false)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = Theme.Text,
                FontSize = size,
                Foreground = Theme.Brush(color),
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
        }

        /// <summary>
        /// Only for elements anchored by left and top; the right-anchored bar and side button set
        /// Canvas.SetRight themselves.
        /// </summary>
        private void Place(UIElement element, double x, double y)
        {
            Canvas.SetLeft(element, x);
            Canvas.SetTop(element, y);
            ui.Children.Add(element);
        }

        /// <summary>
        /// Can run many times. It drops every control, pane and ticker before making new ones, and
        /// it resets eventsKey so the next comparison starts fresh. Stored state such as dock,
        /// pane, footer, picture and canVerify is not reset, and the last three calls draw it
        /// again.
        /// </summary>
        private void Build()
        {
            ui.Children.Clear();
            overlay.Children.Clear();
            panes.Clear();
            tickers.Clear();
            eventsKey = "";

            // A transparent brush rather than none keeps the strip hit-testable across the top 60
            // pixels. It is placed first, so the nav and bar placed later lie over it and keep
            // their own clicks.
            var drag = new Border { Width = W, Height = 60, Background = Brushes.Transparent };
            // Only the left button is passed on, with the original event arguments, so the handler
            // can start a window drag.
            drag.MouseLeftButtonDown += (sender, e) => { if (DragAsked != null) DragAsked(this, e); };
            Place(drag, 0, 0);

            var nav = new StackPanel { Orientation = Orientation.Horizontal, Height = 34 };
            nav.Children.Add(Nav("nav.website", "https://portal.example/{lang}"));
            // The second nav entry appears only when Links.Discord is not empty.
            if (Links.Discord.Length > 0) nav.Children.Add(Nav("nav.discord", Links.Discord));
            nav.Children.Add(Nav("nav.help", "https://portal.example/{lang}"));
            // A test build says so, plainly.
            if (BuildInfo.Test)
            {
                nav.Children.Add(new Border
                {
                    Background = Theme.Brush(Theme.RedBright),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 2, 8, 3),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = Strings.T("test.badge"),
                        FontFamily = Theme.Text,
                        FontWeight = FontWeights.Bold,
                        FontSize = 11.5,
                        Foreground = Brushes.White,
                    },
                });
            }
            Place(nav, Left, 13);

            // The bar is pinned to the right edge, so it grows leftward as the pill's text gets
            // wider; its flow is fixed left to right whatever direction the parent gives it.
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Height = 34, FlowDirection = FlowDirection.LeftToRight };
            // Left empty here; ShowPill fills it whenever the pane is drawn.
            pill = new Border
            {
                Height = 30,
                CornerRadius = new CornerRadius(15),
                Padding = new Thickness(12, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Theme.Brush(Theme.InkDeep, 0.52),
                BorderBrush = Theme.Brush(Theme.Gold, 0.26),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0),
            };
            bar.Children.Add(pill);
            // Kept in a field so OpenLanguages can place the menu under it.
            languageButton = LanguageButton();
            bar.Children.Add(languageButton);
            var gear = new IconButton(Icons.Gear, 19, Theme.Alpha(Colors.White, 0.13), Theme.GoldLight, false, 34) { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            gear.Click += () => OpenSettings(true);
            bar.Children.Add(gear);
            var minimize = new IconButton(Icons.Minimize, 18, Theme.Alpha(Colors.White, 0.13), Colors.White, false, 34) { VerticalAlignment = VerticalAlignment.Center };
            minimize.Click += () => { if (Minimize != null) Minimize(); };
            bar.Children.Add(minimize);
            var close = new IconButton(Icons.Close, 18, Theme.Rgb(0xA83424), Colors.White, false, 34) { VerticalAlignment = VerticalAlignment.Center };
            close.Click += () => { if (CloseAsked != null) CloseAsked(); };
            bar.Children.Add(close);
            Canvas.SetRight(bar, 12);
            Canvas.SetTop(bar, 13);
            ui.Children.Add(bar);

            var logo = new Image
            {
                Source = Theme.Picture("logo.png"),
                Width = 404,
                IsHitTestVisible = false,
            };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
            Place(logo, Left - 14, 64);

            // A collapsed placeholder; ShowHero replaces it with a new one each time the pane is
            // drawn.
            hero = new Clickable { Width = 560, Visibility = Visibility.Collapsed };
            Place(hero, Left, 292);

            // The Glass is given its own canvas position so its blurred backdrop lines up with the
            // picture behind it, and it uses the current picture so a rebuild mid-rotation still
            // matches. MaxHeight 444 from top 72 ends at 516, above the dock row at 538.
            columnGlass = new Glass(ColumnLeft, 72, ColumnWidth, 14, Pictures[picture], 0.5) { VerticalAlignment = VerticalAlignment.Top, MaxHeight = 444 };
            column = new StackPanel { Margin = new Thickness(20, 18, 20, 16) };
            columnGlass.Content.Child = column;
            panes.Add(columnGlass);
            Place(columnGlass, ColumnLeft, 72);

            var heading = new StackPanel { Orientation = Orientation.Horizontal, Height = 26 };
            titleIcon = new Grid
            {
                Width = 20,
                Height = 20,
                Margin = new Thickness(0, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            heading.Children.Add(titleIcon);
            titleText = Words("", 18.5, Theme.Parchment, true);
            titleText.VerticalAlignment = VerticalAlignment.Center;
            heading.Children.Add(titleText);
            extraText = Words("", 14, Theme.Soft);
            extraText.Margin = new Thickness(12, 3, 0, 0);
            extraText.VerticalAlignment = VerticalAlignment.Center;
            heading.Children.Add(extraText);
            // Title icon, title and extra text sit in one row; SetDock fills all three.
            Place(heading, Left, 538);

            detailText = Words("", 13.5, Theme.Soft);
            detailText.Width = 636;
            detailText.TextWrapping = TextWrapping.Wrap;
            detailText.LineHeight = 19;
            detailText.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            // LineHeight 19 with block stacking and MaxHeight 38 holds the detail to two lines.
            detailText.MaxHeight = 38;
            Place(detailText, Left, 569);

            line = new ProgressLine { Width = 636 };
            Place(line, Left, 601);

            // Built from the stored footer, so text set before a rebuild survives it.
            footerText = Words(footer, 11.5, Theme.Alpha(Theme.Muted, 0.85));
            Place(footerText, Left, 623);

            // Hidden until a dock state gives a side label; SetDock then sets its icon and text.
            // It is anchored 416 from the right edge, left of the column.
            side = new GhostButton(Icons.Pause, "", 30, 12.5, false);
            side.Visibility = Visibility.Collapsed;
            side.Click += () => { if (Side != null) Side(); };
            Canvas.SetRight(side, 416);
            Canvas.SetTop(side, 536);
            ui.Children.Add(side);

            // 66 tall from 546, so it ends at 612, just above the install row at 620.
            button = new PrimaryButton(ColumnWidth, 66, 20.5, false);
            button.Click += () => { if (Primary != null) Primary(); };
            Place(button, ColumnLeft, 546);

            // This checkbox and the one in settings mirror each other through the shared settings
            // value. This handler reads desktopCheck at click time, after BuildOverlays has
            // created it, and raises only SettingsChanged, not DesktopShortcutAsked.
            installCheck = new Check(Strings.T("inst.desktop"), settings.DesktopShortcut, 12.5, 0.8);
            installCheck.HorizontalAlignment = HorizontalAlignment.Center;
            installCheck.Changed += on =>
            {
                settings.DesktopShortcut = on;
                desktopCheck.On = on;
                if (SettingsChanged != null) SettingsChanged();
            };
            // Shown only in the Install dock mode; SetDock toggles it.
            installRow = new Grid { Width = ColumnWidth, Visibility = Visibility.Collapsed };
            installRow.Children.Add(installCheck);
            Place(installRow, ColumnLeft, 620);

            // The overlays are built before SetDock and ShowPane, which read their own controls
            // only.
            BuildOverlays();
            SetDock(dock);
            ShowPane();
        }

        /// <summary>
        /// Links.For turns the stored address into the one handed to Link, at click time, not when
        /// the link is built.
        /// </summary>
        private NavLink Nav(string key, string address)
        {
            var link = new NavLink(Strings.T(key));
            link.Click += () => { if (Link != null) Link(Links.For(address)); };
            return link;
        }

        /// <summary>
        /// Own brush instances let the hover animation change them without touching brushes shared
        /// elsewhere.
        /// </summary>
        private Clickable LanguageButton()
        {
            // The icon says what the control is; the name says which language it
            // is now.
            var background = new SolidColorBrush(Theme.Alpha(Theme.InkDeep, 0.52));
            var edge = new SolidColorBrush(Theme.Alpha(Theme.Gold, 0.26));
            var button = new Clickable
            {
                Height = 30,
                CornerRadius = new CornerRadius(15),
                Padding = new Thickness(11, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = background,
                BorderBrush = edge,
                BorderThickness = new Thickness(1),
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var globe = Theme.Icon(Icons.Globe, 15, Theme.Brush(Theme.Gold, 0.95), false, 1.5);
            globe.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(globe);
            // Strings.IndexOf maps the current code to its position, and Names holds the display
            // names in the same order as Codes.
            var name = Words(Strings.Names[Strings.IndexOf(Strings.Language)], 12.5, Theme.Parchment, true);
            name.Margin = new Thickness(7, 0, 3, 1);
            name.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(name);
            var chevron = Theme.Icon(Icons.Chevron, 15, Theme.Brush(Theme.Parchment, 0.7), false, 1.7);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(chevron);
            button.Child = row;
            button.MouseEnter += (s, e) => { Motion.To(edge, Theme.Alpha(Theme.Gold, 0.7), 120); Motion.To(background, Theme.Alpha(Theme.InkDeep, 0.7), 120); };
            button.MouseLeave += (s, e) => { Motion.To(edge, Theme.Alpha(Theme.Gold, 0.26), 120); Motion.To(background, Theme.Alpha(Theme.InkDeep, 0.52), 120); };
            // Clicking again while the menu is open closes it.
            button.Click += () => OpenLanguages(!languagesOpen);
            return button;
        }

        /// <summary>
        /// Stores the state first, so a rebuild can apply it again; before the controls exist it
        /// only stores. Every dock control is rewritten each call, so no part of an earlier state
        /// remains.
        /// </summary>
        public void SetDock(DockState state)
        {
            dock = state;
            if (titleText == null) return;
            bool failed = state.Mode == Mode.Error;
            titleText.Text = state.Title;
            titleText.Foreground = Theme.Brush(failed ? Theme.Danger : Theme.Parchment);
            extraText.Text = state.Extra ?? "";
            extraText.Visibility = string.IsNullOrEmpty(state.Extra) ? Visibility.Collapsed : Visibility.Visible;
            titleIcon.Children.Clear();
            // Ready gets a green check, Error a danger-coloured warning and Offline a gold
            // warning; every other mode shows no icon and collapses the slot.
            string glyph =
                state.Mode == Mode.Ready ? Icons.Check
                : state.Mode == Mode.Error || state.Mode == Mode.Offline ? Icons.Warning
                : null;
            titleIcon.Visibility = glyph == null ? Visibility.Collapsed : Visibility.Visible;
            if (glyph != null)
            {
                Color tint = state.Mode == Mode.Ready ? Theme.Green : state.Mode == Mode.Error ? Theme.Danger : Theme.Gold;
                titleIcon.Children.Add(Theme.Icon(glyph, 20, Theme.Brush(tint), false, 2));
            }
            detailText.Inlines.Clear();
            // A percent shows in bold gold, followed by three spaces, in front of the detail. With
            // percent "42%" and detail "Downloading", the line reads "42%   Downloading".
            if (!string.IsNullOrEmpty(state.Percent))
            {
                detailText.Inlines.Add(new Run(state.Percent) { FontWeight = FontWeights.Bold, Foreground = Theme.Brush(Theme.Gold) });
                detailText.Inlines.Add(new Run("   "));
            }
            detailText.Inlines.Add(new Run(state.Detail ?? ""));

            // Hidden keeps the element in place but not drawn, in Error and Offline.
            line.Visibility = state.Mode != Mode.Error && state.Mode != Mode.Offline ? Visibility.Visible : Visibility.Hidden;
            // Working, Checking, Starting and Paused animate the line, but only Paused and Working
            // pass a real fraction; the rest pass -1.
            bool busy = state.Mode == Mode.Working || state.Mode == Mode.Checking || state.Mode == Mode.Starting || state.Mode == Mode.Paused;
            bool known = state.Mode == Mode.Paused || state.Mode == Mode.Working;
            line.Set(busy, known ? state.Fraction : -1);
            line.Opacity = state.Mode == Mode.Paused ? 0.55 : 1;
            // Set only when label or enabled state differs, so repeated identical states do not
            // reset the button.
            if (button.Label != state.Button || button.Enabled != state.CanPress) button.Set(state.Button, state.CanPress);

            installRow.Visibility = state.Mode == Mode.Install ? Visibility.Visible : Visibility.Collapsed;
            // Brings the checkbox back in line with settings when they differ, for example after a
            // rebuild.
            if (installCheck.On != settings.DesktopShortcut) installCheck.On = settings.DesktopShortcut;

            // A null side label hides the side button; any other value, even empty, shows it.
            if (state.Side == null) side.Visibility = Visibility.Collapsed;
            else { side.Set(state.SideIcon, state.Side, false); side.Visibility = Visibility.Visible; }
        }

        public void SetFooter(string text)
        {
            footer = text;
            // Before Build the text is only stored; Build reads footer when it creates footerText.
            if (footerText != null) footerText.Text = text;
        }

        // Return does what pressing the button does, from anywhere in the window:
        // start, resume, try again. Not while a dialog is open, because the button
        // underneath it is not the one the player is answering.
        public void PressPrimary()
        {
            if (!settingsOpen && !languagesOpen) button.Fire();
        }

        public void SetPane(PaneData data)
        {
            pane = data;
            // Marked as asked even when data is null, so the column shows "none" and "unknown"
            // messages instead of the waiting ellipsis.
            paneAsked = true;
            ShowPane();
        }

        /// <summary>
        /// Redraws the pill, the column and the hero from pane. Tickers are cleared first because
        /// the event rows they update are about to be thrown away.
        /// </summary>
        private void ShowPane()
        {
            if (column == null) return;
            tickers.Clear();
            ShowPill();
            column.Children.Clear();
            // Uses the server's clock when pane data exists, otherwise the local UTC time passed
            // through PaneData.Unix, so countdowns follow the server.
            long now = pane != null ? pane.ServerNow : PaneData.Unix(DateTime.UtcNow);
            // Stale data still counts for the lists, but the pill needs Reached.
            bool reached = pane != null && (pane.Reached || pane.Stale);

            // What is on now first, and no more than three of it; the rest is
            // counted in a line below.
            var active = new List<PaneData.Event>();
            int past = 0;
            // Ended events are skipped, the first three that remain, in Events order, are shown,
            // and each further one is counted. With five events, one of them ended, three are
            // shown and past becomes 1.
            if (reached)
                foreach (var item in pane.Events)
                {
                    if (item.End <= now) continue;
                    if (active.Count < 3) active.Add(item);
                    else past++;
                }

            // Remembered so that Tick draws the list again when an event starts
            // or ends.
            eventsKey = EventsKey(now);
            column.Children.Add(Heading(Strings.T("events.title")));
            if (active.Count == 0)
                column.Children.Add(Quiet(!paneAsked ? "…" : reached ? Strings.T("events.empty") : Strings.T("events.none")));
            foreach (var item in active) column.Children.Add(EventRow(item, now));
            if (past > 0)
            {
                var rest = Words(Strings.T("events.more", past), 12, Theme.Muted);
                rest.Margin = new Thickness(50, 0, 0, 6);
                column.Children.Add(rest);
            }

            // Three event rows leave room for only two news rows under them, which keeps the
            // column within its MaxHeight.
            int newsBelow = active.Count >= 3 ? 2 : 3;
            var news = reached ? pane.Items : new List<PaneData.News>();
            column.Children.Add(new Border
            {
                Height = 1,
                Background = Theme.Horizontal(Theme.Alpha(Theme.Gold, 0.3), 0.0, Theme.Alpha(Theme.Gold, 0.04), 1.0),
                Margin = new Thickness(0, 10, 0, 14),
            });
            column.Children.Add(Heading(Strings.T("news.title")));
            // news[0] belongs to the hero, so the list starts at index 1. With four items and
            // three events shown, rows go to news[1] and news[2]. With exactly one item the
            // message is an empty string, because that item is already the hero.
            if (news.Count <= 1) column.Children.Add(Quiet(!paneAsked ? "…" : !reached ? Strings.T("news.none") : news.Count == 0 ? Strings.T("news.empty") : ""));
            for (int index = 1; index < news.Count && index <= newsBelow; index++) column.Children.Add(NewsRow(news[index]));

            // The hero is rebuilt each time, and hidden when there is no news.
            ShowHero(news.Count > 0 ? news[0] : null);
        }

        // One letter per event: over, running or coming. When it changes, the
        // list is drawn again.
        private string EventsKey(long now)
        {
            // Each event gives 'x' once End is reached, 'r' once Start is reached, and 'c' before
            // that. An event with Start 1000 gives 'c' at 999 and 'r' at 1000, so the key changes
            // and Tick redraws.
            if (pane == null) return "";
            var key = new System.Text.StringBuilder();
            foreach (var item in pane.Events)
                key.Append(item.End <= now ? 'x' : item.Start <= now ? 'r' : 'c');
            return key.ToString();
        }

        private void ShowPill()
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Only Reached counts here, so stale data shows as unknown in the pill while its lists
            // still show.
            bool known = pane != null && pane.Reached;
            // Muted when unknown, green when online and the danger colour when offline.
            Color lamp = !known ? Theme.Muted : pane.Online ? Theme.Green : Theme.Danger;
            // The dot glows. It is the whole status of the pill and it has to read
            // at a glance, from the other side of the window.
            var dot = new Grid { Width = 14, Height = 14, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
            dot.Children.Add(new Ellipse
            {
                Width = 14,
                Height = 14,
                Fill = new RadialGradientBrush(Theme.Alpha(lamp, known ? 0.55 : 0), Theme.Alpha(lamp, 0)),
            });
            dot.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = Theme.Brush(lamp) });
            row.Children.Add(dot);
            // An ellipsis before any SetPane, then unknown, offline or online.
            string status = !paneAsked ? "…"
                : !known ? Strings.T("server.unknown")
                : !pane.Online ? Strings.T("server.offline")
                : Strings.T("server.online");
            var niceStatus = Words(status, 12.5, Theme.Parchment, true);
            niceStatus.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(niceStatus);
            // A negative player count hides the count. Otherwise N0 with Strings.Culture adds
            // group separators and no decimals, so 1234 reads "1,234" in an English culture.
            if (known && pane.Online && pane.Players >= 0)
            {
                var count = Words("  ·  " + Strings.T("server.players", pane.Players.ToString("N0", Strings.Culture)), 12.5, Theme.Soft);
                count.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(count);
            }
            pill.Child = row;
        }

        private static UIElement Heading(string text)
        {
            // The gold rule runs out to the right of the title.
            var heading = new DockPanel { Margin = new Thickness(0, 0, 0, 10), LastChildFill = true, Height = 20 };
            var word = new TrackedText(Strings.Upper(text), Theme.Title, 13.5, FontWeights.Bold, Theme.Gold, 2.4);
            word.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(word, Dock.Left);
            heading.Children.Add(word);
            heading.Children.Add(new Border
            {
                Height = 1,
                Margin = new Thickness(12, 1, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Theme.Horizontal(Theme.Alpha(Theme.Gold, 0.36), 0.0, Theme.Alpha(Theme.Gold, 0), 1.0),
            });
            return heading;
        }

        private static UIElement Quiet(string text)
        {
            var word = Words(text, 13, Theme.Muted);
            word.TextWrapping = TextWrapping.Wrap;
            word.Margin = new Thickness(0, 2, 0, 8);
            return word;
        }

        // Badge icon and colours for each kind of event.
        private static void EventLook(string type, out string icon, out bool filled, out Color top, out Color bottom, out Color ink)
        {
            // ink and filled get their defaults before the switch, so each case sets only what
            // differs. Any type not listed falls to a filled star on the default colours.
            ink = Theme.GoldLight;
            filled = false;
            switch (type)
            {
                case "exp":
                    icon = Icons.Star;
                    filled = true;
                    top = Theme.Rgb(0x4A3A7C);
                    bottom = Theme.Rgb(0x211A40);
                    break;
                case "gold":
                    icon = Icons.Gold;
                    top = Theme.Rgb(0x6B4E17);
                    bottom = Theme.Rgb(0x2E2009);
                    break;
                case "item":
                    icon = Icons.Item;
                    top = Theme.Rgb(0x22594A);
                    bottom = Theme.Rgb(0x0F2A22);
                    break;
                case "hexa":
                    icon = Icons.Hexa;
                    top = Theme.Rgb(0x205366);
                    bottom = Theme.Rgb(0x0E2830);
                    break;
                case "moon":
                    icon = Icons.Moon;
                    filled = true;
                    top = Theme.Rgb(0x34497A);
                    bottom = Theme.Rgb(0x151F3B);
                    ink = Theme.Rgb(0xECE8D8);
                    break;
                case "coin":
                    icon = Icons.Coin;
                    top = Theme.Rgb(0x7C261B);
                    bottom = Theme.Rgb(0x35100B);
                    break;
                case "frog":
                    icon = Icons.Frog;
                    top = Theme.Rgb(0x66631C);
                    bottom = Theme.Rgb(0x2A2909);
                    break;
                default:
                    icon = Icons.Star;
                    filled = true;
                    top = Theme.Rgb(0x4A4032);
                    bottom = Theme.Rgb(0x211C15);
                    break;
            }
        }

        private UIElement EventRow(PaneData.Event item, long now)
        {
            // The badge looks are chosen by type; the row layout is the same for every type.
            EventLook(item.Type, out string icon, out bool filled, out Color top, out Color bottom, out Color ink);

            var row = new Grid { Height = 40, Margin = new Thickness(0, 0, 0, 12) };
            // A 40-wide badge column, a 12-wide gap, and the text in the remaining width.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var badge = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(10),
                Background = Theme.Gradient(new Point(0, 0), new Point(1, 1), top, 0.0, bottom, 1.0),
                BorderBrush = Theme.Vertical(Theme.Alpha(Colors.White, 0.34), 0.0, Theme.Alpha(Colors.White, 0.05), 1.0),
                BorderThickness = new Thickness(1),
            };
            var glyph = Theme.Icon(icon, 22, Theme.Brush(ink), filled, 1.6);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            badge.Child = glyph;
            row.Children.Add(badge);

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(text, 2);
            var head = new DockPanel { LastChildFill = true };
            // exp, gold and item show "+N%" when Value is above zero, so Value 50 gives "+50%".
            // coin shows the event.max text when Value2 is above zero, and every other case shows
            // no amount.
            string amount =
                item.Type == "exp" || item.Type == "gold" || item.Type == "item"
                    ? (item.Value > 0 ? "+" + item.Value.ToString("N0", Strings.Culture) + "%" : "")
                : item.Type == "coin" && item.Value2 > 0
                    ? Strings.T("event.max", item.Value2)
                : "";
            if (amount.Length > 0)
            {
                var number = Words(amount, 14, Theme.GoldLight, true);
                number.Margin = new Thickness(8, 0, 0, 0);
                DockPanel.SetDock(number, Dock.Right);
                head.Children.Add(number);
            }
            string key = "event." + item.Type;
            string translated = Strings.T(key);
            // When T hands back the key itself, no translation exists, so the raw type is shown in
            // upper case.
            string name = translated == key ? item.Type.ToUpperInvariant() : translated;
            // The name shrinks to 13 when it and the amount, plus two, pass 30 characters. A
            // 25-character name with "+100%" gives 25 + 5 + 2 = 32, so it shrinks.
            head.Children.Add(Words(name, name.Length + (amount.Length > 0 ? amount.Length + 2 : 0) > 30 ? 13 : 14.5, Theme.Parchment, true));
            text.Children.Add(head);

            // Fixed when the row is built. When the event starts, its EventsKey letter changes and
            // the whole pane is redrawn with a new row.
            bool running = item.Start <= now;
            var span = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
            span.Children.Add(new Ellipse
            {
                Width = 6,
                Height = 6,
                Margin = new Thickness(1, 1, 7, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Fill = Theme.Brush(running ? Theme.Green : Theme.Alpha(Theme.Gold, 0.75)),
            });
            var when = Words("", 12.5, running ? Theme.Soft : Theme.Muted);
            span.Children.Add(when);
            text.Children.Add(span);
            // The countdown counts to the end while running and to the start otherwise. The second
            // argument to Strings.Span is true for spans under an hour (3600 seconds).
            Action<long> update = at =>
            {
                when.Text = running
                    ? Strings.T("events.ends", Strings.Span(item.End - at, item.End - at < 3600))
                    : Strings.T("events.starts", Strings.Span(item.Start - at, item.Start - at < 3600));
            };
            // Called once now so the row is never drawn empty, then kept for Tick.
            update(now);
            tickers.Add(update);

            row.Children.Add(text);
            return row;
        }

        private static string Date(string iso)
        {
            // Expects year-month-day digits; any other text is returned unchanged. English gets
            // day, short month name and year, and other languages get the culture's short date.
            if (!DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day)) return iso;
            return Strings.Language == "en" ? day.ToString("d MMM yyyy", Strings.Culture) : day.ToString("d", Strings.Culture);
        }

        private UIElement NewsRow(PaneData.News item)
        {
            // Its own brush, so the hover animation changes only this row.
            var back = new SolidColorBrush(Colors.Transparent);
            var row = new Clickable
            {
                Background = back,
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 7, 10, 8),
                Margin = new Thickness(-10, 0, -10, 2),
            };

            var text = new StackPanel();
            var day = new TrackedText(Date(item.Date), Theme.Text, 11, FontWeights.Bold, Theme.Alpha(Theme.Gold, 0.72), 0.6);
            text.Children.Add(day);
            var heading = Words(item.Title, 14.5, Theme.Parchment, true);
            heading.Margin = new Thickness(0, 3, 0, 2);
            text.Children.Add(heading);
            // The text is held to two lines.
            var body = Words(item.Text, 12.5, Theme.Soft);
            body.TextWrapping = TextWrapping.Wrap;
            body.LineHeight = 17.5;
            body.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            // LineHeight 17.5 with MaxHeight 35 gives exactly two lines.
            body.MaxHeight = 35;
            text.Children.Add(body);
            row.Child = text;

            // The heading's own brush, made by Words, is animated on hover.
            var ink = (SolidColorBrush)heading.Foreground;
            // A row without a Url gets no hover and is disabled.
            if (item.Url.Length > 0)
            {
                row.MouseEnter += (s, e) => { Motion.To(back, Theme.Alpha(Colors.White, 0.07), 120); Motion.To(ink, Theme.GoldLight, 120); };
                row.MouseLeave += (s, e) => { Motion.To(back, Colors.Transparent, 120); Motion.To(ink, Theme.Parchment, 120); };
                row.Click += () => { if (Link != null) Link(item.Url); };
            }
            else row.Enabled = false;
            return row;
        }

        private void ShowHero(PaneData.News item)
        {
            // The old hero is replaced rather than reused, so its event handlers leave with it
            // instead of piling up on each redraw.
            ui.Children.Remove(hero);
            hero = new Clickable { Width = 560, Visibility = Visibility.Collapsed };
            Place(hero, Left, 292);
            // With no news the new hero stays collapsed.
            if (item == null) return;

            var text = new StackPanel();
            var label = new StackPanel { Orientation = Orientation.Horizontal };
            label.Children.Add(new Border
            {
                Width = 22,
                Height = 2,
                Background = Theme.Brush(Theme.Gold),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            });
            label.Children.Add(new TrackedText(Strings.Upper(Strings.T("news.title")) + "  ·  " + Date(item.Date), Theme.Text, 11.5, FontWeights.Bold, Theme.Gold, 1.6) { VerticalAlignment = VerticalAlignment.Center });
            text.Children.Add(label);
            // Two lines, ellipsized if the headline runs longer.
            var headline = new TextBlock
            {
                Text = Strings.Headline(item.Title),
                FontFamily = Theme.Title,
                FontSize = 27,
                FontWeight = FontWeights.Bold,
                Foreground = Theme.Brush(Theme.Rgb(0xFFF6E2)),
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineHeight = 34,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                MaxHeight = 68,
                Margin = new Thickness(0, 10, 0, 8),
                MaxWidth = 560,
                Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 1, Direction = 270, Opacity = 0.85, Color = Colors.Black, RenderingBias = RenderingBias.Performance },
            };
            text.Children.Add(headline);
            var words = Words(item.Text, 14.5, Theme.Rgb(0xE6DCC4));
            words.TextWrapping = TextWrapping.Wrap;
            words.LineHeight = 21.5;
            words.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            words.MaxHeight = 43;
            words.MaxWidth = 500;
            words.HorizontalAlignment = HorizontalAlignment.Left;
            words.Effect = new DropShadowEffect { BlurRadius = 9, ShadowDepth = 1, Direction = 270, Opacity = 0.9, Color = Colors.Black, RenderingBias = RenderingBias.Performance };
            text.Children.Add(words);
            hero.Child = text;
            hero.Visibility = Visibility.Visible;
            hero.Enabled = item.Url.Length > 0;

            if (item.Url.Length > 0)
            {
                var open = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
                var word = new TrackedText(Strings.Upper(Strings.T("news.more")), Theme.Text, 12, FontWeights.Bold, Theme.Gold, 1.4);
                word.VerticalAlignment = VerticalAlignment.Center;
                open.Children.Add(word);
                // The arrow is drawn with the word's own brush, so animating word.Fill on hover
                // recolours both. The arrow also slides 5 to the right.
                var arrow = Theme.Icon(Icons.Arrow, 16, word.Fill, false, 1.9);
                arrow.Margin = new Thickness(8, 0, 0, 0);
                arrow.VerticalAlignment = VerticalAlignment.Center;
                var slide = new TranslateTransform();
                arrow.RenderTransform = slide;
                open.Children.Add(arrow);
                text.Children.Add(open);
                hero.MouseEnter += (s, e) => { Motion.To(word.Fill, Theme.GoldLight, 120); Motion.To(slide, TranslateTransform.XProperty, 5, 160); };
                hero.MouseLeave += (s, e) => { Motion.To(word.Fill, Theme.Gold, 120); Motion.To(slide, TranslateTransform.XProperty, 0, 160); };
                hero.Click += () => { if (Link != null) Link(item.Url); };
            }
        }

        // Clocks move and events end; a changed list is drawn again.
        public void Tick()
        {
            // Without pane data there are no event rows to update.
            if (pane == null) return;
            long now = pane.ServerNow;
            // A changed key means an event started or ended; ShowPane rebuilds the rows and their
            // tickers with fresh times, so the old tickers must not run.
            if (EventsKey(now) != eventsKey) { ShowPane(); return; }
            foreach (var ticker in tickers) ticker(now);
        }

        // Slow enough not to read as a slideshow, and one at a time.
        public void NextPicture()
        {
            // Does nothing while a fade runs or when Motion is off.
            if (fading || Motion.Off) return;
            fading = true;
            // Wraps around, so after the last picture (index 2) comes index 0.
            int next = (picture + 1) % Pictures.Length;
            pictureAbove.Source = Theme.Picture(Pictures[next] + ".jpg");
            // The glass panes fade their blurred copies over the same 2200 ms, so the frosted
            // areas match the picture at every moment.
            foreach (var glass in panes) glass.FadeTo(Pictures[next], 2200);
            var time = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(2200))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            // Capped at 30 frames a second.
            Timeline.SetDesiredFrameRate(time, 30);
            time.Completed += (sender, e) =>
            {
                picture = next;
                // The animation must be removed before setting Opacity, because a held animation
                // value overrides a local one; only then does the upper layer really go back to
                // clear under the same picture.
                pictureBelow.Source = pictureAbove.Source;
                pictureAbove.BeginAnimation(OpacityProperty, null);
                pictureAbove.Opacity = 0;
                // Show puts the new picture in each pane's lower layer and resets its upper one,
                // matching the swap above.
                foreach (var glass in panes) glass.Show(Pictures[next]);
                fading = false;
            };
            pictureAbove.BeginAnimation(OpacityProperty, time);
        }

        public void ShowPicture(int index)
        {
            // The double modulo also maps negative indexes: -1 gives ((-1 % 3) + 3) % 3 = 2.
            picture = ((index % Pictures.Length) + Pictures.Length) % Pictures.Length;
            pictureBelow.Source = Theme.Picture(Pictures[picture] + ".jpg");
            foreach (var glass in panes) glass.Show(Pictures[picture]);
        }

        /// <summary>
        /// Builds both overlays closed and resets the flags to match, since a rebuild drops
        /// whatever was open.
        /// </summary>
        private void BuildOverlays()
        {
            // One scrim for both; a click on it closes whichever is open.
            scrim = new Border { Background = Theme.Brush(Theme.Rgb(0x070504), 0) };
            // Marked handled so the click that closes the overlay does not also reach the control
            // underneath.
            scrim.MouseLeftButtonDown += (sender, e) => { CloseOverlays(); e.Handled = true; };
            overlay.Children.Add(scrim);
            languageMenu = BuildLanguages();
            overlay.Children.Add(languageMenu);
            settingsSheet = BuildSettings();
            overlay.Children.Add(settingsSheet);
            languagesOpen = settingsOpen = false;
            overlay.Visibility = Visibility.Collapsed;
        }

        public bool AnythingOpen { get { return settingsOpen || languagesOpen; } }

        /// <summary>
        /// Returns true only when something was open and is now closed. The sheets keep their own
        /// visibility; collapsing the overlay hides them both.
        /// </summary>
        public bool CloseOverlays()
        {
            if (!settingsOpen && !languagesOpen) return false;
            settingsOpen = languagesOpen = false;
            overlay.Visibility = Visibility.Collapsed;
            return true;
        }

        private static Border Sheet(double radius)
        {
            return new Border
            {
                CornerRadius = new CornerRadius(radius),
                BorderThickness = new Thickness(1),
                Background = Theme.Vertical(Theme.Alpha(Theme.Rgb(0x241B14), 0.985), 0.0, Theme.Alpha(Theme.Rgb(0x15100C), 0.985), 1.0),
                BorderBrush = Theme.Vertical(Theme.Alpha(Theme.GoldLight, 0.55), 0.0, Theme.Alpha(Theme.Gold, 0.2), 1.0),
                Effect = new DropShadowEffect { BlurRadius = 34, ShadowDepth = 10, Direction = 270, Opacity = 0.7, Color = Colors.Black, RenderingBias = RenderingBias.Performance },
            };
        }

        private Border BuildLanguages()
        {
            var sheet = Sheet(12);
            sheet.Width = 196;
            sheet.HorizontalAlignment = HorizontalAlignment.Left;
            sheet.VerticalAlignment = VerticalAlignment.Top;
            sheet.Padding = new Thickness(6);
            sheet.Visibility = Visibility.Collapsed;
            var list = new StackPanel();
            // Codes and Names are read in step by index.
            for (int index = 0; index < Strings.Codes.Length; index++)
            {
                string code = Strings.Codes[index];
                bool current = code == Strings.Language;
                // The current language gets a gold tint, a check, bold gold text and no hover.
                var back = new SolidColorBrush(current ? Theme.Alpha(Theme.Gold, 0.13) : Colors.Transparent);
                var option = new Clickable { Height = 32, CornerRadius = new CornerRadius(7), Background = back, Padding = new Thickness(12, 0, 10, 0) };
                var row = new DockPanel { LastChildFill = true };
                if (current)
                {
                    var tick = Theme.Icon(Icons.Check, 15, Theme.Brush(Theme.Gold), false, 2.1);
                    tick.VerticalAlignment = VerticalAlignment.Center;
                    DockPanel.SetDock(tick, Dock.Right);
                    row.Children.Add(tick);
                }
                var word = Words(Strings.Names[index], 13.5, current ? Theme.GoldLight : Theme.Parchment, current);
                word.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(word);
                option.Child = row;
                if (!current)
                {
                    option.MouseEnter += (s, e) => Motion.To(back, Theme.Alpha(Colors.White, 0.09), 100);
                    option.MouseLeave += (s, e) => Motion.To(back, Colors.Transparent, 100);
                }
                // Picking the current language just closes the menu, and only a different code
                // raises LanguageChosen. code is a fresh local in each pass, so each option keeps
                // its own value.
                option.Click += () => { CloseOverlays(); if (!current && LanguageChosen != null) LanguageChosen(code); };
                list.Children.Add(option);
            }
            sheet.Child = list;
            return sheet;
        }

        public void OpenLanguages(bool open)
        {
            // Closing first means only one overlay is ever open.
            CloseOverlays();
            if (!open) return;
            languagesOpen = true;
            settingsSheet.Visibility = Visibility.Collapsed;
            languageMenu.Visibility = Visibility.Visible;
            // The menu gets a clear scrim, so the window stays visible around it.
            scrim.Background = Theme.Brush(Theme.Rgb(0x070504), 0);
            // Forces layout now, so the button's ActualWidth and ActualHeight and its position are
            // current before they are measured.
            UpdateLayout();
            var at = languageButton.TransformToAncestor(card).Transform(new Point(languageButton.ActualWidth, languageButton.ActualHeight));
            // Right edges line up, and the menu drops 8 below the button, never closer than 8 to
            // the left edge. A button whose bottom-right corner is at (1000, 43) on the card gives
            // a left margin of 1000 - 196 = 804 and a top margin of 51. The overlay fills the
            // card, so these card coordinates serve as margins.
            languageMenu.Margin = new Thickness(Math.Max(8, at.X - languageMenu.Width), at.Y + 8, 0, 0);
            overlay.Visibility = Visibility.Visible;
            Appear(languageMenu);
        }

        private static void Appear(FrameworkElement element)
        {
            // Starts 8 lower and clear, then rises over 200 ms and fades in over 160 ms. With
            // motion off it starts at its final place and opacity.
            var rise = new TranslateTransform(0, Motion.Off ? 0 : 8);
            element.RenderTransform = rise;
            element.Opacity = Motion.Off ? 1 : 0;
            Motion.To(element, OpacityProperty, 1, 160);
            Motion.To(rise, TranslateTransform.YProperty, 0, 200);
        }

        private static TrackedText Caption(string text)
        {
            return new TrackedText(Strings.Upper(text), Theme.Text, 11, FontWeights.Bold, Theme.Alpha(Theme.Gold, 0.78), 1.6)
            {
                Margin = new Thickness(0, 0, 0, 9),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
        }

        // Screen mode, interface size, resolution, then the actions that touch
        // the whole install.
        private Border BuildSettings()
        {
            var sheet = Sheet(16);
            sheet.Width = 580;
            sheet.HorizontalAlignment = HorizontalAlignment.Center;
            sheet.VerticalAlignment = VerticalAlignment.Center;
            sheet.Visibility = Visibility.Collapsed;
            var body = new StackPanel { Margin = new Thickness(30, 20, 30, 20) };

            var head = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, -10, 12) };
            head.Children.Add(new TrackedText(Strings.Upper(Strings.T("set.title")), Theme.Title, 19, FontWeights.Bold, Theme.Gold, 2.6) { VerticalAlignment = VerticalAlignment.Center });
            var close = new IconButton(Icons.Close, 17, Theme.Alpha(Colors.White, 0.12), Colors.White, false, 34);
            close.Click += () => CloseOverlays();
            DockPanel.SetDock(close, Dock.Right);
            head.Children.Add(close);
            body.Children.Add(head);

            body.Children.Add(Caption(Strings.T("set.display")));
            var modes = new UniformGridRow(2, 10);
            modeChoices.Clear();
            // Two choices, where true stands for fullscreen; a click writes settings and then
            // re-marks both.
            foreach (bool full in new[] { true, false })
            {
                var choice = new Choice(Strings.T(full ? "set.fullscreen" : "set.windowed"), full, 38, 13.5);
                choice.Chosen = settings.Fullscreen == full;
                choice.Click += () =>
                {
                    settings.Fullscreen = full;
                    foreach (Choice one in modeChoices) one.Chosen = (bool)one.Value == full;
                    if (SettingsChanged != null) SettingsChanged();
                };
                modeChoices.Add(choice);
                modes.Add(choice);
            }
            body.Children.Add(modes);

            var scaleLabel = Caption(Strings.T("set.uiscale"));
            scaleLabel.Margin = new Thickness(0, 16, 0, 8);
            body.Children.Add(scaleLabel);
            var scales = new UniformGridRow(3, 10);
            // A local list is enough here, because only the click handlers made in this loop read
            // it.
            var scaleChoices = new List<Choice>();
            foreach (string scale in Settings.UiScales)
            {
                var choice = new Choice(Strings.T("set.ui." + scale), scale, 34, 13);
                choice.Chosen = settings.UiScale == scale;
                choice.Click += () =>
                {
                    settings.UiScale = scale;
                    foreach (Choice one in scaleChoices) one.Chosen = (string)one.Value == scale;
                    if (SettingsChanged != null) SettingsChanged();
                };
                scaleChoices.Add(choice);
                scales.Add(choice);
            }
            body.Children.Add(scales);

            var sizeLabel = Caption(Strings.T("set.resolution"));
            sizeLabel.Margin = new Thickness(0, 16, 0, 8);
            body.Children.Add(sizeLabel);
            // The list handed in when there is one, else the display's own modes.
            // A size not in it falls back to the first one.
            var sizes = Offered ?? Display.Modes(8);
            bool known = false;
            foreach (Display.Mode mode in sizes)
                if (mode.Width == settings.Width && mode.Height == settings.Height) known = true;
            // A stored size not among the offered ones is replaced by the first offered size in
            // settings, here, while the sheet is built; an empty list leaves settings alone.
            if (!known && sizes.Count > 0) { settings.Width = sizes[0].Width; settings.Height = sizes[0].Height; }
            sizeChoices.Clear();
            UniformGridRow row = null;
            for (int index = 0; index < sizes.Count; index++)
            {
                // A new row of four begins at indexes 0, 4, 8 and so on, with a 10 gap above every
                // row after the first. Six sizes give one full row and one with two choices.
                if (index % 4 == 0)
                {
                    row = new UniformGridRow(4, 10) { Margin = new Thickness(0, index == 0 ? 0 : 10, 0, 0) };
                    body.Children.Add(row);
                }
                // mode is a fresh local in each pass, so each click handler keeps its own size.
                Display.Mode mode = sizes[index];
                var choice = new Choice(mode.ToString(), mode, 34, 13);
                choice.Chosen = mode.Width == settings.Width && mode.Height == settings.Height;
                choice.Click += () =>
                {
                    settings.Width = mode.Width;
                    settings.Height = mode.Height;
                    foreach (Choice one in sizeChoices) one.Chosen = ((Display.Mode)one.Value).Width == mode.Width && ((Display.Mode)one.Value).Height == mode.Height;
                    if (SettingsChanged != null) SettingsChanged();
                };
                sizeChoices.Add(choice);
                row.Add(choice);
            }

            var fileLabel = Caption(Strings.T("set.files"));
            fileLabel.Margin = new Thickness(0, 16, 0, 8);
            body.Children.Add(fileLabel);
            var files = new StackPanel { Orientation = Orientation.Horizontal };
            verifyButton = new GhostButton(
                Icons.Shield,
                Strings.T("set.verify"), 38, 13.5, false);
            // Verify closes the sheet before raising its event; the folder button leaves it open.
            verifyButton.Click += () => { CloseOverlays(); if (VerifyAsked != null) VerifyAsked(); };
            files.Children.Add(verifyButton);
            var folder = new GhostButton(
                Icons.Folder,
                Strings.T("set.folder"), 38, 13.5, false);
            folder.Margin = new Thickness(10, 0, 0, 0);
            folder.Click += () => { if (FolderAsked != null) FolderAsked(); };
            files.Children.Add(folder);
            body.Children.Add(files);

            var hint = Words(Strings.T("set.verify.hint"), 12.5, Theme.Muted);
            hint.TextWrapping = TextWrapping.Wrap;
            hint.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(hint);

            desktopCheck = new Check(Strings.T("set.desktop"), settings.DesktopShortcut, 13, 0.9);
            desktopCheck.HorizontalAlignment = HorizontalAlignment.Left;
            desktopCheck.Margin = new Thickness(-2, 12, 0, 0);
            // Unlike the install-row checkbox, this one also raises DesktopShortcutAsked with the
            // new value.
            desktopCheck.Changed += on =>
            {
                settings.DesktopShortcut = on;
                installCheck.On = on;
                if (SettingsChanged != null) SettingsChanged();
                if (DesktopShortcutAsked != null) DesktopShortcutAsked(on);
            };
            body.Children.Add(desktopCheck);

            body.Children.Add(new Border
            {
                Height = 1,
                Background = Theme.Brush(Theme.Gold, 0.14),
                Margin = new Thickness(0, 16, 0, 16),
            });
            var foot = new DockPanel { LastChildFill = true };
            var done = new PrimaryButton(132, 40, 14.5, false);
            done.Set(Strings.T("btn.done"), true);
            done.Click += () => CloseOverlays();
            DockPanel.SetDock(done, Dock.Right);
            foot.Children.Add(done);
            string version = Strings.T("set.version", BuildInfo.Version);
            var word = Words(version + "   ·   " + BuildInfo.Built + (BuildInfo.Test ? "   ·   " + Strings.T("test.badge") : ""), 12, Theme.Muted);
            word.VerticalAlignment = VerticalAlignment.Center;
            foot.Children.Add(word);
            body.Children.Add(foot);

            sheet.Child = body;
            // The new verify button gets the state remembered before the rebuild.
            SetCanVerify(canVerify);
            return sheet;
        }

        // Off while the installed instance is the one playing in this window:
        // checking changes its files.
        public void SetCanVerify(bool can)
        {
            // Stored first, so a button built later can pick it up; before the button exists it
            // only stores.
            canVerify = can;
            if (verifyButton == null) return;
            verifyButton.Enabled = can;
            // Dimmed as well as disabled, so the state can be seen.
            verifyButton.Opacity = can ? 1 : 0.45;
        }

        public void OpenSettings(bool open)
        {
            CloseOverlays();
            if (!open) return;
            settingsOpen = true;
            languageMenu.Visibility = Visibility.Collapsed;
            settingsSheet.Visibility = Visibility.Visible;
            // Unlike the language menu, the sheet darkens the card to 0.62 behind it.
            scrim.Background = Theme.Brush(Theme.Rgb(0x070504), 0.62);
            overlay.Visibility = Visibility.Visible;
            Appear(settingsSheet);
        }

        public void Relabel()
        {
            // Everything is built again in the new language rather than
            // reached into.
            Build();
        }

        // A pane of frosted glass: the blurred copy of the current picture, cut
        // to where the pane sits on the card.
        private sealed class Glass : Grid
        {
            private readonly Rectangle below = new Rectangle();
            private readonly Rectangle above = new Rectangle();
            /// <summary>
            /// The pane's fixed position on the card, used to cut the matching part out of the
            /// blurred picture.
            /// </summary>
            private readonly double x, y;
            /// <summary>
            /// Callers put their content in here; it sits above the picture and tint layers and
            /// below the edge.
            /// </summary>
            public readonly Border Content = new Border();

            public Glass(double x, double y, double width, double radius, string picture, double tint = 0.5)
            {
                this.x = x;
                this.y = y;
                Width = width;
                // Layers from the bottom up: the current blur, the next blur used for fading, a
                // tint, the content, and a gold edge.
                below.Fill = Blurred(picture);
                above.Opacity = 0;
                Children.Add(below);
                Children.Add(above);
                Children.Add(new Rectangle
                {
                    Fill = Theme.Vertical(Theme.Alpha(Theme.Rgb(0x15100C), tint), 0.0, Theme.Alpha(Theme.Rgb(0x0C0907), tint + 0.2), 1.0),
                });
                Children.Add(Content);
                Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(radius),
                    BorderThickness = new Thickness(1),
                    IsHitTestVisible = false,
                    BorderBrush = Theme.Vertical(Theme.Alpha(Theme.GoldLight, 0.5), 0.0,
                        Theme.Alpha(Theme.Gold, 0.16), 0.35, Theme.Alpha(Theme.Gold, 0.1), 1.0),
                });
                // The pane's height follows its content, so the clip and the viewbox have to be
                // redone whenever the size changes.
                SizeChanged += (sender, e) =>
                {
                    Clip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight), radius, radius);
                    Align((ImageBrush)below.Fill);
                    if (above.Fill != null) Align((ImageBrush)above.Fill);
                };
            }

            private static ImageBrush Blurred(string picture)
            {
                // The blurred file takes the picture's name plus "b", and Fill stretches it so the
                // viewbox alone decides what shows.
                return new ImageBrush(Theme.Picture(picture + "b.jpg"))
                {
                    Stretch = Stretch.Fill,
                    ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                };
            }

            private void Align(ImageBrush brush)
            {
                // Before the first layout the size is zero, so nothing is aligned until
                // SizeChanged runs. The viewbox is the pane's own rectangle as a fraction of the
                // card; the column at 724, 72 and 340 wide shows the part from 724/W to 1064/W
                // across.
                if (ActualWidth > 0 && ActualHeight > 0)
                    brush.Viewbox = new Rect(x / W, y / H, ActualWidth / W, ActualHeight / H);
            }

            public void Show(string picture)
            {
                below.Fill = Blurred(picture);
                Align((ImageBrush)below.Fill);
                // Removes the fade animation before setting Opacity, so the upper layer really
                // goes back to clear.
                above.BeginAnimation(OpacityProperty, null);
                above.Opacity = 0;
            }

            public void FadeTo(string picture, int milliseconds)
            {
                above.Fill = Blurred(picture);
                Align((ImageBrush)above.Fill);
                // Fades the upper layer in over the lower one; Show later makes the new picture
                // the lower layer.
                Motion.To(above, OpacityProperty, 1, milliseconds);
            }
        }

        // Equal columns with a fixed gap between them, filled left to right.
        private sealed class UniformGridRow : Grid
        {
            private readonly int columns;
            private readonly double gap;
            private int used;

            public UniformGridRow(int columns, double gap)
            {
                this.columns = columns;
                this.gap = gap;
                // For n columns it builds star, gap, star and so on: 3 columns with gap 10 give
                // star, 10, star, 10, star.
                for (int index = 0; index < columns; index++)
                {
                    if (index > 0) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
                    ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }
            }

            public void Add(UIElement element)
            {
                // Child k goes to grid column 2k, skipping the gap columns, so the third child
                // lands in column 4.
                Grid.SetColumn(element, used * 2);
                used++;
                Children.Add(element);
            }
        }
    }
}
