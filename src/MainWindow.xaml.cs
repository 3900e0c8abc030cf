/*
 * Lists Windows services in a grid, one row per service with a Stop button, and polls them on a
 * background task. The constructor adds three built-in update services, then any extra ones from
 * services.json beside the executable, and only then starts the poll. The loop enumerates _buttons
 * without a lock, so adding entries after that point would change the dictionary while it is being
 * walked. About twice a second, each service's status is read. A running built-in service is
 * stopped outright when auto-stop is ticked; otherwise its button is just enabled. Closing the
 * window cancels the loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Color = System.Windows.Media.Color;

namespace Win10UpdateServiceMonitor
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Cancelled and disposed in Window_Closing. The loop checks its token once per pass, so it
        /// ends within about one 500 ms sleep.
        /// </summary>
        private CancellationTokenSource _cancellation;

        /// <summary>
        /// Maps each service to its Stop button. Its keys are also the set the poll walks.
        /// </summary>
        private Dictionary<ServiceItem, Button> _buttons;

        /// <summary>
        /// Next free grid row. Each added service takes one row and advances it.
        /// </summary>
        private int _rowIndex;
        /// <summary>
        /// Service names of the built-in entries. Only these are stopped automatically.
        /// </summary>
        private List<string> _defaults;

        public MainWindow()
        {
            InitializeComponent();

            _cancellation = new CancellationTokenSource();

            // Removes any children declared in XAML so services fill rows from index 0.
            GridServices.Children.Clear();

            // Built-ins are added before the file is read, so a file entry with the same
            // ServiceName is dropped by AddService.
            InitDefault();

            GetConfig();

            InitTask(_cancellation.Token);

        }

        private void InitDefault()
        {
            _defaults = new List<string>();
            _buttons = new Dictionary<ServiceItem, Button>();
            var item = new ServiceItem
            {
                Description =
                    "Enables the detection, download, and installation of updates for Windows and other programs. If this service is disabled, users of this computer will not be able to use Windows Update or its automatic updating feature, and programs will not be able to use the Windows Update Agent (WUA) API.",
                DisplayName = "Windows Update",
                ServiceName = "wuauserv"
            };
            _defaults.Add(item.ServiceName);
            AddService(item);
            item = new ServiceItem
            {
                Description = "Enables remediation and protection of Windows Update components.",
                DisplayName = "Windows Update Medic Service",
                ServiceName = "WaaSMedicSvc"
            };
            _defaults.Add(item.ServiceName);
            AddService(item);
            item = new ServiceItem
            {
                Description =
                    "Manages Windows Updates. If stopped, your devices will not be able download and install latest udpates.",
                DisplayName = "Update Orchestrator Service",
                ServiceName = "UsoSvc"
            };
            _defaults.Add(item.ServiceName);
            AddService(item);
        }

        private void AddService(ServiceItem item)
        {
            // Duplicates are matched by ServiceName alone, case-sensitively, and the first entry
            // wins.
            if (_buttons.Keys.Any(s => s.ServiceName == item.ServiceName)) return;
            _buttons[item] = AddServiceToGrid(item);
        }

        private Button AddServiceToGrid(ServiceItem item)
        {
            var label = new Label
            {
                Content = item.DisplayName,
                ToolTip = item.Description
            };
            // Columns 0, 2 and 4 are used, so the first row makes AddChild create five star
            // columns, leaving 1 and 3 empty.
            GridServices.AddChild(label, _rowIndex, 0);
            var textbox = new TextBox
            {
                Text = item.ServiceName
            };
            GridServices.AddChild(textbox, _rowIndex, 2);
            var button = new Button
            {
                Content = "Stop",
                Tag = item
            };
            // Stops the service without checking its state, then disables the button. A stop that
            // fails (no such service, no rights, already stopped) is ignored; the poll enables the
            // button again if the service is later seen running.
            button.Click += (o, e) =>
            {
                try
                {
                    StopService(item);
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception || ex is ArgumentException)
                {
                    // ignored
                }
                button.IsEnabled = false;
            };
            GridServices.AddChild(button, _rowIndex, 4);

            _rowIndex++;

            return button;
        }

        /// <summary>
        /// A missing file, unreadable or malformed JSON, or a JSON null leaves only the built-in
        /// services.
        /// </summary>
        private void GetConfig()
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services.json");
            if (!File.Exists(file)) return;
            List<ServiceItem> result = null;
            try
            {
                result = JsonConvert.DeserializeObject<List<ServiceItem>>(File.ReadAllText(file));
            }
            catch
            {
                // ignored
            }
            if (result == null) return;
            foreach (var item in result)
            {
                AddService(item);
            }
        }

        private bool IsAutoStop()
        {
            // Called from the poll thread, so the checkbox is read through the dispatcher. An
            // indeterminate state counts as unchecked.
            return CheckBoxAutoStop.SafeCall(() => CheckBoxAutoStop.IsChecked.GetValueOrDefault());
        }

        private void StopService(ServiceItem item)
        {
            using (var service = new ServiceController(item.ServiceName))
            {
                service.Stop();
            }
        }

        private void CheckService(ServiceItem item)
        {
            using (var service = new ServiceController(item.ServiceName))
            {
                // Only a running service that accepts stop requests is acted on. Pending states
                // such as StartPending leave the button as it was.
                if (service.Status.Equals(ServiceControllerStatus.Running) && service.CanStop)
                {
                    if (_defaults.Contains(service.ServiceName) && IsAutoStop())
                    {
                        // The button is not touched here. After a successful stop, a later pass
                        // sees Stopped and disables it. A failed stop throws to the loop and is
                        // retried next pass.
                        service.Stop();
                    }
                    else
                    {
                        // Looked up by the same ServiceItem instance used as the key, since
                        // ServiceItem compares by reference.
                        var button = _buttons[item];
                        button.SafeCall(() =>
                        {
                            button.IsEnabled = true;
                        });
                    }
                }
                else if (service.Status.Equals(ServiceControllerStatus.Stopped))
                {
                    var button = _buttons[item];
                    button.SafeCall(() =>
                    {
                        button.IsEnabled = false;
                    });
                }
            }
        }

        private void InitTask(CancellationToken token)
        {
            // Runs on a pool task. Passing the token only prevents the start if cancellation was
            // already requested.
            Task.Factory.StartNew(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    foreach (var item in _buttons.Keys)
                    {
                        // A service that is not installed, has an invalid name or can't be read
                        // or stopped without rights is skipped, so the others are still polled.
                        try
                        {
                            CheckService(item);
                        }
                        catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception || ex is ArgumentException)
                        {
                            // ignored
                        }
                    }
                    Thread.Sleep(500);
                }
            }, token);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancel has to come before Dispose, since calling Cancel on a disposed source throws.
            _cancellation.Cancel();
            _cancellation.Dispose();
        }
    }
}
