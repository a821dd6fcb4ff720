using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelnoVel.App.ViewModels;

namespace MelnoVel.App.Views;

/// <summary>
/// The reusable coach conversation panel, bound to a CoachChatViewModel.
/// </summary>
public partial class CoachChatPanel : UserControl
{
    public CoachChatPanel()
    {
        InitializeComponent();
        // The threshold is inclusive, so exactly 820 counts as wide; it is re-evaluated on every
        // resize.
        SizeChanged += (_, e) => Wide = e.NewSize.Width >= 820;
        // Keep the reply column in view as lines are appended.
        DataContextChanged += (_, e) =>
        {
            // Detach from the old view model, or its line changes would keep scrolling this panel.
            if (e.OldValue is CoachChatViewModel oldVm) oldVm.Lines.CollectionChanged -= OnLines;
            if (e.NewValue is CoachChatViewModel vm) vm.Lines.CollectionChanged += OnLines;
        };
        // The window-level Space→interrupt accelerator; it only acts while this panel
        // is visible and a conversation is active.
        Window? host = null;
        Loaded += (_, _) =>
        {
            // The host window is only reachable once loaded; Unloaded detaches so a removed panel
            // stops taking keys.
            host = Window.GetWindow(this);
            if (host is not null) host.PreviewKeyDown += OnWindowKey;
        };
        Unloaded += (_, _) =>
        {
            if (host is not null) host.PreviewKeyDown -= OnWindowKey;
            host = null;
        };
    }

    private void OnWindowKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space || !IsVisible) return;
        if (DataContext is not CoachChatViewModel vm || !vm.ConversationActive) return;
        // While focus is in a text entry, leave the key to that field.
        if (Keyboard.FocusedElement is TextBox or ComboBox { IsEditable: true }) return;
        // Handled even when the command can't run, so Space doesn't also press the focused
        // control.
        e.Handled = true;
        if (vm.InterruptCommand.CanExecute(null)) vm.InterruptCommand.Execute(null);
    }

    // True while the panel is at least 820 wide.
    public static readonly DependencyProperty WideProperty =
        DependencyProperty.Register(nameof(Wide), typeof(bool), typeof(CoachChatPanel), new PropertyMetadata(false));

    public bool Wide
    {
        get => (bool)GetValue(WideProperty);
        set => SetValue(WideProperty, value);
    }

    /// <summary>
    /// Background priority waits until layout has sized the new line, so the scroll reaches the
    /// true end.
    /// </summary>
    private void OnLines(object? sender, NotifyCollectionChangedEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(() => Scroll.ScrollToEnd()), DispatcherPriority.Background);
}
