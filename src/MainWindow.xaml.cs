/*
 * Main launcher window: it restores the saved game folder, launch mode and remembered login, then
 * on Play passes the inputs to Game.Launch on a background task. Only after a launch succeeds does
 * it store the login preference and write the folder and mode back to the settings file. A shared
 * busy flag, set through Busy, disables the inputs, ignores repeated Play or update clicks, and
 * cancels closing while an operation runs. Passing false to the constructor skips every settings,
 * credential and update call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace ValkyrieRevival;

public partial class MainWindow : Window
{
    /// <summary>
    /// JSON file holding game_folder and launch_mode. It is read once in the constructor and
    /// rewritten after each successful launch.
    /// </summary>
    static readonly string Settings = Path.Combine(Program.State, "launcher-settings.json");

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    bool busy;
    /// <summary>
    /// Set only at the end of the constructor, so Forget ignores any call made while the
    /// constructor is still restoring state.
    /// </summary>
    bool loaded;
    string mode = "desktop";
    readonly bool services;

    public MainWindow(bool services = true)
    {
        this.services = services;
        InitializeComponent();
        VersionLabel.Text = "v" + Program.Version + "    |";
        // The native window handle exists only once SourceInitialized fires, so the attribute call
        // waits for that event. Its return code is discarded.
        SourceInitialized += (_, _) =>
        {
            int enabled = 1;
            _ = DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 20, ref enabled, sizeof(int));
        };

        if (services)
        {
            try
            {
                if (File.Exists(Settings))
                {
                    // A missing property leaves the XAML default in place. A saved launch_mode
                    // other than exactly steamvr keeps the desktop default. Unreadable or corrupt
                    // JSON falls to the catch, which asks the user to choose a folder.
                    var root = JsonDocument.Parse(File.ReadAllBytes(Settings)).RootElement;
                    if (root.TryGetProperty("game_folder", out var folder)) Folder.Text = folder.GetString() ?? "";
                    if (root.TryGetProperty("launch_mode", out var saved) && saved.GetString() == "steamvr") mode = "steamvr";
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException) { Status.Text = "Choose your game folder to continue."; }
            try
            {
                // The positional pattern matches only when Load returns a value. Any failure only
                // shows a message and leaves the login fields empty.
                if (Credentials.Load() is var (username, password))
                {
                    Username.Text = username;
                    Password.Password = password;
                    Remember.IsChecked = true;
                }
            }
            catch { Status.Text = "Saved login unavailable. Please sign in again."; }
        }
        // Applies the highlight for the restored or default mode before loaded is set.
        Choose(mode);
        loaded = true;
        Loaded += async (_, _) =>
        {
            if (!services) return;
            // The update check runs after the window appears, so a slow network doesn't hold up
            // startup. The update button becomes visible only when an update is available.
            try { bool available = await Updater.Check(); UpdateStatus.Text = available ? "Update available" : "Up to date"; UpdateButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed; }
            catch { UpdateStatus.Text = "Update check unavailable"; }
        };
        // Closing is cancelled while busy, so a launch or update in progress isn't abandoned.
        // UpdateLauncher clears busy first so that its own Close goes through.
        Closing += (_, e) => { if (busy) { e.Cancel = true; Status.Text = "Please wait for the current operation to finish."; } };
    }

    /// <summary>
    /// Highlights the button for the selected mode. Any value other than desktop or steamvr leaves
    /// both buttons unhighlighted, but it is still stored in mode and used for the next launch.
    /// </summary>
    void Choose(string selected)
    {
        mode = selected;
        Desktop.Background = (Brush)new BrushConverter().ConvertFromString(mode == "desktop" ? "#58181D" : "#1B1D1E")!;
        VR.Background = (Brush)new BrushConverter().ConvertFromString(mode == "steamvr" ? "#58181D" : "#1B1D1E")!;
        Desktop.BorderBrush = mode == "desktop" ? Brushes.IndianRed : Brushes.DimGray;
        VR.BorderBrush = mode == "steamvr" ? Brushes.IndianRed : Brushes.DimGray;
    }
    void SelectDesktop(object sender, RoutedEventArgs e) { Choose("desktop"); Status.Text = "Press Play to sign in and launch. Keep Steam running."; }
    void SelectVR(object sender, RoutedEventArgs e) { Choose("steamvr"); Status.Text = "Connect your headset and start SteamVR before Play."; }
    void Browse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Select EVE Valkyrie installation", Multiselect = false };
        if (Directory.Exists(Folder.Text)) dialog.InitialDirectory = Folder.Text;
        if (dialog.ShowDialog(this) == true) Folder.Text = dialog.FolderName;
    }
    void Forget(object sender, RoutedEventArgs e)
    {
        if (!loaded || !services) return;
        try { Credentials.Forget(); }
        catch { Status.Text = "Could not remove saved login from Windows Credential Manager."; }
    }
    void Discord(object sender, RoutedEventArgs e)
    {
        try { _ = Process.Start(new ProcessStartInfo(Program.Release.GetProperty("discord_url").GetString()!) { UseShellExecute = true }); }
        catch { Status.Text = "Could not open your browser."; }
    }
    void Busy(bool value) { busy = value; Inputs.IsEnabled = !value; Play.IsEnabled = !value; UpdateButton.IsEnabled = !value; }
    async void PlayGame(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        // Inputs are read on the UI thread before Task.Run, because WPF controls can't be touched
        // from the worker thread. Mode is copied too, so a click made during the launch doesn't
        // change this launch.
        var user = Username.Text.Trim(); var secret = Password.Password; var selected = Folder.Text.Trim();
        var selectedMode = mode; var remember = Remember.IsChecked == true;
        if (user.Length == 0 || secret.Length == 0) { Status.Text = "Enter your username and password, then press Play."; return; }
        if (selected.Length == 0) { Status.Text = "Select your game installation folder first."; return; }
        Busy(true); Status.Text = "Signing in and preparing your flight…";
        try
        {
            // The returned process is disposed at the end of the try. This releases the handle but
            // does not stop the game.
            using var process = await Task.Run(() => Game.Launch(user, secret, selected, selectedMode));
            Status.Text = "Game running. Your progress is saved online.";
            // The login is saved or removed only after a successful launch, so a failed sign-in
            // never replaces a stored login.
            try { if (remember) Credentials.Save(user, secret); else Credentials.Forget(); }
            catch { Status.Text = "Game running, but Windows could not save your login preference."; }
            try
            {
                // Writes to a side file and then moves it over the settings file, so a failed
                // write leaves the previous settings intact.
                var temporary = Settings + ".pending";
                File.WriteAllText(temporary, JsonSerializer.Serialize(new { game_folder = selected, launch_mode = selectedMode }));
                File.Move(temporary, Settings, true);
            }
            catch (IOException) { Status.Text = "Game running, but your folder preference could not be saved."; }
            if (!remember) Password.Clear();
        }
        catch (UnauthorizedAccessException) { Status.Text = "Cannot write to the game folder. Check its permissions and try again."; }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { Busy(false); }
    }
    async void UpdateLauncher(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        Busy(true); Status.Text = "Downloading and verifying the signed update…";
        try
        {
            // Refuses to update while the game runs. The IOException message becomes the status
            // text through the catch.
            if (Game.Running()) throw new IOException("Close the game before updating the launcher.");
            // Stage downloads the update and Start launches it. Busy(false) must come before
            // Close, because the Closing handler cancels the close while busy.
            Updater.Start(await Updater.Stage());
            Busy(false); Close();
        }
        catch (Exception ex) { Status.Text = ex.Message; Busy(false); }
    }
}
