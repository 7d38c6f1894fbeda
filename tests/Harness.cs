using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Device;
using TE1700ModbusClient.ViewModels;
using TE1700ModbusClient.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TE1700ModbusClient.Tests.Harness))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TE1700ModbusClient.Tests
{
    /// <summary>
    /// Runs App headless, with the device stand-in in-process on one end of a socat pty pair and
    /// the app's serial port on the other.
    /// </summary>
    public static class Harness
    {
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

        public static readonly string SampleMap = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample.map"));
        public static readonly string AppPort = AppContext.BaseDirectory + "app-port";
        private static readonly string _devicePort = AppContext.BaseDirectory + "device-port";
        private static Process? _socat;
        private static MainWindowViewModel? _session;
        public static DeviceStandIn Slave = null!;

        static Harness()
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) => _socat?.Kill();
        }

        public static MainWindowViewModel Vm => (MainWindowViewModel)App.MainWindow.DataContext!;
        public static ConfigurationWindow? Dialog => App.WindowManager.ConfigurationWindow;
        public static ConfigurationWindowViewModel DialogVm => (ConfigurationWindowViewModel)Dialog!.DataContext!;

        /// <summary>
        /// App's own wiring anew, then the main window shown as the desktop lifetime shows it.
        /// </summary>
        public static void OpenApp()
        {
            App.MainWindow?.Close();
            Application.Current!.OnFrameworkInitializationCompleted();
            App.MainWindow.Show();
        }

        public static void PlugDevice(string map)
        {
            if (_socat == null || _socat.HasExited)
            {
                File.Delete(AppPort);
                File.Delete(_devicePort);
                _socat = Process.Start("socat", $"pty,raw,echo=0,link={AppPort} pty,raw,echo=0,link={_devicePort}");
                while (!File.Exists(AppPort) || !File.Exists(_devicePort)) System.Threading.Thread.Sleep(20);
            }
            Slave?.Stop();
            Slave = new DeviceStandIn(1, map);
            Slave.Start(_devicePort);
        }

        public static void PullPort() => _socat!.Kill();

        /// <summary>
        /// Opens the app and connects through its dialog to a device serving the map.
        /// </summary>
        public static async Task<MainWindowViewModel> Connect(string? map = null)
        {
            OpenApp();
            return await Reconnect(map ?? SampleMap);
        }

        /// <summary>
        /// Connects the open app through its open dialog to a device serving the map.
        /// </summary>
        public static async Task<MainWindowViewModel> Reconnect(string map)
        {
            PlugDevice(map);
            DialogVm.SerialPortName = AppPort;
            DialogVm.OnConnectButtonPressed();
            await WaitFor(() => Vm.StatusLabel == "Connected", 10000);
            return Vm;
        }

        /// <summary>
        /// One connected session shared by tests that only change the device's values; the
        /// device starts each test with the sample map's values and no writes.
        /// </summary>
        public static async Task<MainWindowViewModel> Session()
        {
            if (_session != Vm || Vm.StatusLabel != "Connected" || !Vm.Client.IsConnected() || Vm.NumRegs != (int)MainWindowViewModel.RegAddr.NUM_REG)
            {
                _session = await Connect();
            }
            var sample = new DeviceStandIn(1, SampleMap);
            lock (Slave.Writes)
            {
                sample.Coils.CopyTo(Slave.Coils, 0);
                sample.Registers.CopyTo(Slave.Registers, 0);
                Slave.Writes.Clear();
            }
            await Settle();
            return Vm;
        }

        public static void Set(MainWindowViewModel.RegAddr register, int value) => Slave.Registers[(int)register] = (ushort)value;

        /// <summary>
        /// Waits a few poll cycles.
        /// </summary>
        public static Task Settle() => Task.Delay(500);

        public static async Task WaitFor(Func<bool> condition, int timeoutMs = 3000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "Timed out waiting");
                await Task.Delay(20);
            }
        }

        public static MessageBox OpenMessageBox(Window owner) => owner.OwnedWindows.OfType<MessageBox>().Single();

        public static string Text(this MessageBox box) => box.FindControl<TextBlock>("Text")!.Text!;

        public static void Click(this MessageBox box, string caption) =>
            box.FindControl<StackPanel>("Buttons")!.Children.OfType<Button>().Single(b => (string)b.Content! == caption)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }
}
