using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Web.Script.Serialization;

namespace GarleTo
{
    internal sealed partial class Desktop
    {
        /// <summary>
        /// Two fixed server entries, each with a preset load figure.
        /// </summary>
        private static readonly ServerNode[] DemoNodes = new[] {
            new ServerNode { id = "de-01", country = "Германия", city = "Фалькенштайн", online = true, loadPercent = 57 },
            new ServerNode { id = "fi-01", country = "Финляндия", city = "Хельсинки", online = true, loadPercent = 24 }
        };

        /// <summary>
        /// Builds a centred glyph inside the "AccountActionIcon" border. Every glyph except "₽"
        /// switches to the Segoe MDL2 Assets icon font, so the ruble sign alone keeps the normal
        /// text font.
        /// </summary>
        private Border AccountIcon(string glyph, int size)
        {
            var text = BillingText(glyph, size, "Accent");
            if (glyph != "₽") text.FontFamily = new FontFamily("Segoe MDL2 Assets");
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
            return new Border { Style = (Style)Window.FindResource("AccountActionIcon"), Child = text };
        }

        /// <summary>
        /// Builds a clickable profile row with an icon on the left, a "›" arrow on the right, and a
        /// title over a subtitle. The button is registered under the given name so it can be looked
        /// up later. WPF throws if that name is already registered in the window. The title doubles
        /// as the accessibility name.
        /// </summary>
        private Button ProfileAction(string name, string title, string subtitle, string glyph, Action action)
        {
            var row = new DockPanel();
            row.Children.Add(AccountIcon(glyph, 16));
            var arrow = BillingText("›", 17, "Muted"); arrow.VerticalAlignment = VerticalAlignment.Center;
            // The arrow must be docked and added before the text stack: DockPanel lets its last
            // child fill the remaining width, so the stack takes the space between icon and arrow.
            DockPanel.SetDock(arrow, Dock.Right); row.Children.Add(arrow);
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(BillingText(title, 14, "Text", FontWeights.SemiBold));
            var sub = BillingText(subtitle, 12, "Muted"); sub.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(sub);
            row.Children.Add(stack);
            var button = new Button { Style = (Style)Window.FindResource("AccountAction"), Content = row };
            Window.RegisterName(name, button); AutomationProperties.SetName(button, title);
            button.Click += delegate { action(); };
            return button;
        }

        /// <summary>
        /// Builds a page header with a round back button and the given heading. Clicking the button
        /// always returns to the Profile page. The heading is added last so it fills the rest of
        /// the row.
        /// </summary>
        private DockPanel PageTitle(string name, TextBlock heading)
        {
            var panel = new DockPanel { MinHeight = 33, Margin = new Thickness(0, 0, 0, 21) };
            var chevron = new Path { Data = Geometry.Parse("M9.5,4.5 L6,8 L9.5,11.5"), Stroke = Token("Muted"), StrokeThickness = 1.4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
            var glyph = new Grid { Width = 16, Height = 16 }; glyph.Children.Add(chevron);
            var back = new Button { Width = 31, Height = 31, Padding = new Thickness(0), Style = (Style)Window.FindResource("ControlButton"), Background = Token("Inset"), BorderBrush = Token("Line"), Margin = new Thickness(0, 0, 11, 0), Content = glyph };
            AutomationProperties.SetName(back, "Вернуться в профиль"); Window.RegisterName(name, back);
            back.Click += delegate { ShowPage(DesktopPage.Profile); };
            panel.Children.Add(back); panel.Children.Add(heading); return panel;
        }

        /// <summary>
        /// Radio buttons given the same group string are mutually exclusive. The name is only the
        /// accessibility label and is not registered with the window.
        /// </summary>
        private RadioButton CheckoutOption(string group, UIElement content, string name)
        {
            var option = new RadioButton { Style = (Style)Window.FindResource("CheckoutChoice"), Content = content, GroupName = group, Background = Token("Panel"), BorderBrush = Token("Line") };
            AutomationProperties.SetName(option, name);
            return option;
        }

        /// <summary>
        /// A fixed ru-RU culture, independent of the machine's current culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo BillingCulture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        /// <summary>
        /// Price preview data with lower-case property names, as they stand. Coin details are keyed
        /// by string in the crypto dictionary.
        /// </summary>
        private sealed class PreviewPrices
        {
            public PreviewPlan[] plans { get; set; }
            public int starsPerMonth { get; set; }
            public int starsSurcharge { get; set; }
            public int cryptoSurcharge { get; set; }
            public Dictionary<string, PreviewCoin> crypto { get; set; }
        }
        private sealed class PreviewPlan
        {
            public int months { get; set; }
            public string label { get; set; }
            public int baseKopecks { get; set; }
            public int discountPercent { get; set; }
            public int totalKopecks { get; set; }
        }
        private sealed class PreviewCoin
        {
            public string currency { get; set; }
            public int decimals { get; set; }
            public int rubPerCoinKopecks { get; set; }
            public int fixedFeeMinor { get; set; }
        }

        /// <summary>
        /// Declared async void so it can be used as a plain callback; callers cannot await it or
        /// observe its failure.
        /// </summary>
        private async void ApplyRules()
        {
            await Reconnect("Применяем правила…");
        }

        /// <summary>
        /// Bundles the updater with the button and text it drives. With no updater it only shows a
        /// demo message and never disables the button.
        /// </summary>
        private sealed class UpdateCheck
        {
            public WindowsUpdate updater;
            public Button checkUpdate;
            public TextBlock updateFeedback;

            public async void OnCheck(object sender, RoutedEventArgs args)
            {
                if (updater == null) { updateFeedback.Text = "Демо · версия клиента актуальна."; return; }
                // The button stays disabled for the whole check, so repeated clicks cannot start
                // overlapping checks. The finally block re-enables it even if Check throws.
                checkUpdate.IsEnabled = false;
                try { await updater.Check(ShowMessage); }
                finally { checkUpdate.IsEnabled = true; }
            }

            /// <summary>
            /// Passed to Check as the callback, so each message it reports replaces the feedback
            /// text.
            /// </summary>
            public void ShowMessage(string message) { updateFeedback.Text = message; }
        }

        private async void OnToggle(object sender, RoutedEventArgs args) { await ToggleConnection(); }

        private async void ApplyRoutes()
        {
            await Reconnect("Применяем маршруты…");
        }

        private async void OnActivate(object sender, RoutedEventArgs args) { await Activate(); }

        private async void OnKey(object sender, KeyEventArgs args)
        {
            // Only Enter triggers activation. Marking the event handled stops it from being
            // processed further.
            if (args.Key == Key.Return) { args.Handled = true; await Activate(); }
        }

        private async void RefreshClock()
        {
            // Elapsed time is repainted before awaiting Sample, so the clock updates even if
            // sampling is slow.
            PaintConnectionTime();
            await Sample();
        }

        private async Task Activate()
        {
            // Refuses to run while a redeem is in flight, while the link is not Off, or after the
            // window has closed.
            if (activating || Connection != LinkState.Off || closed) return;
            var input = Get<TextBox>("CodeInput"); var text = input.Text;
            // Nine characters covers eight code symbols plus a separator. For example, "GARL-2026"
            // is 4 + 1 + 4 = 9.
            if (text.Length != 9) { SetFeedback("Введите восемь символов кода.", "Error"); input.Focus(); return; }
            // The activating flag is set before the first await and cleared in finally, so
            // UpdateControls reflects the busy state for the whole attempt.
            activating = true; UpdateControls(); SetFeedback("Проверяем код…", "");
            try
            {
                if (demo)
                {
                    // The short delay imitates a server round trip and is cut short by the
                    // lifetime token, which ends up in the silent cancellation handler.
                    await Task.Delay(270, lifetime.Token);
                    if (text != "GARL-2026") throw new UserFault("Попробуйте демо-код GARL-2026.");
                    var demoAccount = new Account { userId = "R-10482", status = "pending", usedBytes = 85983232 };
                    SaveAccount(demoAccount); input.Clear();
                }
                else
                {
                    // Local state is saved before redeeming, and the device id is sent with the
                    // code.
                    TrySave();
                    var account = await activation.Redeem(text, local.deviceId, lifetime.Token);
                    // The input is cleared only after the account is saved, so on failure the user
                    // can correct the code they typed.
                    SaveAccount(account); input.Clear();
                }
                SetFeedback(demo ? "Демо-код принят. Доступ на 30 дней с первого подключения." : "Код принят. Теперь можно подключиться.", "Success");
                PaintConnection();
            }
            catch (UserFault fault) { SetFeedback(fault.Message, "Error"); }
            catch (OperationCanceledException) { }
            finally { activating = false; UpdateControls(); }
        }
    }
}
