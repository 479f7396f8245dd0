/*
 * A borderless WPF wizard window that either installs or removes the application. The constructor
 * builds fixed chrome: a draggable title bar with a close button, a footer whose right side holds
 * the action buttons, and a central panel. Render rebuilds the panel and the action buttons from
 * the removing flag and the stage field on every page change. Install runs Setup.Install on a
 * background task behind a progress page, then moves to the finish page, or back to the folder
 * page on failure. User choices live in fields, so they survive the redraw that each page change
 * does.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using GarleTo;

internal sealed class SetupWindow : Window {
  private static readonly Brush Gold = Paint("#FED215");
  private static readonly Brush Muted = Paint("#AAA9A1");
  private static readonly Brush Ink = Paint("#F2F1EA");
  private static readonly Brush Line = Paint("#41403B");
  private readonly StackPanel panel = new StackPanel { Margin = new Thickness(24, 20, 24, 12) };
  private readonly StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
  /// <summary>
  /// Fixed at construction; when true, Render only ever shows the removal page.
  /// </summary>
  private readonly bool removing;
  private string folder;
  /// <summary>
  /// Install sets stage to 3, and the other pages set 0 or 1; Render treats any value other than 0
  /// and 1 as the finish page.
  /// </summary>
  private int stage;
  /// <summary>
  /// These fields hold choices across redraws. Both shortcuts default to on and both privacy
  /// opt-ins default to off. busy is true only while Install is running.
  /// </summary>
  private bool desktop = true, startMenu = true, automaticUpdates, connectionDiagnostics, busy;
  internal SetupWindow(bool removing, string folder) {
    this.removing = removing;
    this.folder = folder;
    Title = removing ? "R PROXY · Удаление" : "R PROXY · Установка";
    Width = 530;
    Height = 560;
    ResizeMode = ResizeMode.NoResize;
    WindowStyle = WindowStyle.None;
    AllowsTransparency = true;
    WindowStartupLocation = WindowStartupLocation.CenterScreen;
    Background = Brushes.Transparent;
    Foreground = Ink;
    FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
    // Cancelling while busy blocks every way of closing, including the Close calls made by the
    // close and Cancel buttons, so the window cannot close mid-install.
    Closing += delegate(object sender, System.ComponentModel.CancelEventArgs args) { args.Cancel = busy; };

    var outer = new DockPanel();
    var title = new DockPanel { Margin = new Thickness(16, 8, 12, 8), Background = Brushes.Transparent };
    Button closeButton = Button("×", false);
    closeButton.MinWidth = 30;
    closeButton.Height = 28;
    closeButton.Padding = new Thickness(0);
    closeButton.ToolTip = "Закрыть";
    closeButton.Click += delegate(object sender, RoutedEventArgs args) { Close(); };
    DockPanel.SetDock(closeButton, Dock.Right);
    title.Children.Add(closeButton);
    title.Children.Add(new TextBlock { Text = "Windows", Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
    // Children[1] is the "Windows" label. Docking it right after the close button places it just
    // left of that button, and titleLeft, added last, fills the remaining space.
    DockPanel.SetDock(title.Children[1], Dock.Right);
    var titleLeft = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    Geometry logo = Setup.ReadLogo();
    // The same logo geometry serves as both the window icon and the title-bar glyph.
    Icon = new DrawingImage(new GeometryDrawing(Gold, null, logo));
    titleLeft.Children.Add(new System.Windows.Shapes.Path { Data = logo, Fill = Gold, Width = 21, Height = 21, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 8, 0) });
    titleLeft.Children.Add(new TextBlock { Text = "R PROXY", FontSize = 13, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
    title.Children.Add(titleLeft);
    // DragMove throws unless the left button is down, hence the state check; this drag replaces
    // the missing system title bar.
    title.MouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs args) {
      if (args.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    };
    var titleBorder = new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = title };
    DockPanel.SetDock(titleBorder, Dock.Top);
    outer.Children.Add(titleBorder);

    var footer = new DockPanel { Margin = new Thickness(24, 12, 24, 12) };
    DockPanel.SetDock(actions, Dock.Right);
    footer.Children.Add(actions);
    footer.Children.Add(new TextBlock { Text = "R PROXY для Windows", Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
    var footerBorder = new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), MinHeight = 69, Child = footer };
    DockPanel.SetDock(footerBorder, Dock.Bottom);
    outer.Children.Add(footerBorder);
    // The panel is added last, so the DockPanel's default last-child fill gives it all the space
    // between header and footer.
    outer.Children.Add(panel);

    // Rounded corners show only because the window background is transparent, which WPF allows
    // only with WindowStyle.None and AllowsTransparency set.
    Content = new Border {
      CornerRadius = new CornerRadius(18),
      BorderThickness = new Thickness(1),
      BorderBrush = Line,
      Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#323232"), (Color)ColorConverter.ConvertFromString("#1A1A19"), new Point(0, 0), new Point(1, 1)),
      Child = outer
    };
    Render();
  }
  private static Brush Paint(string color) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
  /// <summary>
  /// Every page starts here. Clearing both the panel and the action row removes the previous page's
  /// controls and its button handlers.
  /// </summary>
  private void Head(string kicker, string title, string note) {
    panel.Children.Clear();
    actions.Children.Clear();
    panel.Children.Add(new TextBlock { Text = kicker, Foreground = Gold, FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 5) });
    panel.Children.Add(new TextBlock { Text = title, FontSize = 29, FontWeight = FontWeights.SemiBold });
    panel.Children.Add(new TextBlock { Text = note, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 12) });
  }
  private static CheckBox Option(string text, bool checkedValue) { return new CheckBox { Content = text, IsChecked = checkedValue, Foreground = Ink, Margin = new Thickness(0, 5, 0, 0) }; }
  /// <summary>
  /// The custom template replaces the default button chrome. Background, BorderBrush and Padding
  /// are bound through TemplatedParent, so the per-button values set above still reach the rounded
  /// Border.
  /// </summary>
  private static Button Button(string label, bool primary) {
    var button = new Button {
      Content = label,
      Height = 37,
      MinWidth = 76,
      Cursor = System.Windows.Input.Cursors.Hand,
      Padding = new Thickness(13, 4, 13, 4),
      FontWeight = FontWeights.SemiBold,
      Foreground = primary ? Paint("#221B09") : Ink,
      Background = primary ? (Brush)new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#FED215"), (Color)ColorConverter.ConvertFromString("#EAC102"), 0) : Paint("#242423"),
      BorderBrush = primary ? Paint("#FCE581") : Paint("#464642"),
      BorderThickness = new Thickness(1)
    };
    // A left margin spaces the buttons apart in the right-aligned action row.
    button.Margin = new Thickness(7, 0, 0, 0);
    var border = new FrameworkElementFactory(typeof(Border));
    border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
    border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
    border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
    border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
    border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
    var content = new FrameworkElementFactory(typeof(ContentPresenter));
    content.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
    content.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
    border.AppendChild(content);
    button.Template = new ControlTemplate(typeof(Button)) { VisualTree = border };
    return button;
  }
  private void AddAction(string label, bool primary, Action handler) {
    var button = Button(label, primary);
    button.Click += delegate(object sender, RoutedEventArgs args) { handler(); };
    actions.Children.Add(button);
  }
  private void Render() {
    if (removing) {
      Head("УПРАВЛЕНИЕ ПРИЛОЖЕНИЕМ", "Удаление R PROXY", "Установленные файлы и ярлыки будут удалены.");
      // The checkbox is read only when Delete is clicked, and that value decides whether
      // activation and settings are removed too.
      CheckBox profile = Option("Удалить активацию и настройки на этом ПК", true);
      panel.Children.Add(profile);
      AddAction("Отмена", false, delegate { Close(); });
      AddAction("Удалить", true, delegate {
        // If Uninstall throws, the message is shown and the window stays open so the user can
        // retry or cancel.
        try { Setup.Uninstall(folder, profile.IsChecked == true); Close(); }
        catch (Exception error) { GarleTo.BrandDialog.Notify(this, "R PROXY", error.Message); }
      });
      return;
    }
    if (stage == 0) {
      Head("ШАГ 1 ИЗ 4", "Установка R PROXY", "Установим приложение для Windows 10 и 11.");
      panel.Children.Add(new TextBlock { Text = "При подключении создаётся VPN-адаптер, меняются маршруты и DNS. Для этого Windows запросит права администратора.", TextWrapping = TextWrapping.Wrap, Foreground = Muted, Margin = new Thickness(0, 0, 0, 9) });
      string privacy;
      // The privacy text comes from the embedded resource named PRIVACY.md and is reread each time
      // step 1 is drawn.
      using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PRIVACY.md"))
      using (var reader = new StreamReader(stream)) privacy = reader.ReadToEnd();
      panel.Children.Add(new ScrollViewer { Height = 175, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new TextBlock { Text = privacy, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Ink } });
      CheckBox updates = Option("Проверять обновления автоматически", automaticUpdates);
      CheckBox diagnostics = Option("Отправлять результат подключения (порт и доступность)", connectionDiagnostics);
      panel.Children.Add(updates);
      panel.Children.Add(diagnostics);
      AddAction("Отмена", false, delegate { Close(); });
      // The checkbox states are copied into fields before the redraw, because Render recreates the
      // checkboxes from those fields when the user comes back.
      AddAction("Далее", true, delegate { automaticUpdates = updates.IsChecked == true; connectionDiagnostics = diagnostics.IsChecked == true; stage = 1; Render(); });
      return;
    }
    if (stage == 1) {
      Head("ШАГ 2 ИЗ 4", "Папка и ярлыки", "Куда установить R PROXY?");
      var row = new DockPanel();
      var browse = Button("Обзор…", false);
      var pathBox = new TextBox { Text = folder, Padding = new Thickness(9, 5, 9, 5), Height = 35, Background = Paint("#191918"), Foreground = Ink, BorderBrush = Paint("#464642") };
      browse.Click += delegate {
        // The dialog starts at the typed path only if that directory exists; otherwise it starts
        // with an empty selection.
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Папка установки R PROXY", ShowNewFolderButton = true, SelectedPath = Directory.Exists(pathBox.Text) ? pathBox.Text : "" })
          if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
            pathBox.Text = dialog.SelectedPath;
            // A non-empty folder without the Setup.Marker file gets an "R VPN" subfolder appended.
            // Picking C:\Tools that holds other files gives C:\Tools\R VPN, while an empty folder
            // or an existing installation is used as chosen.
            if (Directory.EnumerateFileSystemEntries(pathBox.Text).Any() && !File.Exists(Path.Combine(pathBox.Text, Setup.Marker))) pathBox.Text = Path.Combine(pathBox.Text, "R VPN");
          }
      };
      DockPanel.SetDock(browse, Dock.Right);
      row.Children.Add(browse);
      row.Children.Add(pathBox);
      panel.Children.Add(row);
      CheckBox desktopBox = Option("Ярлык на рабочем столе", desktop);
      CheckBox startBox = Option("Ярлык в меню «Пуск»", startMenu);
      panel.Children.Add(desktopBox);
      panel.Children.Add(startBox);
      // Back does not save the path box or the shortcut boxes, so edits made on this page revert
      // to the field values.
      AddAction("Назад", false, delegate { stage = 0; Render(); });
      AddAction("Установить", true, async delegate {
        // The path is trimmed before it is stored, so a path of only spaces becomes empty and
        // Install rejects it.
        folder = pathBox.Text.Trim();
        desktop = desktopBox.IsChecked == true;
        startMenu = startBox.IsChecked == true;
        await Install();
      });
      return;
    }
    // Only Install, after a successful run, brings the wizard here, with stage set to 3.
    Head("ШАГ 4 ИЗ 4", "R PROXY установлен", "Можно запустить приложение и ввести ключ активации.");
    CheckBox launch = Option("Запустить R PROXY", true);
    panel.Children.Add(launch);
    // The app is started from the folder that was actually installed to, which may include the
    // appended "R VPN" subfolder.
    AddAction("Готово", true, delegate { if (launch.IsChecked == true) Setup.StartApp(folder); Close(); });
  }
  /// <summary>
  /// Moves the wizard to the finish page on success and back to the folder page on any exception,
  /// showing the message in either error case.
  /// </summary>
  private async Task Install() {
    var progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8, Foreground = Gold, Background = Paint("#141414"), Margin = new Thickness(0, 6, 0, 0) };
    var detail = new TextBlock { Text = "0% · Подготавливаем файлы", Foreground = Muted, Margin = new Thickness(0, 8, 0, 0) };
    // busy is set before Head clears the action row, so the progress page has no buttons and the
    // close button is blocked.
    busy = true;
    Head("ШАГ 3 ИЗ 4", "Устанавливаем R PROXY", "Копируем файлы приложения.");
    panel.Children.Add(progress);
    panel.Children.Add(detail);
    try {
      // The check for an empty folder throws inside the try, so a missing folder takes the same
      // path as an install failure: the message is shown and the wizard returns to step 2.
      if (string.IsNullOrWhiteSpace(folder)) throw new IOException("Укажите папку установки.");
      // Progress<int> captures the UI synchronization context when it is created here, so reports
      // from the background task update the bar and label on the UI thread.
      var indicator = new Progress<int>(delegate(int value) { progress.Value = value; detail.Text = value + "% · Подготавливаем файлы"; });
      // Task.Run keeps the window responsive while files are copied.
      await Task.Run(delegate { Setup.Install(folder, desktop, startMenu, indicator); });
      string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "R VPN");
      Directory.CreateDirectory(settings);
      // With updates on and diagnostics off this writes
      // {"automaticUpdateChecks":true,"connectionDiagnostics":false} to %LOCALAPPDATA%\R
      // VPN\privacy.json.
      File.WriteAllText(Path.Combine(settings, "privacy.json"), "{\"automaticUpdateChecks\":" + (automaticUpdates ? "true" : "false") + ",\"connectionDiagnostics\":" + (connectionDiagnostics ? "true" : "false") + "}");
      // stage becomes 3 only after both the install and the settings write succeed.
      stage = 3;
    } catch (Exception error) { GarleTo.BrandDialog.Notify(this, "R PROXY", error.Message); stage = 1; }
    finally { busy = false; }
    // busy has already been cleared by the finally block, so the redrawn page can be closed
    // normally.
    Render();
  }
}
