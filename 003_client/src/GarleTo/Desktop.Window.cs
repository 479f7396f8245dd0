/*
 * Builds and wires the client's main WPF window. The constructor loads and normalizes the stored
 * local state, including node choice, bypasses, routing rules and site lists, and checks any saved
 * account. It then loads the window from an embedded XAML resource and applies fonts, artwork and
 * the palette. After that it hooks up navigation, keyboard shortcuts, dragging, code entry, a
 * metrics timer and the tray. Palette brushes are stored in Window.Resources by key and read back
 * by helpers such as Token and RuleIcon, so LoadPalette must run before anything that reads them.
 * ShowPage switches the visible page and slides the bottom-nav highlight under the matching tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace GarleTo
{
    internal sealed partial class Desktop
    {
        internal Window Window { get; private set; }
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly TrafficRateSampler trafficRates = new TrafficRateSampler();
        internal LinkState Connection { get; private set; }
        private string[] appliedBypasses = new string[0];
        private RoutingRule[] appliedLocalRules = new RoutingRule[0];
        private Dictionary<string, bool> appliedSites = new Dictionary<string, bool>();
        private string[] appliedVpnSites = new string[0];
        private string feedbackState = "";
        private readonly List<Action<long?>> pickerEntryPingUpdates = new List<Action<long?>>();
        private readonly Dictionary<string, TextBlock> checkoutAmounts = new Dictionary<string, TextBlock>();

        /// <summary>
        /// Turns a RuleButton into a 34-wide icon button. The stroke rests at Muted, or at Ink when
        /// editing, and fades to Accent on hover; in editing mode the background also fades from
        /// transparent to Ink. Disabled buttons skip the hover fade, while MouseLeave always fades
        /// back to the resting colors.
        /// </summary>
        private Button RuleIcon(string label, string geometry, Action click, bool editing, bool enabled = true) {
            Button button = RuleButton(label, click, false);
            button.Width = 34;
            button.Padding = new Thickness(0);
            button.Margin = new Thickness(1, 0, 0, 0);
            button.IsEnabled = enabled;
            button.ToolTip = label;
            // The casts throw unless Ink, Muted and Accent are solid color brushes, so LoadPalette
            // must already have stored them.
            Color ink = ((SolidColorBrush)Window.Resources["Ink"]).Color;
            Color normal = editing ? ink : ((SolidColorBrush)Window.Resources["Muted"]).Color;
            Color hover = ((SolidColorBrush)Window.Resources["Accent"]).Color;
            // Each button gets its own brushes so the animations change only this button and never
            // the shared palette resources.
            var stroke = new SolidColorBrush(normal);
            var background = new SolidColorBrush(Colors.Transparent);
            button.Background = background;
            button.Content = LucideIcons.Create(geometry, 18, stroke);
            button.MouseEnter += delegate {
                if (!button.IsEnabled) {
                    return;
                }
                FadeRuleColor(stroke, hover);
                if (editing) {
                    FadeRuleColor(background, ink);
                }
            };
            button.MouseLeave += delegate {
                FadeRuleColor(stroke, normal);
                if (editing) {
                    FadeRuleColor(background, Colors.Transparent);
                }
            };
            return button;
        }

        /// <summary>
        /// Uses the brush's current color as the start point, so a fade that reverses midway
        /// continues from where it is. When system client-area animation is off, the color is set
        /// instantly.
        /// </summary>
        private static void FadeRuleColor(SolidColorBrush brush, Color color) {
            if (SystemParameters.ClientAreaAnimation) {
                brush.BeginAnimation(SolidColorBrush.ColorProperty,
                    new ColorAnimation(brush.Color, color, TimeSpan.FromMilliseconds(135)));
                return;
            }
            brush.Color = color;
        }

        /// <summary>
        /// Swaps the rule at index with the one offset places away; for example, index 2 with
        /// offset -1 swaps rules 2 and 1. The caller must keep index + offset inside the array, or
        /// the swap throws.
        /// </summary>
        private void MoveRule(int index, int offset) {
            // Works on a copy so the stored rules stay unchanged unless CommitRules accepts the
            // new order. The list is redrawn only when that commit succeeds.
            RoutingRule[] rules = (RoutingRule[])local.routingRules.Clone();
            int target = index + offset;
            RoutingRule moved = rules[index];
            rules[index] = rules[target];
            rules[target] = moved;
            if (CommitRules(rules, "Порядок правил сохранён.")) {
                RenderRules();
            }
        }

        internal Desktop(string directory,
                         ClientStore store,
                         ClientSettings settings,
                         bool demo,
                         Version approvedUpdate = null)
        {
            this.directory = directory;
            this.store = store;
            this.settings = settings;
            this.demo = demo;
            // Everything from here to ImportPersonalSites cleans up the loaded state before any UI
            // reads it.
            this.local = store.Load();
            // A missing or empty node selection falls back to "auto".
            if (string.IsNullOrEmpty(this.local.nodeSelection)) {
                this.local.nodeSelection = "auto";
            }
            // RestoreBypasses must see the old list of known services before the next line
            // replaces it with every service that exists now.
            local.bypassServices = RouteService.RestoreBypasses(local.bypassServices, local.knownRouteServices);
            local.knownRouteServices = RouteService.All.Select(service => service.Id).ToArray();
            // Missing rules fall back to the defaults. Each rule is re-parsed, both null entries
            // and unparsable ones are dropped, and at most RoutingRule.Limit are kept.
            local.routingRules = (local.routingRules ?? RoutingRule.Defaults())
                .Where(rule => rule != null)
                .Select(rule => RoutingRule.Parse(rule.type, rule.value, rule.action))
                .Where(rule => rule != null)
                .Take(RoutingRule.Limit)
                .ToArray();
            // Keeps only sites whose value is false and whose key is already in the form
            // SiteDomain returns, capped at 50.
            local.sites = (local.sites ?? new Dictionary<string, bool>())
                .Where(site => !site.Value && SiteDomain(site.Key) == site.Key)
                .Take(50)
                .ToDictionary(site => site.Key, site => site.Value);
            // VPN sites must be non-null and already normalized by SiteDomain. Duplicates are
            // removed with ordinal comparison, and at most 50 are kept.
            local.vpnSites = (local.vpnSites ?? new string[0])
                .Where(domain => domain != null && SiteDomain(domain) == domain)
                .Distinct(StringComparer.Ordinal)
                .Take(50)
                .ToArray();
            // A domain listed for the VPN is removed from the site map, so the same domain never
            // ends up in both lists.
            foreach (string domain in local.vpnSites) {
                local.sites.Remove(domain);
            }
            ImportPersonalSites();
            // Demo mode uses the saved account unchecked. Otherwise the account is used only if
            // settings accept its saved origin and Validate does not throw UserFault; a fault
            // leaves no account.
            if (demo) {
                account = local.account;
            } else if (local.account != null && settings.AcceptsSavedOrigin(local.origin)) {
                try {
                    account = local.account.Validate(null);
                } catch (UserFault) {
                    account = null;
                }
            }
            if (!demo) {
                activation = new ActivationClient(settings.Service);
            }
            // The window comes from the manifest resource "Window.xaml". Every Get<T> lookup below
            // depends on the element names declared in that XAML.
            using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Window.xaml")) {
                Window = (Window)XamlReader.Load(stream);
            }
            Window.Title = demo ? "R PROXY · Демо" : "R PROXY";
            Get<TextBlock>("ClientVersion").Text = "v " + System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version.ToString(3);
            // In demo mode the updater is null, and UpdateCheck receives that null.
            WindowsUpdate updater = demo
                ? null
                : new WindowsUpdate(Window,
                                    settings.Service,
                                    directory,
                                    ExitApplication,
                                    approvedUpdate,
                                    settings.automaticUpdateChecks);
            Button checkUpdate = Get<Button>("CheckUpdate");
            TextBlock updateFeedback = Get<TextBlock>("UpdateFeedback");
            checkUpdate.Click += new UpdateCheck { updater = updater, checkUpdate = checkUpdate, updateFeedback = updateFeedback }.OnCheck;
            // Fonts load from the application package through a pack URI; the body and wordmark
            // both use Manrope.
            var fontBase = new Uri("pack://application:,,,/");
            Window.FontFamily = new FontFamily(fontBase, "./fonts/#Manrope");
            Window.Resources["BodyFont"] = Window.FontFamily;
            Window.Resources["WordmarkFont"] = new FontFamily(fontBase, "./fonts/#Manrope");
            Geometry logo = Art.Logo();
            Window.Icon = Art.WindowIcon();
            Get<Path>("HeaderLogo").Data = logo;
            Get<Path>("ButtonLogo").Data = logo;
            artwork = new DialArtwork();
            Get<Grid>("DialMount").Children.Add(artwork);
            // Lets the dial artwork update its motion whenever the window is minimized, restored
            // or maximized.
            Window.StateChanged += delegate { artwork.RefreshMotion(); };
            Get<Border>("DemoBadge").Visibility = demo ? Visibility.Visible : Visibility.Collapsed;
            // LoadPalette creates activationHighlight, so it must run before the ActivateButton
            // handlers below can call AnimateActivation.
            LoadPalette();
            MountSubscription();
            if (SystemParameters.ClientAreaAnimation) {
                // Pulses the wordmark dot from full opacity down to 0.22 and back, 900 ms each
                // way, for as long as the window exists.
                Get<Rectangle>("WordmarkDot").BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, .22, TimeSpan.FromMilliseconds(900)) {
                        AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    });
            }
            Button activateButton = Get<Button>("ActivateButton");
            activateButton.IsVisibleChanged += delegate { AnimateActivation(); };
            activateButton.IsEnabledChanged += delegate { AnimateActivation(); };
            MountRoutingControls();
            MountLocalRules();
            // Sets the start state: the home page, default feedback, a disconnected link and the
            // account display.
            ShowPage(DesktopPage.Home);
            SetFeedback(DefaultFeedback(), "");
            SetConnection(LinkState.Off, null);
            PaintAccount();

            Get<Button>("HomeButton").Click += delegate { ShowPage(DesktopPage.Home); };
            Get<Button>("ProfileButton").Click += delegate { ShowPage(DesktopPage.Profile); };
            Get<Button>("AdvancedButton").Click += delegate { ShowPage(DesktopPage.Advanced); };
            Get<Button>("RulesButton").Click += delegate { ShowPage(DesktopPage.Rules); };
            Get<Button>("ConnectButton").Click += OnToggle;
            MountServerPicker();
            Get<Button>("ApplyRouting").Click += delegate { ApplyRoutes(); };
            Get<Button>("ActivateButton").Click += OnActivate;
            Get<Button>("CopyUserId").Click += delegate {
                if (account == null) {
                    return;
                }
                try {
                    System.Windows.Clipboard.SetText(account.DisplayId);
                    Get<Button>("CopyUserId").ToolTip = "ID скопирован";
                } catch (ExternalException) {
                    Get<Button>("CopyUserId").ToolTip = "Не удалось скопировать ID. Попробуй ещё раз.";
                }
            };
            Get<Button>("MinButton").Click += delegate { Window.WindowState = WindowState.Minimized; };
            Get<Button>("CloseButton").Click += delegate { Window.Close(); };
            MountScreenshotShortcut();
            // Escape first closes the server picker and then the screenshot popup, one per key
            // press. The shortcut needs exactly Ctrl+Shift+S; adding Alt or Win does not trigger
            // it.
            Window.PreviewKeyDown += delegate(object sender, KeyEventArgs args) {
                if (args.Key == Key.Escape
                    && CloseServerPicker(true))
                {
                    args.Handled = true;
                    return;
                }
                Popup popup = Get<Popup>("ScreenshotResult");
                if (args.Key == Key.Escape && popup.IsOpen) {
                    popup.IsOpen = false;
                    args.Handled = true;
                    return;
                }
                if (args.Key != Key.S
                    || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) {
                    return;
                }
                // Held keys repeat; capture and notification happen once.
                args.Handled = true;
                if (!args.IsRepeat) {
                    CopyScreenshot();
                }
            };
            // Dragging starts only on a single click while the window is in the Normal state, so
            // double clicks and maximized windows are not moved.
            Get<Grid>("Header").MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs args) {
                if (args.ClickCount == 1 && Window.WindowState == WindowState.Normal) {
                    Window.DragMove();
                }
            };
            // Reformats the entered code after every text change.
            Get<TextBox>("CodeInput").TextChanged += delegate {
                FormatKey();
            };
            // Pressing Enter in the code field works like clicking ActivateButton, so both run
            // OnActivate. Marking the key as handled stops any default Enter handling in the text
            // box.
            Get<TextBox>("CodeInput").PreviewKeyDown += async delegate(object sender, KeyEventArgs args) {
                if (args.Key != Key.Enter) {
                    return;
                }
                args.Handled = true;
                Get<Button>("ActivateButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };
            // Calls RefreshClock every two seconds while the timer runs.
            metricsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            metricsTimer.Tick += delegate { RefreshClock(); };
            metricsTimer.Start();
            MountTray();
            // Closing the window releases resources and then shuts down the whole application.
            Window.Closed += delegate { Release(); Application.Current.Shutdown(); };
        }

        /// <summary>
        /// Looks up a named element from the loaded XAML. FindName returns null for an unknown
        /// name, and the cast throws if the element has a different type.
        /// </summary>
        internal T Get<T>(string name) where T : class {
            return (T)Window.FindName(name);
        }

        private Brush Token(string name) {
            return (Brush)Window.Resources[name];
        }

        private void Text(string name, string value) {
            Get<TextBlock>(name).Text = value;
        }

        /// <summary>
        /// Splits the text at the first space into number and unit: "12.5 MB/s" becomes "12.5" and
        /// " MB/s", with the unit keeping its leading space. Text with no space goes entirely into
        /// the value, and the unit is left empty.
        /// </summary>
        private void Metric(string name, string value) {
            int space = value.IndexOf(' ');
            Get<Run>(name + "Value").Text = space < 0 ? value : value.Substring(0, space);
            Get<Run>(name + "Unit").Text = space < 0 ? "" : value.Substring(space);
        }

        private string DefaultFeedback() {
            return demo ? "Демо-код GARL-2026" : "Введите код, который выдал владелец PROXY.";
        }

        private void LoadPalette() {
            // At a 90° angle the gradient runs top to bottom. It fades from #262524 to #121211 by
            // 66% of the height and stays flat after that.
            Window.Resources["Surface"] = new LinearGradientBrush(new GradientStopCollection{
                new GradientStop(Art.ColorOf("#262524"), 0), new GradientStop(Art.ColorOf("#121211"), .66), new GradientStop(Art.ColorOf("#121211"), 1)
            }, 90);
            Window.Resources["Panel"] = Art.Brush("#21201E");
            Window.Resources["NavWell"] = Art.Brush("#201F1D");
            Window.Resources["KeyIdle"] = Art.Gradient("#343434", "#1A1A1A", 45);
            Window.Resources["KeyGradient"] = Art.Gradient("#FFE268", "#E8B908", 143);
            Window.Resources["KeyShadow"] = Art.Shadow("#000000", 4, 13, 0.4);
            Window.Resources["KeyGlow"] = Art.Shadow("#FED215", 0, 22, 0.36);
            Window.Resources["NavGold"] = new LinearGradientBrush(new GradientStopCollection{
                new GradientStop(Art.ColorOf("#FFE369"), 0), new GradientStop(Art.ColorOf("#FED215"), .65), new GradientStop(Art.ColorOf("#D8A80B"), 1)
            }, 40);
            Window.Resources["DialShadow"] = Art.Shadow("#000000", 7, 18, .28);
            Window.Resources["CardShadow"] = Art.Shadow("#000000", 8, 22, .47);
            Window.Resources["KeyBase"] = Art.Brush("#161616");
            SetColor("Raised", "#292929");
            SetColor("Inset", "#171715");
            SetColor("Text", "#F2F2F0");
            SetColor("Muted", "#B4B0A7");
            SetColor("Line", "#34322D");
            SetColor("PickerSelectionLine", "#686864");
            SetColor("Groove", "#141413");
            SetColor("Focus", "#676767");
            SetColor("ScrollThumb", "#676767");
            SetColor("FieldFocus", "#1B1B1B");
            SetColor("FieldLine", "#494949");
            SetColor("UpdateFill", "#3B351E");
            SetColor("UpdateVersion", "#E0C46D");
            SetColor("Accent", "#FED215");
            SetColor("TrafficDown", "#38C970");
            SetColor("TrafficUp", "#FF746A");
            SetColor("Teal", "#8AC49B");
            SetColor("Error", "#FF8B9A");
            SetColor("Gold", "#FED215");
            SetColor("GoldLine", "#FFE16A");
            SetColor("Ink", "#211B0F");
            Window.Resources["RouteTrackIdle"] = Art.Gradient("#121211", "#1D1D1B", 90);
            Window.Resources["RouteTrackOn"] = Art.Brush("#FED215");
            Window.Resources["RouteThumbIdle"] = Art.Gradient("#AAA8A2", "#8A8984", 90);
            SetColor("RouteDivider", "#353533");
            var routeGlow = new DropShadowEffect {
                ShadowDepth = 0, BlurRadius = 13, Opacity = .45,
                Color = Art.ColorOf("#FFD645")
            };
            // Freezing the effect lets every element that uses the resource share one instance.
            routeGlow.Freeze();
            Window.Resources["RouteGlow"] = routeGlow;
            Window.Resources["Brand"] = Art.Gradient("#FED215", "#EAC102", 15);
            // When the palette is loaded again, the old highlight's animation is stopped before
            // that stop is replaced.
            if (activationHighlight != null) {
                activationHighlight.BeginAnimation(GradientStop.OffsetProperty, null);
            }
            // This middle stop is the only part of the activate button's gradient that
            // AnimateActivation moves; it starts at 0.25.
            activationHighlight = new GradientStop(Art.ColorOf("#FFE16A"), 0.25);
            Get<Button>("ActivateButton").Background = new LinearGradientBrush(new GradientStopCollection {
                new GradientStop(Art.ColorOf("#FED215"), 0), activationHighlight,
                new GradientStop(Art.ColorOf("#EAC102"), 1)
            }, 15);
            PaintConnection();
        }
        /// <summary>
        /// Runs whenever the button's visibility or enabled state changes. The highlight sweeps
        /// from 0.25 to 0.75 and back, 3.6 s each way, only while the button is visible and enabled
        /// and animation is on. Passing null otherwise drops the animation, and the offset returns
        /// to its base value of 0.25.
        /// </summary>
        private void AnimateActivation() {
            Button button = Get<Button>("ActivateButton");
            if (button.IsVisible && button.IsEnabled && SystemParameters.ClientAreaAnimation) {
                activationHighlight.BeginAnimation(GradientStop.OffsetProperty,
                    new DoubleAnimation(0.25, 0.75, TimeSpan.FromSeconds(3.6)) {
                        AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    });
            } else {
                activationHighlight.BeginAnimation(GradientStop.OffsetProperty, null);
            }
        }

        private void SetColor(string name, string color) {
            Window.Resources[name] = Art.Brush(color);
        }

        /// <summary>
        /// Leaving the home page closes the server picker.
        /// </summary>
        internal void ShowPage(DesktopPage page) {
            if (page != DesktopPage.Home) {
                CloseServerPicker(false);
            }
            currentPage = page;
            Get<Grid>("HomePage").Visibility = page == DesktopPage.Home ? Visibility.Visible : Visibility.Collapsed;
            Get<Grid>("ProfilePage").Visibility = page == DesktopPage.Profile ? Visibility.Visible : Visibility.Collapsed;
            Get<Grid>("AdvancedPage").Visibility = page == DesktopPage.Advanced ? Visibility.Visible : Visibility.Collapsed;
            Get<Grid>("RulesPage").Visibility = page == DesktopPage.Rules ? Visibility.Visible : Visibility.Collapsed;
            Get<ScrollViewer>("SubscriptionScroll").Visibility = page == DesktopPage.Subscription ? Visibility.Visible : Visibility.Collapsed;
            Get<ScrollViewer>("ReferralsScroll").Visibility = page == DesktopPage.Referrals ? Visibility.Visible : Visibility.Collapsed;
            // The Subscription and Referrals pages have no tab of their own, so the Profile tab
            // stays highlighted for them.
            DesktopPage tab = page == DesktopPage.Subscription || page == DesktopPage.Referrals
                ? DesktopPage.Profile
                : page;
            SetTab("HomeButton", page == DesktopPage.Home);
            SetTab("ProfileButton", tab == DesktopPage.Profile);
            SetTab("AdvancedButton", page == DesktopPage.Advanced);
            SetTab("RulesButton", page == DesktopPage.Rules);
            Border nav = Get<Border>("BottomNav");
            // Measure once the nav row is laid out; each tab takes a quarter of it.
            Border selection = Get<Border>("NavSelection");
            // The highlight's offset is cell times (int)tab. Home, Profile, Advanced and Rules
            // must therefore keep enum values 0 to 3 in nav order. For example, a 400-wide nav
            // with 8 padding and 1 border on each side gives 382, so each cell is 95.5 and tab 2
            // sits at 191.
            Action moveSelection = delegate {
                double width = nav.ActualWidth - nav.Padding.Left - nav.Padding.Right
                    - nav.BorderThickness.Left - nav.BorderThickness.Right;
                double cell = width / 4;
                // Cells of 4 or less mean the nav is not usefully laid out yet, so the highlight
                // is left where it is.
                if (cell <= 4) {
                    return;
                }
                selection.Width = cell - selection.Margin.Left - selection.Margin.Right;
                SlideSelection(selection, cell * (int)tab, 330);
            };
            if (nav.ActualWidth > 0) {
                moveSelection();
                return;
            }
            // Before the first layout ActualWidth is 0, so the move is queued at Loaded priority,
            // after layout has run.
            Window.Dispatcher.BeginInvoke(moveSelection, DispatcherPriority.Loaded);
        }

        private void SlideSelection(Border selection, double to, int duration) {
            var transform = (TranslateTransform)selection.RenderTransform;
            // Compares against the base value, ignoring any running animation, so calling again
            // for the same tab does nothing.
            if ((double)transform.GetAnimationBaseValue(TranslateTransform.XProperty) == to) {
                return; // Already on this tab: nothing to animate.
            }
            // Captures the position currently on screen, which may be partway through an
            // animation. The base value is then set to the target, so if no animation runs the
            // highlight simply jumps there.
            double from = transform.X;
            // A new target starts from the current position instead of jumping.
            transform.BeginAnimation(TranslateTransform.XProperty, null);
            transform.X = to;
            if (!Window.IsLoaded || !SystemParameters.ClientAreaAnimation) {
                return;
            }
            // With FillBehavior.Stop the animation releases the property when it ends. The value
            // then falls back to the base value, which is already the target.
            var animation = new DoubleAnimationUsingKeyFrames {
                FillBehavior = FillBehavior.Stop,
            };
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            animation.KeyFrames.Add(new SplineDoubleKeyFrame(to,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(duration)),
                new KeySpline(0.22, 0.76, 0.31, 1)));
            transform.BeginAnimation(TranslateTransform.XProperty, animation);
        }
    }
}
