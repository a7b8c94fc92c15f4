/*
 * Runs a bundled command-line executable as a master listening on a user-chosen port, shows its
 * log lines with timestamps, and turns the address and key it logs into a shareable link and QR
 * code. A Start click creates a new ProcessManager and subscribes to its events. Those events can
 * arrive off the UI thread, so each handler queues its work onto the window's DispatcherQueue.
 * Output parsing fills Address and Key, their setters build MasterLink once both are known, and
 * the MasterLink setter renders the QR image. On close, the window either stops the process and
 * closes or cancels the close and hides itself, depending on App.shouldTerminate and the
 * keep-running check box.
 */
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using QRCoder;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace NodePass;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Replaced by a new instance on each Start click and null until the first one.
    /// </summary>
    private ProcessManager? _processManager;
    private bool _canStart = true;
    private bool _canStop = false;
    private string _statusText = "Stopped";
    /// <summary>
    /// Transparent is the stopped colour; Start and the process events switch it to Orange
    /// (starting), Green (running) or Red (failure).
    /// </summary>
    private SolidColorBrush _statusBackground = new(Colors.Transparent);
    private string? _address = null;
    private string? _key = null;
    private string? _masterLink = null;

    public MainWindow()
    {
        InitializeComponent();

        AppWindow.TitleBar.PreferredTheme = TitleBarTheme.UseDefaultAppMode;
        AppWindow.SetIcon("Assets\\NodePass.ico");
    }

    /// <summary>
    /// Each setter calls Bindings.Update, which re-evaluates every compiled x:Bind binding on the
    /// window, not just the one for this property.
    /// </summary>
    public bool CanStart { get => _canStart; set { _canStart = value; Bindings.Update(); } }
    public bool CanStop { get => _canStop; set { _canStop = value; Bindings.Update(); } }
    public string StatusText { get => _statusText; set { _statusText = value; Bindings.Update(); } }
    public SolidColorBrush StatusBackground { get => _statusBackground; set { _statusBackground = value; Bindings.Update(); } }
    /// <summary>
    /// Address and Key come from separate log lines in either order, so whichever setter supplies
    /// the second value builds MasterLink. Setting either one to null leaves MasterLink as it was,
    /// which is why StartButton_Click clears MasterLink itself.
    /// </summary>
    private string? Address
    {
        get => _address; set
        {
            _address = value;
            if (value != null && Key != null)
            {
                MasterLink = "np://master?url=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "&key=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Key));
            }
        }
    }
    private string? Key
    {
        get => _key; set
        {
            _key = value;
            if (Address != null && value != null)
            {
                MasterLink = "np://master?url=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Address)) + "&key=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
            }
        }
    }
    /// <summary>
    /// A non-null link is drawn as a PNG QR code with error-correction level Q, 5 pixels per module
    /// and a quiet zone. Null clears the image.
    /// </summary>
    public string? MasterLink
    {
        get => _masterLink; set
        {
            _masterLink = value;
            Bindings.Update();
            if (value != null)
            {
                var qrCodePng = PngByteQRCodeHelper.GetQRCode(value, QRCodeGenerator.ECCLevel.Q, 5, true);
                using(var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
                {
                    using (Windows.Storage.Streams.DataWriter writer = new(stream))
                    {
                        writer.WriteBytes(qrCodePng);
                        // The store is waited on synchronously so all bytes are in the stream
                        // before it is read. DetachStream keeps the stream open when the writer is
                        // disposed at the end of the using block.
                        writer.StoreAsync().AsTask().Wait();
                        writer.DetachStream();
                    }
                    // Rewinds to the start so SetSource decodes the PNG from its first byte.
                    stream.Seek(0);
                    var bitmapImage = new BitmapImage();
                    bitmapImage.SetSource(stream);
                    QRCodeImage.Source = bitmapImage;
                }
            }
            else
            {
                QRCodeImage.Source = null;
            }
        }
    }

    private void StartButton_Click(object sender, RoutedEventArgs e)
    {
        ClearOutput();
        // A new run logs its own address and key, so the previous link and QR code are dropped.
        Address = null;
        Key = null;
        MasterLink = null;

        var port = PortInput.Text.Replace("\"", string.Empty);
        _processManager = new ProcessManager("nodepass-cli.exe", $"\"master://0.0.0.0:{port}?log=info\"");
        _processManager.ProcessStarted += OnProcessStarted;
        _processManager.ProcessStopped += OnProcessStopped;
        _processManager.OutputReceived += OnOutputReceived;
        // Removed before it is added, so the close handler stays subscribed once however often
        // Start is clicked.
        Closed -= OnWindowClosed;
        Closed += OnWindowClosed;

        try
        {
            // The UI update from ProcessStarted is queued on the dispatcher, so "Running" replaces
            // "Starting..." only after this handler returns.
            CanStart = false;
            StatusText = "Starting...";
            StatusBackground = new SolidColorBrush(Colors.Orange);

            if (!_processManager.Start())
            {
                // A false result from Start is turned into an exception so it reaches the same
                // failure path as thrown errors.
                throw new Exception("Start failed");
            }
        }
        catch (Exception ex)
        {
            // Errors thrown by ProcessManager.Start arrive wrapped, so the message begins with
            // "Unable to start process:". Only CanStart is restored here, because ProcessStarted
            // never ran.
            StatusText = $"Start failed: {ex.Message}";
            StatusBackground = new SolidColorBrush(Colors.Red);
            AddOutput($"Error: {ex.Message}");

            CanStart = true;
        }
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Stays disabled while waiting. OnProcessStopped re-enables Start once the process has
            // exited, and a failure re-enables Stop.
            CanStop = false;
            await _processManager?.Stop()!;
        }
        catch (Exception ex)
        {
            StatusText = $"Stop failed: {ex.Message}";
            StatusBackground = new SolidColorBrush(Colors.Red);
            AddOutput($"Error: {ex.Message}");

            CanStop = true;
        }
    }

    private void OnProcessStarted(object? sender, EventArgs e)
    {
        // DispatcherQueue moves the work onto the UI thread, where controls and Bindings.Update
        // must be used. If no queue is available, the update is skipped.
        DispatcherQueue?.TryEnqueue(() =>
        {
            CanStart = false;
            CanStop = true;

            StatusText = "Running";
            StatusBackground = new SolidColorBrush(Colors.Green);
            AddOutput("NodePass Core is running");
        });
    }

    private void OnProcessStopped(object? sender, EventArgs e)
    {
        DispatcherQueue?.TryEnqueue(() =>
        {
            CanStart = true;
            CanStop = false;

            StatusText = "Stopped";
            StatusBackground = new SolidColorBrush(Colors.Transparent);
            AddOutput("NodePass Core stopped");
        });
    }

    private void OnOutputReceived(object? sender, string output)
    {
        DispatcherQueue?.TryEnqueue(() =>
        {
            AddOutput($"NodePass Core logged - {output}");
            if (output.Contains("Master started: "))
            {
                Address = ExtractAndReplaceAddress(output);
            }
            if (output.Contains("API Key created: ") || output.Contains("API Key loaded: "))
            {
                Key = ExtractKey(output);
            }
        });
    }

    private void AddOutput(string text)
    {
        // Each entry gets a local-time prefix such as "[14:03:07]". The text is only cleared by
        // the next Start.
        OutputText.Text += $"[{DateTime.Now:HH:mm:ss}] {text}\n";
    }

    private void ClearOutput()
    {
        OutputText.Text = "";
    }

    public string? ExtractAndReplaceAddress(string input)
    {
        try
        {
            var indexOfMasterStarted = input.IndexOf("Master started: ");
            // Takes everything after the marker, trimmed. It is only called for lines that contain
            // the marker.
            var endpoint = input[(indexOfMasterStarted + "Master started: ".Length)..].Trim();

            var localAddress = GetLocalIPAddress();

            if (localAddress == null)
            {
                // With no usable IPv4 address, Address becomes null and no link or QR code is
                // built.
                return null;
            }

            var modifiedEndpoint = endpoint.Replace("0.0.0.0", localAddress);
            return "http://" + modifiedEndpoint;
        }
        catch(Exception ex)
        {
            Console.WriteLine($"Error extracting and replacing address: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns the first IPv4 address of the first interface, in enumeration order, that is up and
    /// not loopback. Interfaces with only IPv6 addresses are skipped. Returns null if none is found
    /// or the lookup throws.
    /// </summary>
    public string? GetLocalIPAddress()
    {
        try
        {
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var networkInterface in networkInterfaces)
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up &&
                    networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    var ipProperties = networkInterface.GetIPProperties();

                    var ipv4Address = ipProperties.UnicastAddresses
                        .Where(addr => addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        .Select(addr => addr.Address)
                        .FirstOrDefault();

                    if (ipv4Address != null && !IPAddress.IsLoopback(ipv4Address))
                    {
                        return ipv4Address.ToString();
                    }
                }
            }
            return null;
        }
        catch(Exception ex)
        {
            Console.WriteLine($"Error getting local address: {ex.Message}");
            return null;
        }
    }

    public string? ExtractKey(string input)
    {
        try
        {
            // "loaded" is checked before "created". In either case the rest of the line after the
            // marker, trimmed, is the key. Null is returned if neither marker is present.
            var indexOfApiKeyLoaded = input.IndexOf("API Key loaded: ");
            if (indexOfApiKeyLoaded != -1)
            {
                return input[(indexOfApiKeyLoaded + "API Key loaded: ".Length)..].Trim();
            }


            var indexOfApiKeyCreated = input.IndexOf("API Key created: ");
            if (indexOfApiKeyCreated != -1)
            {
                return input[(indexOfApiKeyCreated + "API Key created: ".Length)..].Trim();
            }

            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error extracting key: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Closes for real when the app has set shouldTerminate or the box is unchecked. An
    /// indeterminate (null) box counts as keep running.
    /// </summary>
    private async void OnWindowClosed(object sender, WindowEventArgs args)
    {
        var app = Application.Current as App;

        if (app?.shouldTerminate == true || KeepRunningCheckBox.IsChecked == false)
        {
            // Handled stays false, so the close goes ahead without waiting for this await to
            // finish.
            await _processManager?.Stop()!;
            return;
        }

        // Cancels the close and hides the window, leaving the process running.
        args.Handled = true;
        this.Hide(true);
    }
}
