/*
 * Keeps a local game client folder in step with a remote manifest, then starts the client from
 * that folder. On startup, after a folder change, or on first install, the chosen folder becomes
 * ClientRoot and is saved in a per-user file. DownloadManifestAsync fetches the file list,
 * UpdateClientAsync picks the entries whose size or SHA-256 differ, and DownloadFileAsync streams
 * each one through a temporary file while moving the progress bar. IsUpdating and the enabled
 * state of the two buttons are shared state that stop the folder button from starting a second
 * update while one is running. Launching writes the credentials to login.txt, starts the proxy
 * executable, counts down ten seconds, then starts the game launcher through PowerShell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace CaldaDor
{
    public partial class MainWindow : Window
    {

        // ==========================================
        // CONFIGURACIÓN DEL CLIENTE
        // ==========================================
        private string ClientRoot;

        /// <summary>
        /// True while a manifest check or download is running. ChangeFolderButton_Click returns at
        /// once while it is set, and every path that ends an update clears it again.
        /// </summary>
        private bool IsUpdating = false;

        /// <summary>
        /// Per-user file whose only content is the full client folder path. SelectClientFolder
        /// writes it, and MainWindow_Loaded reads it back, trims it, and ignores it if that folder
        /// no longer exists.
        /// </summary>
        private readonly string ClientPathFile =
Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "CaldaDor",
    "client_path.txt");
        /// <summary>
        /// These paths are rebuilt from ClientRoot on every use, so they follow a folder change.
        /// Path.Combine throws on a null ClientRoot, so callers check ClientRoot before using them.
        /// </summary>
        private string HermesPath => Path.Combine(ClientRoot, "HermesProxy.exe");

        private string ArctiumPath => Path.Combine(ClientRoot, "_classic_era_", "ArctiumGameLauncher.exe");

        /// <summary>
        /// Shared by LoadLogin, which reads the first line, by PlayButton_Click, which writes a
        /// username line and a password line, and by LogoutButton_Click, which empties the file.
        /// UpdateClientAsync skips the manifest entry for this path so the file is never
        /// overwritten.
        /// </summary>
        private string LoginPath => Path.Combine(ClientRoot, "_classic_era_", "login.txt");



        /// <summary>
        /// Read once when the type is initialised, from an environment variable with a built-in
        /// fallback. The manifest URL and every file URL are formed by plain concatenation, so the
        /// value must end with '/'.
        /// </summary>
        private static readonly string DownloadUrl =
            Environment.GetEnvironmentVariable("NORTHWIND_DOWNLOAD_URL") ?? "https://download.northwindrealm.example/";

        private static readonly string ManifestUrl = DownloadUrl + "manifest.json";

        /// <summary>
        /// One client serves the manifest request and every file download for the lifetime of the
        /// window. The 30-minute timeout bounds each request.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(30)
        };

        public MainWindow()
        {
            // Builds the controls declared in the window's XAML. StatusText and the other named
            // controls are null until this has run.
            InitializeComponent();

            // The update check runs in Loaded rather than here, so the window is on screen before
            // any network work starts.
            Loaded += MainWindow_Loaded;

            StatusText.Text = "Listo.";
        }

        /// <summary>
        /// Startup path. It restores the saved folder, brings the client up to date with the
        /// manifest, checks that both executables exist, and leaves the buttons in a state that
        /// matches the result.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Play stays disabled until the check finishes. Every exit branch below re-enables
                // it, including the catch.
                PlayButton.IsEnabled = false;

                ChangeFolderButton.Visibility = Visibility.Collapsed;
                ChangeFolderButton.IsEnabled = true;

                UpdatePanel.Visibility = Visibility.Collapsed;

                // ==========================================
                // CARGAR RUTA GUARDADA
                // ==========================================
                if (File.Exists(ClientPathFile))
                {
                    // Trim removes a trailing newline. The path is accepted only if the directory
                    // still exists; otherwise ClientRoot stays null and the first-install branch
                    // below is taken.
                    var savedPath = File.ReadAllText(ClientPathFile).Trim();
                    if (!string.IsNullOrWhiteSpace(savedPath) && Directory.Exists(savedPath))
                    {
                        ClientRoot = Path.GetFullPath(savedPath);
                    }
                }

                // With no usable folder, Play becomes a download prompt. PlayButton_Click then
                // sees a blank ClientRoot and runs folder selection followed by a full download.
                if (string.IsNullOrWhiteSpace(ClientRoot))
                {
                    LoadLogin();

                    StatusText.Text = "Selecciona la carpeta del cliente.";
                    PlayButton.Content = "DESCARGAR CLIENTE 1.14.2";
                    PlayButton.IsEnabled = true;
                    return;
                }

                LoadLogin();

                PlayButton.Content = "JUGAR";
                StatusText.Text = "Comprobando actualizaciones...";

                ShowUpdatePanel();

                // Together with the disabled folder button, this flag stops
                // ChangeFolderButton_Click from starting a second update while this one runs.
                IsUpdating = true;
                ChangeFolderButton.IsEnabled = false;

                // A network, HTTP, JSON or file error thrown by either call ends up in the catch
                // below.
                var manifest = await DownloadManifestAsync();
                await UpdateClientAsync(manifest);

                // The executables are checked after the update, so files it restored count as
                // present. If either is still missing, the panel closes and the folder button is
                // re-enabled so the user can pick another folder.
                if (!File.Exists(HermesPath))
                {
                    HideUpdatePanel();

                    StatusText.Text = "Falta HermesProxy.exe. Cambia la carpeta.";
                    PlayButton.Content = "JUGAR";
                    PlayButton.IsEnabled = true;

                    IsUpdating = false;
                    ChangeFolderButton.IsEnabled = true;
                    return;
                }

                if (!File.Exists(ArctiumPath))
                {
                    HideUpdatePanel();

                    StatusText.Text = "Falta ArctiumGameLauncher.exe. Cambia la carpeta.";
                    PlayButton.Content = "JUGAR";
                    PlayButton.IsEnabled = true;

                    IsUpdating = false;
                    ChangeFolderButton.IsEnabled = true;
                    return;
                }

                // The 500 ms pause keeps "Cliente listo." visible before the panel is hidden.
                UpdateProgressBar.Value = 100;

                UpdateProgressText.Text = "Cliente listo.";

                await Task.Delay(500);

                HideUpdatePanel();

                PlayButton.Content = "JUGAR";
                PlayButton.IsEnabled = true;

                IsUpdating = false;
                ChangeFolderButton.IsEnabled = true;

                StatusText.Text = "Listo para jugar.";
            }
            catch (Exception ex)
            {
                // Resets the panel, the buttons and the flag, then shows the exception message in
                // a dialog.
                HideUpdatePanel();

                PlayButton.Content = "DESCARGAR CLIENTE 1.14.2";
                PlayButton.IsEnabled = true;

                IsUpdating = false;
                ChangeFolderButton.IsEnabled = true;

                StatusText.Text = "Error al comprobar el cliente.";

                MessageBox.Show(
                    "No se pudo comprobar el cliente:\n\n" + ex.Message,
                    "Northwind Realm",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills the username box from the first line of login.txt in the current folder and always
        /// leaves the password box empty. Any read error is treated as if no login had been saved.
        /// </summary>
        private void LoadLogin()
        {
            try
            {
                // No folder yet, so there is no login.txt to read; the fields are left as they
                // are.
                if (string.IsNullOrWhiteSpace(ClientRoot))
                {
                    return;
                }

                if (!File.Exists(LoginPath))
                {
                    UsernameBox.Clear();
                    PasswordBox.Clear();
                    RememberBox.IsChecked = false;
                    return;
                }

                var lines = File.ReadAllLines(LoginPath);

                // Only the first line is used. RememberBox reflects whether a username was stored,
                // and the password on line two is never put back into the box.
                if (lines.Length >= 1 && !string.IsNullOrWhiteSpace(lines[0]))
                {
                    UsernameBox.Text = lines[0].Trim();
                    RememberBox.IsChecked = true;
                }
                else
                {
                    UsernameBox.Clear();
                    RememberBox.IsChecked = false;
                }

                PasswordBox.Clear();
            }
            catch
            {
                // A file that cannot be read gives the same result as a missing file.
                UsernameBox.Clear();
                PasswordBox.Clear();
                RememberBox.IsChecked = false;
            }
        }
        /// <summary>
        /// Lets the user pick another folder and then runs the same manifest check and download as
        /// startup against that folder.
        /// </summary>
        private async void ChangeFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsUpdating)
            {
                return;
            }
            
            // A cancelled dialog keeps the previous ClientRoot, so when a folder was already set
            // the check below still runs against it.
            SelectClientFolder();

            if (string.IsNullOrWhiteSpace(ClientRoot))
            {
                return;
            }

            try
            {
                PlayButton.IsEnabled = false;
                ChangeFolderButton.IsEnabled = false;

                IsUpdating = true;

                LoadLogin();

                PlayButton.Content = "JUGAR";
                StatusText.Text = "Comprobando cliente...";

                ShowUpdatePanel();

                var manifest = await DownloadManifestAsync();
                await UpdateClientAsync(manifest);

                // Verificación final de archivos requeridos

                if (!File.Exists(HermesPath) || !File.Exists(ArctiumPath))
                {
                    // Unlike startup, both executables are checked together here. The finally
                    // block still clears IsUpdating and re-enables the folder button after this
                    // return.
                    HideUpdatePanel();

                    PlayButton.Content = "JUGAR";
                    PlayButton.IsEnabled = true;

                    StatusText.Text = "Faltan archivos necesarios del cliente.";

                    MessageBox.Show(
                        "La actualización ha terminado, pero faltan archivos necesarios:\n\nHermesProxy.exe\no\nArctiumGameLauncher.exe\n\nComprueba que has seleccionado la carpeta correcta.",
                        "Northwind Realm",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                }

                UpdateProgressBar.Value = 100;

                UpdateProgressText.Text = "Cliente listo.";

                await Task.Delay(500);

                HideUpdatePanel();

                PlayButton.Content = "JUGAR";
                PlayButton.IsEnabled = true;

                StatusText.Text = "Carpeta cambiada. Cliente listo.";
            }
            catch (Exception ex)
            {
                HideUpdatePanel();

                PlayButton.Content = "JUGAR";
                PlayButton.IsEnabled = true;

                StatusText.Text = "Error al actualizar el cliente.";

                MessageBox.Show(
                    "No se pudo actualizar el cliente:\n\n" + ex.Message,
                    "Northwind Realm",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            finally
            {
                // Runs on success, on the early return and on failure, so the folder button never
                // stays locked.
                IsUpdating = false;
                ChangeFolderButton.IsEnabled = true;
            }
        }
        /// <summary>
        /// Shows a folder picker. On OK it sets ClientRoot, saves the path to ClientPathFile and
        /// reloads the login fields. On cancel it leaves everything unchanged.
        /// </summary>
        private void SelectClientFolder()
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog();

            dialog.Description = "Selecciona la carpeta del cliente Northwind Realm.";
            dialog.UseDescriptionForTitle = true;
            dialog.ShowNewFolderButton = true;

            // Opens the dialog at the current folder when that folder still exists.
            if (!string.IsNullOrWhiteSpace(ClientRoot) && Directory.Exists(ClientRoot))
            {
                dialog.SelectedPath = ClientRoot;
            }

            var result = dialog.ShowDialog();

            if (result != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            // Trimming and GetFullPath normalise the path, so the stored value matches what
            // MainWindow_Loaded reads back.
            var selectedPath = Path.GetFullPath(dialog.SelectedPath.Trim());

            if (!Directory.Exists(selectedPath))
            {
                MessageBox.Show(
                    "La carpeta seleccionada no existe.",
                    "Northwind Realm",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            ClientRoot = selectedPath;

            // WriteAllText does not create missing folders, so the per-user folder is created
            // first. CreateDirectory does nothing if it already exists.
            var clientPathFolder = Path.GetDirectoryName(ClientPathFile);

            if (!string.IsNullOrWhiteSpace(clientPathFolder))
            {
                Directory.CreateDirectory(clientPathFolder);
            }

            // UTF8Encoding(false) writes no byte-order mark, so the file holds only the path text.
            File.WriteAllText(
                ClientPathFile,
                ClientRoot,
                new UTF8Encoding(false)
            );

            LoadLogin();

            PlayButton.Content = "JUGAR";
            StatusText.Text = "Carpeta seleccionada.";
        }

        /// <summary>
        /// Fetches the manifest and deserialises it, matching property names without regard to
        /// case. A JSON null document or a null "files" value throws here, while HTTP and JSON
        /// errors propagate from the calls themselves.
        /// </summary>
        private async Task<ManifestData> DownloadManifestAsync()
        {
            var json = await httpClient.GetStringAsync(ManifestUrl);

            var manifest = JsonSerializer.Deserialize<ManifestData>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (manifest == null || manifest.Files == null)
            {
                throw new Exception("No se pudo leer el manifest.");
            }

            return manifest;
        }

        /// <summary>
        /// Reads the whole file and returns its SHA-256 as lowercase hex. UpdateClientAsync calls
        /// it through Task.Run, so the reading happens off the UI thread.
        /// </summary>
        private string CalculateSha256(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            using var sha = SHA256.Create();

            var hash = sha.ComputeHash(stream);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// A missing file needs an update. So does a size mismatch, which is decided without
        /// hashing; for example, a manifest size of 1048576 against a local length of 1000000
        /// returns true at once. Only files of equal size are hashed.
        /// </summary>
        private bool NeedsUpdate(ManifestFile manifestFile)
        {
            var localPath = Path.Combine(
                ClientRoot,
                manifestFile.Path.Replace('/', Path.DirectorySeparatorChar)
            );

            if (!File.Exists(localPath))
            {
                return true;
            }

            var info = new FileInfo(localPath);

            if (info.Length != manifestFile.Size)
            {
                return true;
            }

            var localHash = CalculateSha256(localPath);

            // The comparison ignores case, so a manifest hash written in uppercase hex still
            // matches.
            return !string.Equals(
                localHash,
                manifestFile.Sha256,
                StringComparison.OrdinalIgnoreCase
            );
        }

        /// <summary>
        /// Downloads one manifest entry into ClientRoot. totalBytes and downloadedBytesBefore place
        /// this file's bytes inside the overall progress, and currentFile/totalFiles feed the
        /// progress text.
        /// </summary>
        private async Task DownloadFileAsync(
            ManifestFile manifestFile,
            long totalBytes,
            long downloadedBytesBefore,
            int currentFile,
            int totalFiles)
        {
            var localPath = Path.Combine(
                ClientRoot,
                manifestFile.Path.Replace('/', Path.DirectorySeparatorChar)
            );

            var localFolder = Path.GetDirectoryName(localPath);

            if (!string.IsNullOrWhiteSpace(localFolder))
            {
                Directory.CreateDirectory(localFolder);
            }

            // Each path segment is escaped separately, so spaces and reserved characters in file
            // names produce a valid URL.
            var encodedUrlPath = EncodeUrlPath(manifestFile.Path);
            var url = DownloadUrl + encodedUrlPath;

            // The file is written to "<name>.tmp" first, so an existing copy is replaced only
            // after a complete download.
            var temporaryPath = localPath + ".tmp";

            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed in chunks instead of being held in memory.
                using var response = await httpClient.GetAsync(
                    url,
                    HttpCompletionOption.ResponseHeadersRead
                );

                // A non-success status throws HttpRequestException, and the catch below then
                // removes the partial temporary file.
                response.EnsureSuccessStatusCode();

                await using var input = await response.Content.ReadAsStreamAsync();
                // FileMode.Create truncates a .tmp file left over from an earlier failed run.
                await using var output = new FileStream(
                    temporaryPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None
                );

                var buffer = new byte[1024 * 1024];
                long fileDownloaded = 0;
                int bytesRead;

                // Progress is measured across all files. For example, with totalBytes 200 MB, 50
                // MB done before this file and 30 MB read so far, the bar shows (50+30)/200*100 =
                // 40%.
                while ((bytesRead = await input.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, bytesRead));
                    fileDownloaded += bytesRead;

                    var totalDownloaded = downloadedBytesBefore + fileDownloaded;
                    var percent = totalBytes > 0
                        ? (double)totalDownloaded / totalBytes * 100.0
                        : 0.0;

                    // Size comes from the manifest, so the bytes actually received can push the
                    // percentage past 100; only the bar is clamped.
                    UpdateProgressBar.Value = Math.Min(100, percent);

                    UpdateProgressText.Text =
                        $"Actualizando {currentFile}/{totalFiles}  ·  {percent:0}%";
                }

                await output.FlushAsync();
                // The stream was opened with FileShare.None and would stay open until the end of
                // the using scope, which would make the Move below fail.
                output.Close();

                // File.Move without an overwrite flag throws if the destination exists, so the old
                // copy is deleted first.
                if (File.Exists(localPath))
                {
                    File.Delete(localPath);
                }

                File.Move(temporaryPath, localPath);
            }
            catch
            {
                // A failure during cleanup is swallowed so that the bare throw rethrows the
                // original exception with its stack.
                if (File.Exists(temporaryPath))
                {
                    try
                    {
                        File.Delete(temporaryPath);
                    }
                    catch
                    {
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Normalises separators, drops empty segments and escapes each segment. For example,
        /// "Data\\my file.txt" becomes "Data/my%20file.txt".
        /// </summary>
        private string EncodeUrlPath(string relativePath)
        {
            var parts = relativePath
                .Replace('\\', '/')
                .Split('/', StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = Uri.EscapeDataString(parts[i]);
            }

            return string.Join("/", parts);
        }

        /// <summary>
        /// Decides which manifest entries need downloading, then downloads them one after another.
        /// A failure on any file stops the loop and propagates to the caller.
        /// </summary>
        private async Task UpdateClientAsync(ManifestData manifest)
        {
            var filesToUpdate = new List<ManifestFile>();

            foreach (var file in manifest.Files)
            {
                // Backslashes become forward slashes so the exclusion checks below match either
                // separator.
                var path = file.Path.Replace('\\', '/');

                // Nunca actualizar AddOns
                if (path.StartsWith("_classic_era_/Interface/AddOns/", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Nunca actualizar login.txt
                if (path.Equals("_classic_era_/login.txt", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Task.Run moves the hashing off the UI thread. The await resumes on the UI
                // thread, so the list and the controls are only touched there. Files are checked
                // one at a time.
                if (await Task.Run(() => NeedsUpdate(file)))
                {
                    filesToUpdate.Add(file);
                }
            }

            // Nothing to download, so the bar is set straight to full.
            if (filesToUpdate.Count == 0)
            {
                UpdateProgressBar.Value = 100;
                UpdateProgressText.Text = "Cliente actualizado.";
                return;
            }

            // The sum of manifest sizes for the selected files is the denominator for the overall
            // percentage in DownloadFileAsync.
            long totalBytes = 0;

            foreach (var f in filesToUpdate)
            {
                totalBytes += f.Size;
            }

            long downloadedBytes = 0;

            for (int i = 0; i < filesToUpdate.Count; i++)
            {
                var file = filesToUpdate[i];
                var normalizedPath = file.Path.Replace('/', '\\');

                // The path shows only until the first chunk of this file arrives, when
                // DownloadFileAsync replaces the text with the count and percentage.
                UpdateProgressText.Text =
                    $"Actualizando {i + 1}/{filesToUpdate.Count}{Environment.NewLine}{normalizedPath}";

                await DownloadFileAsync(
                    file,
                    totalBytes,
                    downloadedBytes,
                    i + 1,
                    filesToUpdate.Count
                );

                // Adds the manifest size rather than the bytes actually received, so the next
                // file's progress starts from where the sizes say this file ended.
                downloadedBytes += file.Size;
            }

            UpdateProgressBar.Value = 100;
            UpdateProgressText.Text = "Cliente actualizado.";
        }

        /// <summary>
        /// ShowUpdatePanel and HideUpdatePanel swap the two buttons for the progress panel. Showing
        /// the panel also resets the bar to 0.
        /// </summary>
        private void ShowUpdatePanel()
        {
            PlayButton.Visibility = Visibility.Collapsed;
            ChangeFolderButton.Visibility = Visibility.Collapsed;
            UpdatePanel.Visibility = Visibility.Visible;

            UpdateProgressBar.Value = 0;
            UpdateProgressText.Text = "Comprobando actualizaciones...";
        }

        private void HideUpdatePanel()
        {
            UpdatePanel.Visibility = Visibility.Collapsed;
            PlayButton.Visibility = Visibility.Visible;
            ChangeFolderButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Has two roles. With no usable folder it selects one and downloads the client; otherwise
        /// it saves the login and starts the proxy and then the game launcher.
        /// </summary>
        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // This branch is also taken when the saved folder has been deleted since startup.
            if (string.IsNullOrWhiteSpace(ClientRoot) || !Directory.Exists(ClientRoot))
            {
                // ==========================================
                // PRIMERA INSTALACIÓN
                // ==========================================
                SelectClientFolder();

                // The folder dialog was cancelled and no folder was set before, so the prompt
                // state is restored.
                if (string.IsNullOrWhiteSpace(ClientRoot))
                {
                    StatusText.Text = "Selecciona la carpeta del cliente.";
                    PlayButton.Content = "DESCARGAR CLIENTE 1.14.2";
                    PlayButton.IsEnabled = true;
                    ChangeFolderButton.Visibility = Visibility.Collapsed;
                    return;
                }

                try
                {
                    PlayButton.IsEnabled = false;
                    ChangeFolderButton.IsEnabled = false;

                    IsUpdating = true;

                    ShowUpdatePanel();
                    StatusText.Text = "Comprobando cliente...";

                    var manifest = await DownloadManifestAsync();
                    // This branch does not check the executables; the launch branch below reports
                    // them as missing on the next click.
                    await UpdateClientAsync(manifest);
                    HideUpdatePanel();
                    PlayButton.Content = "JUGAR";
                    PlayButton.IsEnabled = true;

                    StatusText.Text = "Cliente listo para jugar.";
                }
                catch (Exception ex)
                {
                    HideUpdatePanel();

                    PlayButton.Content = "JUGAR";

                    PlayButton.IsEnabled = true;

                    StatusText.Text = "Error al actualizar.";

                    MessageBox.Show(
                        "No se pudo actualizar el cliente:\n\n" + ex.Message,
                        "Northwind Realm",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                }
                finally
                {
                    IsUpdating = false;
                    ChangeFolderButton.IsEnabled = true;
                }

                return;
            }

            // Launch branch. Both the account name and the password must be non-blank before
            // anything is written or started.
            var username = UsernameBox.Text.Trim();
            var password = PasswordBox.Password;

            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                StatusText.Text = "Introduce la cuenta y la contraseña.";
                return;
            }

            try
            {
                PlayButton.IsEnabled = false;
                ChangeFolderButton.IsEnabled = false;

                // These returns leave through the finally block, which re-enables both buttons.
                if (!File.Exists(HermesPath))
                {
                    StatusText.Text = "No se encuentra HermesProxy.exe.";
                    return;
                }

                if (!File.Exists(ArctiumPath))
                {
                    StatusText.Text = "No se encuentra ArctiumGameLauncher.exe.";
                    return;
                }

                // Overwrites login.txt with the username line and the password line, without a
                // byte-order mark. If the _classic_era_ folder is missing, WriteAllText throws and
                // the catch shows the message.
                File.WriteAllText(
                    LoginPath,
                    username + Environment.NewLine + password + Environment.NewLine,
                    new UTF8Encoding(false)
                );

                StatusText.Text = "Iniciando HermesProxy...";

                // With UseShellExecute the proxy runs as an independent process in its own folder;
                // Process.Start does not wait for it to become ready.
                var hermesInfo = new ProcessStartInfo
                {
                    FileName = HermesPath,
                    WorkingDirectory = Path.GetDirectoryName(HermesPath),
                    UseShellExecute = true
                };

                Process.Start(hermesInfo);

                // Counts down from 10 to 1, one second per step, before the game launcher starts.
                // Task.Delay is awaited, so the window stays responsive during the wait.
                for (int seconds = 10; seconds > 0; seconds--)
                {
                    StatusText.Text =
                        $"HermesProxy iniciado. " +
                        $"Iniciando el juego en {seconds}...";

                    await Task.Delay(1000);
                }

                StatusText.Text = "Iniciando Arctium...";

                var arctiumFolder = Path.GetDirectoryName(ArctiumPath);

                // Doubling single quotes escapes them inside PowerShell single-quoted strings. For
                // example, C:\O'B\x becomes 'C:\O''B\x'.
                var quotedArctiumPath = ArctiumPath.Replace("'", "''");
                var quotedArctiumFolder = arctiumFolder?.Replace("'", "''");

                // PowerShell runs without profile scripts, starts the launcher with its own
                // working directory, sleeps three seconds and exits.
                var arctiumInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    WorkingDirectory = arctiumFolder,
                    UseShellExecute = true,
                    Arguments =
                        $"-NoProfile -Command " +
                        $"\"Start-Process -FilePath '{quotedArctiumPath}' " +
                        $"-WorkingDirectory '{quotedArctiumFolder}'; " +
                        $"Start-Sleep -Seconds 3; exit\""
                };


                Process.Start(arctiumInfo);

                StatusText.Text = "Arctium iniciado.";
            }
            catch (Exception ex)
            {
                // Launch errors appear only in the status text, not in a dialog.
                StatusText.Text = "Error: " + ex.Message;
            }
            finally
            {
                PlayButton.IsEnabled = true;
                ChangeFolderButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Clears the login fields and empties login.txt instead of deleting it. The file is
        /// written only when a folder is set and the file already exists.
        /// </summary>
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            UsernameBox.Clear();
            PasswordBox.Clear();
            RememberBox.IsChecked = false;

            try
            {
                if (!string.IsNullOrWhiteSpace(ClientRoot) && File.Exists(LoginPath))
                {
                    File.WriteAllText(LoginPath, string.Empty, new UTF8Encoding(false));
                }

                StatusText.Text = "Sesión cerrada.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "No se pudo limpiar login.txt: " + ex.Message;
            }
        }

        /// <summary>
        /// Lets the user drag the window by its title bar.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Enter in the password box runs the same handler as clicking Play, with PlayButton as the
        /// sender.
        /// </summary>
        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                PlayButton_Click(PlayButton, new RoutedEventArgs());
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Shape of manifest.json. Files defaults to an empty list, so a manifest with no "files"
        /// key yields nothing to update, while an explicit null is rejected by
        /// DownloadManifestAsync.
        /// </summary>
        private class ManifestData
        {
            public string Version { get; set; } = "";
            public string Generated { get; set; } = "";
            public List<ManifestFile> Files { get; set; } = new();
        }

        /// <summary>
        /// One client file: Path is relative to ClientRoot and uses '/' separators, Size is a byte
        /// count used for both the quick check and progress weighting, and Sha256 is a hex digest.
        /// </summary>
        private class ManifestFile
        {
            public string Path { get; set; } = "";
            public long Size { get; set; }
            public string Sha256 { get; set; } = "";
        }
    }
}
