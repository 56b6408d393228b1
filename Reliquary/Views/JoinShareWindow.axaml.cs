/*
 * A modal window that builds a JoinShareViewModel for the given services and server, makes it the
 * DataContext, and closes on Cancel or once the view model reports a non-null Joined.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Reliquary.Core;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels;

namespace Reliquary.Views;

/// <summary>Модалка «Присоединиться к папке» — вставить ссылку-приглашение.</summary>
public partial class JoinShareWindow : Window
{
    public JoinShareWindow()
    {
        InitializeComponent();
        this.FindControl<Button>("CancelBtn")!.Click += (_, _) => Close();
    }

    /// <summary>
    /// Chaining to this() loads the XAML and wires Cancel before the view model is attached.
    /// </summary>
    public JoinShareWindow(AppServices svc, ServerRef server) : this()
    {
        var vm = new JoinShareViewModel(svc, server);
        // Окно закрывается, как только приглашение принято (Joined установлен).
        vm.PropertyChanged += (_, e) =>
        {
            // A Joined change back to null leaves the window open.
            if (e.PropertyName == nameof(JoinShareViewModel.Joined) && vm.Joined is not null)
            {
                Close();
            }
        };
        DataContext = vm;
    }
}
