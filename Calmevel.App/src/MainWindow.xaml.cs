using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Calmevel.App.Pages;
using Calmevel.App.ViewModels;

namespace Calmevel.App;

/// <summary>The window: navigation between the pages. Closing it hides it to the tray while Close to
/// tray is on; otherwise it quits the app.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Set by App.QuitAsync, so the close that follows really closes.</summary>
    public bool Quitting { get; set; }

    public MainWindow()
    {
        InitializeComponent();
        Title = "Calmevel";
        AppWindow.Resize(new Windows.Graphics.SizeInt32(980, 760));
        AppWindow.Closing += OnClosing;
        ApplyTheme();
        Navigate("home");
    }

    /// <summary>"servers", "rules", "rule" (the editor, given the rule), "log", "settings"; anything
    /// else is Home.</summary>
    public void Navigate(string page, object? parameter = null)
    {
        var (type, item) = page switch
        {
            "servers" => (typeof(ServersPage), ServersItem),
            "rules" => (typeof(RulesPage), RulesItem),
            "rule" => (typeof(RuleEditorPage), RulesItem),
            "log" => (typeof(LogPage), LogItem),
            "settings" => (typeof(SettingsPage), SettingsItem),
            _ => (typeof(HomePage), HomeItem),
        };
        Nav.SelectedItem = item;
        ContentFrame.Navigate(type, parameter);
    }

    /// <summary>Invoked also for the item already selected, so "Rules" leaves the rule editor.</summary>
    private void Nav_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        if (args.InvokedItemContainer?.Tag is string page)
            Navigate(page);
    }

    public void ShowAndActivate()
    {
        AppWindow.Show();
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        Activate();
    }

    /// <summary>Settings.Theme: "light", "dark", or anything else for the system's.</summary>
    public void ApplyTheme()
    {
        if (Content is FrameworkElement root)
            root.RequestedTheme = AppModel.Instance.Settings.Theme switch
            {
                "light" => ElementTheme.Light,
                "dark" => ElementTheme.Dark,
                _ => ElementTheme.Default,
            };
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (Quitting) return;
        args.Cancel = true;
        if (AppModel.Instance.Settings.CloseToTray) sender.Hide();
        else _ = App.QuitAsync();
    }
}
