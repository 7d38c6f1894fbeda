using System;
using System.Runtime.InteropServices.ComTypes;
using Avalonia.Controls;
using Avalonia.Interactivity;
using NLog;
using TE1700ModbusClient.ViewModels;


namespace TE1700ModbusClient.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        //  Prevents open of Config Window if user is in 'Design' tab.
        if (!Avalonia.Controls.Design.IsDesignMode)
        {
            // Design-mode guard keeps the previewer from running startup side effects such as
            // opening the configuration window.
            App.WindowManager.OpenConfigurationWindow();
        }
    }   //  OnOpened()...

    /// <summary>
    /// Closing always releases the Modbus port; the cast requires DataContext to be a
    /// MainWindowViewModel.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        //  Disconnect from Modbus port and device 
        ((MainWindowViewModel)DataContext).DisconnectPort();

    }   //  OnClosing()...
}   //  MainWindow...
