/*
 * Builds the subscription and checkout screens of the desktop window and the server-list row
 * visuals, all from code. MountSubscription loads the pricing preview once and builds the profile
 * actions and checkout page. It stores the text blocks it will later rewrite in fields, and stores
 * the per-method amount labels in checkoutAmounts. Period and audience radio buttons update
 * currentPlan or gift mode, then UpdateCheckoutPrices recomputes every price, payment amount and
 * balance note from currentPlan, prices and account. PaintSubscriptionAccount refreshes the
 * account-dependent texts, so it must run after MountSubscription has created those fields.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Button = System.Windows.Controls.Button;
using MediaBrushes = System.Windows.Media.Brushes;

namespace GarleTo;

sealed partial class Desktop
{
    #region PRESENTATION
    /// <summary>
    /// Builds one server row: flag on the left, signal bars and ping on the right, and title and
    /// subtitle in the middle. A null ping shows a dash instead of milliseconds, and PaintSignal
    /// shows zero bars for it.
    /// </summary>
    static DockPanel ServerRow(string country, string title, string subtitle, long? ping)
    {
        var row = new DockPanel();
        var flag = ServerFlag(country); flag.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(flag, Dock.Left); row.Children.Add(flag);
        var status = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(status, Dock.Right);
        var bars = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        PaintSignal(bars, ping);
        status.Children.Add(bars);
        status.Children.Add(PickerText(ping.HasValue ? ping.Value + " ms" : "—", "Muted", 13));
        row.Children.Add(status);
        var text = new StackPanel();
        text.Children.Add(PickerText(title, "Text", 13, true));
        text.Children.Add(PickerText(subtitle, "Muted", 11));
        // The text stack is added last because a DockPanel's last child fills the space left
        // between the docked flag and status.
        row.Children.Add(text);
        return row;
    }
    static void PaintSignal(StackPanel bars, long? ping)
    {
        bars.Children.Clear();
        // Converts ping to a bar count: null gives 0, under 80 gives 4, 80 to 139 gives 3, and
        // anything from 140 up gives 2. For example, 100 ms yields level 3, so three of the four
        // bars use the level colour.
        int level = !ping.HasValue ? 0 : ping.Value < 80 ? 4 : ping.Value < 140 ? 3 : 2;
        string color = level == 4 ? "#58E4A2" : level == 3 ? "#F2CA65" : "#FF777F";
        // Bar heights grow by 3.5 from 5, giving 5, 8.5, 12 and 15.5. Bars at an index below level
        // take the level colour and the rest take the dim fill, so a null ping leaves all four
        // dim.
        for (int i = 0; i < 4; i++)
            bars.Children.Add(new Border { Width = 3, Height = 5 + 3.5 * i, CornerRadius = new CornerRadius(1.5), Margin = new Thickness(0, 0, 2, 0), VerticalAlignment = VerticalAlignment.Bottom, Background = Art.Brush(i < level ? color : "#4C4840") });
    }
    static TextBlock PickerText(string value, string resource, double size, bool bold = false)
    {
        var text = new TextBlock { Text = value, FontSize = size };
        if (bold) text.FontWeight = FontWeights.Bold;
        // A resource reference rather than a fixed brush, so the foreground follows changes to the
        // named resource.
        text.SetResourceReference(TextBlock.ForegroundProperty, resource);
        return text;
    }
    static Grid ServerFlag(string country)
    {
        // A 24×24 tile clipped to rounded corners with radius 6, so the drawn stripes and crosses
        // inherit the rounded shape.
        var flag = new Grid { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center, Clip = new RectangleGeometry(new Rect(0, 0, 24, 24), 6, 6) };
        // A null country marks a row without a fixed location and gets an icon instead of a flag.
        // Only two exact country names get drawn flags.
        if (country == null)
        {
            flag.Background = Art.Brush("#302C24");
            flag.Children.Add(LucideIcons.Create(LucideIcons.Radar, 17, Art.Brush("#F2D687")));
        }
        else if (country == "Германия")
        {
            flag.Children.Add(new UniformGrid { Rows = 3, Columns = 1, Children = { new Rectangle { Fill = Art.Brush("#1A1918") }, new Rectangle { Fill = Art.Brush("#D62828") }, new Rectangle { Fill = Art.Brush("#F4C430") } } });
        }
        else if (country == "Финляндия")
        {
            flag.Background = MediaBrushes.White;
            var cross = Art.Brush("#155694");
            // The vertical cross bar is 5 wide and offset 7 from the left; the horizontal bar is 5
            // high and centred vertically, so the cross sits left of centre.
            flag.Children.Add(new Rectangle { Fill = cross, Width = 5, Margin = new Thickness(7, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left });
            flag.Children.Add(new Rectangle { Fill = cross, Height = 5, VerticalAlignment = VerticalAlignment.Center });
        }
        else
            flag.SetResourceReference(Panel.BackgroundProperty, "Muted");
        return flag;
    }
    #endregion
    #region BILLING
    /// <summary>
    /// Must run once per window: RegisterName rejects a name already registered in the scope, and
    /// checkoutAmounts receives one entry per method.
    /// </summary>
    void MountSubscription()
    {
        // The pricing file must contain at least one plan, because plans[0] seeds currentPlan
        // before any period button is checked.
        prices = DataJson.Read<PreviewPrices>(Art.Resource("pricing-preview.json"));
        currentPlan = prices.plans[0];
        var actions = Get<StackPanel>("ProfileSubscriptionActions");
        actions.Children.Add(ProfileAction("OpenSubscription", "Управление подпиской", "Оплата, продление и история", "\uE8C7", () => OpenSubscription(false)));
        var balanceRow = new DockPanel { LastChildFill = true };
        var walletBadge = AccountIcon("₽", 23); walletBadge.Width = walletBadge.Height = 46; walletBadge.Margin = new Thickness(0);
        DockPanel.SetDock(walletBadge, Dock.Right); balanceRow.Children.Add(walletBadge);
        var balanceText = new StackPanel();
        balanceText.Children.Add(BillingText("Мой баланс", 12, "Muted"));
        profileBalance = BillingText("—", 29, "Accent", FontWeights.Bold); profileBalance.Margin = new Thickness(0, 4, 0, 4);
        balanceText.Children.Add(profileBalance);
        profileBalanceCaption = BillingText("Для подписок и подарков", 12, "Muted");
        balanceText.Children.Add(profileBalanceCaption);
        balanceRow.Children.Add(balanceText);
        actions.Children.Add(BillingCard(balanceRow, new Thickness(18, 15, 18, 15), new Thickness(0, 15, 0, 0)));
        actions.Children.Add(ProfileAction("OpenGift", "Подарить подписку", "Выбери получателя по ID", "\uE77B", () => OpenSubscription(true)));
        // The referrals action switches pages and then resets that page's scroll to the top.
        actions.Children.Add(ProfileAction("OpenReferrals", "Реферальная программа", "Ссылка, уровень и начисления", "\uE716", () => {
            ShowPage(DesktopPage.Referrals);
            Get<ScrollViewer>("ReferralsScroll").ScrollToHome();
        }));

        var content = Get<StackPanel>("SubscriptionContent");
        checkoutTitle = BillingText("Подписка", 27, "Text", FontWeights.Bold);
        content.Children.Add(PageTitle("SubscriptionBack", checkoutTitle));
        var audience = new UniformGrid { Columns = 2 };
        // Both segments share one group name, so checking one unchecks the other. Their Checked
        // handlers only fire on a change into the checked state.
        selfChoice = CheckoutSegment("subscription-recipient", "Для себя", "Для себя", 42);
        giftChoice = CheckoutSegment("subscription-recipient", "В подарок", "В подарок", 42);
        audience.Children.Add(selfChoice); audience.Children.Add(giftChoice);
        var intent = BillingTray(audience, 15, 5); intent.BorderThickness = new Thickness(0);
        Window.RegisterName("SubscriptionIntent", intent); content.Children.Add(intent);
        selfChoice.Checked += (_, __) => SetGiftMode(false);
        giftChoice.Checked += (_, __) => SetGiftMode(true);

        giftInputArea = new StackPanel { Margin = new Thickness(0, 11, 0, 0), Visibility = Visibility.Collapsed };
        giftInputArea.Children.Add(BillingText("ID получателя", 13, "Muted"));
        // The recipient field accepts at most 8 characters and upper-cases input as it is typed.
        giftRecipient = new TextBox { Style = (Style)Window.FindResource("CodeField"), Height = 42, Margin = new Thickness(0, 5, 0, 0), MaxLength = 8, CharacterCasing = CharacterCasing.Upper };
        AutomationProperties.SetName(giftRecipient, "ID получателя"); AutomationProperties.SetHelpText(giftRecipient, "Например, FR7K2M8P");
        Window.RegisterName("SubscriptionRecipient", giftRecipient); giftInputArea.Children.Add(giftRecipient); content.Children.Add(giftInputArea);

        checkoutAccess = BillingText("", 15, "Text", FontWeights.Bold);
        checkoutId = BillingText("", 13, "Accent", FontWeights.Bold);
        var access = new Grid();
        access.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        access.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        access.Children.Add(AccessColumn("Текущий доступ", checkoutAccess));
        var identity = AccessColumn("ID пользователя", checkoutId); Grid.SetColumn(identity, 1); access.Children.Add(identity);
        var accessCard = BillingCard(access, new Thickness(19, 17, 19, 17), new Thickness(0, 17, 0, 0)); accessCard.MinHeight = 87;
        Window.RegisterName("SubscriptionAccess", accessCard); content.Children.Add(accessCard);

        var periodTitle = BillingSection("Срок подписки", 24); periodTitle.Margin = new Thickness(0, 24, 0, 12); content.Children.Add(periodTitle);
        // One column per plan, so the period buttons split the tray evenly whatever the plan
        // count.
        var periods = new UniformGrid { Columns = prices.plans.Length };
        foreach (var plan in prices.plans)
        {
            // Only the 12-month plan shows its own label. Every other plan shows its month count,
            // so 3 months reads "3 мес.".
            var label = plan.months == 12 ? plan.label : plan.months + " мес.";
            var item = CheckoutSegment("subscription-period", label, plan.label + ", " + Rubles(plan.totalKopecks), 44);
            Window.RegisterName("SubscriptionPlan" + plan.months, item);
            // The six-month plan gets a Tag and accent text; its foreground is set directly here,
            // and SetGiftMode does not touch period buttons.
            if (plan.months == 6) { item.Tag = "Recommended"; ((TextBlock)item.Content).Foreground = Token("Accent"); }
            // Each loop iteration captures its own plan variable, so every button selects its own
            // plan before prices are recomputed.
            item.Checked += (_, __) => { currentPlan = plan; UpdateCheckoutPrices(); };
            periods.Children.Add(item);
        }
        var periodTray = BillingTray(periods, 13, 3);
        Window.RegisterName("SubscriptionPeriods", periodTray); content.Children.Add(periodTray);
        var price = new DockPanel();
        var totals = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(totals, Dock.Right);
        // The struck-through base price appears only when the plan has a discount;
        // UpdateCheckoutPrices collapses it otherwise.
        planBase = BillingText("", 11, "Muted"); planBase.TextDecorations = TextDecorations.Strikethrough; planBase.TextAlignment = TextAlignment.Right;
        planPrice = BillingText("", 23, "Accent", FontWeights.Bold); planPrice.TextAlignment = TextAlignment.Right;
        totals.Children.Add(planBase); totals.Children.Add(planPrice);
        var totalCaption = BillingText("за весь срок", 11, "Muted"); totalCaption.TextAlignment = TextAlignment.Right;
        totals.Children.Add(totalCaption);
        price.Children.Add(totals);
        var planText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        planLabel = BillingText("", 15, "Text", FontWeights.Bold);
        planDiscount = BillingText("", 11, "Muted"); planDiscount.Margin = new Thickness(0, 3, 0, 0);
        planText.Children.Add(planLabel); planText.Children.Add(planDiscount);
        price.Children.Add(planText);
        var priceCard = BillingCard(price, new Thickness(13, 8, 13, 8), new Thickness(0, 7, 0, 0));
        priceCard.CornerRadius = new CornerRadius(13); priceCard.MinHeight = 70; Window.RegisterName("SubscriptionPrice", priceCard); content.Children.Add(priceCard);

        var paymentTitle = BillingSection("Способ оплаты", 13); paymentTitle.MinHeight = 23; paymentTitle.Margin = new Thickness(0, 13, 0, 10); content.Children.Add(paymentTitle);
        // Each group adds one option per method key. Keys must match crypto entries in the pricing
        // data, except "stars" and "sbp", which PaymentAmount handles separately.
        AddPaymentGroup(content, "Telegram", new[] { "stars" }, new[] { "Telegram Stars" });
        AddPaymentGroup(content, "Криптовалюта", new[] { "trc", "bep", "trx" }, new[] { "USDT · TRC20", "USDT · BEP20", "TRON · TRX" });
        AddPaymentGroup(content, "Банковский перевод", new[] { "sbp" }, new[] { "СБП" });

        var wallet = new StackPanel();
        wallet.Children.Add(BillingText("Списать с баланса", 13, "Text", FontWeights.SemiBold));
        balanceNote = BillingText("", 12, "Muted"); wallet.Children.Add(balanceNote);
        // The wallet option is passed the same group string as the payment methods.
        // UpdateCheckoutPrices hides and unchecks it when there are no funds.
        walletChoice = CheckoutOption("subscription-payment", wallet, "Списать с баланса");
        walletChoice.Margin = new Thickness(0, 12, 0, 0); Window.RegisterName("SubscriptionWallet", walletChoice); content.Children.Add(walletChoice);
        // The pay button starts disabled. ShowOnDisabled lets its tooltip appear anyway.
        var pay = new Button { Content = "Оплатить", Style = (Style)Window.FindResource("CheckoutPay"), IsEnabled = false, Width = 180, Height = 44, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 4), ToolTip = "Суммы в Stars и криптовалюте ориентировочные. Оплата станет доступна после подключения сервиса." };
        ToolTipService.SetShowOnDisabled(pay, true);
        AutomationProperties.SetAutomationId(pay, "SubscriptionPay"); Window.RegisterName("SubscriptionPay", pay); content.Children.Add(pay);

        var history = BillingText("История платежей", 14, "Text", FontWeights.Bold); history.Margin = new Thickness(0, 22, 0, 12); content.Children.Add(history);
        content.Children.Add(BillingText("История пока недоступна.", 12, "Muted"));
        // After referrals are mounted, the first period and the self segment are checked. These
        // fire their Checked handlers, which set currentPlan, compute all prices and apply self
        // mode. That is why this comes after every field used by UpdateCheckoutPrices and
        // SetGiftMode exists.
        MountReferrals();
        ((RadioButton)periods.Children[0]).IsChecked = true; selfChoice.IsChecked = true;
    }
    void OpenSubscription(bool gift)
    {
        ShowPage(DesktopPage.Subscription);
        // Checking a segment that is already checked raises no Checked event, but the page is then
        // already in the requested mode.
        if (gift) giftChoice.IsChecked = true; else selfChoice.IsChecked = true;
        Get<ScrollViewer>("SubscriptionScroll").ScrollToHome();
        (gift ? giftChoice : selfChoice).Focus();
    }
    /// <summary>
    /// Swaps the title, shows or hides the recipient field and moves the accent colour to the
    /// active segment. Text typed for a recipient stays in place when switching back.
    /// </summary>
    void SetGiftMode(bool gift)
    {
        checkoutTitle.Text = gift ? "Подарить подписку" : "Подписка";
        giftInputArea.Visibility = gift ? Visibility.Visible : Visibility.Collapsed;
        ((TextBlock)selfChoice.Content).Foreground = Token(gift ? "Muted" : "Accent");
        ((TextBlock)giftChoice.Content).Foreground = Token(gift ? "Accent" : "Muted");
    }
    void PaintSubscriptionAccount()
    {
        long? balance = account?.availableKopecks;
        // The pattern is false for null and for negative balances, so both show a dash and the
        // unavailable caption.
        profileBalance.Text = balance is >= 0 ? Rubles(balance.Value) : "—";
        profileBalanceCaption.Text = balance is >= 0 ? "Для подписок и подарков" : "Баланс пока недоступен";
        checkoutId.Text = account == null ? "—" : account.DisplayId;
        // Expired text appears only for a known account that is not disabled but cannot connect.
        // Otherwise the checkout copies AccessText's current text, so that label must already be
        // painted.
        checkoutAccess.Text = account != null && account.status != "disabled" && !account.CanConnect ? "Подписка истекла" : Get<TextBlock>("AccessText").Text;
        PaintReferralLink();
        UpdateCheckoutPrices();
    }
    void UpdateCheckoutPrices()
    {
        planLabel.Text = currentPlan.label; planPrice.Text = Rubles(currentPlan.totalKopecks);
        // With no discount, the base price is blanked and collapsed so only the final price shows.
        planBase.Text = currentPlan.discountPercent == 0 ? "" : Rubles(currentPlan.baseKopecks);
        planBase.Visibility = currentPlan.discountPercent == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The six-month text is fixed, not built from discountPercent. An undiscounted plan shows
        // its total as a per-month figure, and other plans show their percentage.
        planDiscount.Text = currentPlan.months == 6 ? "Рекомендуем · скидка 18%"
                  : currentPlan.discountPercent == 0 ? Rubles(currentPlan.totalKopecks) + " в месяц"
                  : "Скидка " + currentPlan.discountPercent + "%";
        // Refreshes every payment method's amount label registered by AddPaymentGroup for the
        // current plan.
        foreach (var amount in checkoutAmounts)
            amount.Value.Text = PaymentAmount(amount.Key);
        // A missing account counts as zero funds. Zero or negative funds hide the wallet option
        // and clear its check so a hidden option cannot stay selected.
        long funds = account?.availableKopecks ?? 0;
        walletChoice.Visibility = funds > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (funds <= 0) walletChoice.IsChecked = false;
        // The shortfall is total minus the funds floored at zero. Funds of 20000 against a total
        // of 50000 report 300 ₽ missing, and a negative balance reports the whole total.
        balanceNote.Text = funds >= currentPlan.totalKopecks
            ? "Доступно " + Rubles(funds)
            : "Доступно " + Rubles(funds) + " · Не хватает " + Rubles(currentPlan.totalKopecks - Math.Max(0, funds));
    }
    /// <summary>
    /// Returns the display price for one method key: rubles for "sbp", rounded-up Stars for
    /// "stars", and any other key is looked up in prices.crypto.
    /// </summary>
    string PaymentAmount(string method)
    {
        if (method == "sbp") return Rubles(currentPlan.totalKopecks);
        if (method == "stars")
        {
            // The discount is applied before rounding up, then the surcharge is applied and
            // rounded up again. With 100 stars per month, 3 months, a 10% discount and a 5%
            // surcharge: 270 becomes 283.5, which rounds to "284 ★".
            decimal exact = Math.Ceiling(prices.starsPerMonth * currentPlan.months * (100 - currentPlan.discountPercent) / 100m);
            return Math.Ceiling(exact * (100 + prices.starsSurcharge) / 100).ToString("0", BillingCulture) + " ★";
        }
        // Crypto amounts are computed in the coin's minor units, where factor is 10 to the coin's
        // decimal count.
        var coin = prices.crypto[method];
        decimal factor = (decimal)Math.Pow(10, coin.decimals);
        // Converts rubles to minor units, rounding halves away from zero. With 6 decimals, 50000
        // kopecks and a rate of 9000 kopecks per coin, this gives 5555555.55…, rounded to 5555556.
        decimal baseMinor = Math.Round(currentPlan.totalKopecks * factor / coin.rubPerCoinKopecks, 0, MidpointRounding.AwayFromZero);
        // Adds the fixed fee and a surcharge rounded up in minor units. Continuing the example
        // with a 1000000 fee and a 2% surcharge gives 5555556 + 1000000 + 111112 = 6666668.
        decimal minor = baseMinor + coin.fixedFeeMinor + Math.Ceiling(baseMinor * prices.cryptoSurcharge / 100);
        // Shifts back to whole coins, showing up to the coin's decimals with trailing zeros
        // dropped, so 6666668 becomes 6.666668.
        return (minor / factor).ToString("0." + new string('#', coin.decimals), BillingCulture) + " " + coin.currency;
    }
    /// <summary>
    /// methods and labels are parallel arrays, and labels must be at least as long as methods. Each
    /// row's amount label is stored under its method key for UpdateCheckoutPrices.
    /// </summary>
    void AddPaymentGroup(Panel panel, string title, string[] methods, string[] labels)
    {
        panel.Children.Add(BillingSection(title, 5, 11));
        for (int i = 0; i < methods.Length; i++)
        {
            string method = methods[i];
            var row = new DockPanel();
            var badge = new Border { Child = PaymentMark(method), Width = 32, Height = 32, CornerRadius = new CornerRadius(9), Background = Token("Inset"), BorderBrush = Token("Line"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 0) };
            row.Children.Add(badge);
            var amount = BillingText("", 13, "Accent", FontWeights.Bold); amount.VerticalAlignment = VerticalAlignment.Center; amount.Margin = new Thickness(8, 0, 2, 0); DockPanel.SetDock(amount, Dock.Right);
            row.Children.Add(amount); checkoutAmounts.Add(method, amount);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(BillingText(labels[i], 13, "Text", FontWeights.Bold));
            if (method == "stars") { var fee = BillingText("+" + prices.starsSurcharge + "% при оплате Stars · тест", 10, "Muted"); fee.Margin = new Thickness(0, 4, 0, 0); text.Children.Add(fee); }
            row.Children.Add(text);
            // The option is built around the finished row. Its accessible label points at the
            // method's bold title text.
            var choice = CheckoutOption("subscription-payment", row, labels[i]);
            choice.Margin = new Thickness(0, 0, 0, 5); choice.Padding = new Thickness(11, 7, 11, 7); choice.MinHeight = 55;
            AutomationProperties.SetLabeledBy(choice, (TextBlock)text.Children[0]);
            Window.RegisterName("Payment_" + method, choice); panel.Children.Add(choice);
        }
    }
    static Image PaymentMark(string method)
    {
        // Needs an embedded resource named "payment-" plus the method key plus ".png". OnLoad
        // reads the whole stream during EndInit, so the stream can be disposed right after.
        var image = new BitmapImage(); using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("payment-" + method + ".png"))
        { image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); }
        // Freezing makes the bitmap immutable before it is shared by the Image.
        image.Freeze(); return new Image { Source = image, Width = 28, Height = 28 };
    }
    static string Rubles(long kopecks)
    {
        decimal value = kopecks / 100m;
        // Whole-ruble amounts drop the fraction and others keep two digits. For example, 50000
        // kopecks renders as 500 ₽, while 12345 renders as 123.45 ₽ with BillingCulture's
        // separators.
        return value.ToString(kopecks % 100 == 0 ? "N0" : "N2", BillingCulture) + " ₽";
    }
    TextBlock BillingText(string value, int size, string color = "Text", FontWeight? weight = null)
    {
        return new TextBlock { Text = value, FontSize = size, Foreground = Token(color), TextWrapping = TextWrapping.Wrap, FontWeight = weight ?? FontWeights.Normal };
    }
    TextBlock BillingSection(string value, int top, int size = 13)
    {
        var section = BillingText(value, size, "Muted");
        section.Margin = new Thickness(0, top, 0, 5);
        return section;
    }
    Border BillingCard(UIElement content, Thickness padding, Thickness margin)
    {
        return new Border { Style = (Style)Window.FindResource("AccountCard"), Child = content, Padding = padding, Margin = margin };
    }
    StackPanel AccessColumn(string label, TextBlock value)
    {
        var column = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        column.Children.Add(BillingText(label, 12, "Muted"));
        value.Margin = new Thickness(0, 10, 0, 0);
        column.Children.Add(value);
        return column;
    }
    Border BillingTray(UIElement content, double radius, double inset)
    {
        return new Border { Background = Token("Inset"), BorderBrush = Token("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(radius), Padding = new Thickness(inset), Child = content };
    }
    /// <summary>
    /// The label parameter is the visible text and name is the automation name. They can differ, as
    /// for period buttons, whose name adds the total price.
    /// </summary>
    RadioButton CheckoutSegment(string group, string label, string name, double height)
    {
        var segment = new RadioButton { GroupName = group, Style = (Style)Window.FindResource("CheckoutSegment"), Height = height, Margin = new Thickness(1.5, 0, 1.5, 0), Content = BillingText(label, 13, "Text", FontWeights.Bold) };
        AutomationProperties.SetName(segment, name);
        return segment;
    }
    #endregion
}
