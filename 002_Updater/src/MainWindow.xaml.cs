/*
 * Runs the update as soon as the window loads. It waits for the main program to exit; that program
 * is started from the parent of the updater's own folder. It then hands the files to
 * PatchInstaller.Apply, starts the program again and shuts down. The waiting and the file copying
 * run on pool threads via Task.Run, so Status and UpdateProgress pass each UI change through
 * Dispatcher.Invoke. Any exception along the way ends in one failure message box and leaves the
 * updater open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace Updater
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Also used without its extension as the process name to search for while waiting.
        /// </summary>
        private string mainExeName = "Tiktok_WidgetTool.exe";
        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
        }
        /// <summary>
        /// async void is needed to match the event signature; RunUpdate catches its own exceptions,
        /// so none escape this handler.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await RunUpdate();
        }
        private async Task RunUpdate()
        {
            try
            {
                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                // The install folder is the parent of the updater's folder, and Apply later
                // requires the updater folder to be that folder's update_temp subfolder.
                string installPath = Path.GetFullPath(Path.Combine(basePath, ".."));
                string mainExe = Path.Combine(installPath, mainExeName);

                Status("프로그램 종료 대기 중...");

                await Task.Run(() =>
                {
                    // Polls every 500 ms for up to 120 seconds, about 240 checks, then gives up
                    // with an IOException that the catch below shows.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(120);
                    while (IsProcessRunning(Path.GetFileNameWithoutExtension(mainExeName), mainExe))
                    {
                        if (DateTime.UtcNow >= deadline)
                            throw new IOException("프로그램 종료를 확인하지 못했습니다. 종료 후 다시 업데이트해 주세요.");
                        System.Threading.Thread.Sleep(500);
                    }
                });

                Status("파일 업데이트 중...");

                if (!await Task.Run(() =>
                {
                    // Apply throws on any verification or copy failure, after putting previous
                    // files back, so failures reach the catch block rather than this return value.
                    PatchInstaller.Apply(basePath, installPath, UpdateProgress);

                    return true;
                }))
                {
                    MessageBox.Show("일부 파일 업데이트 실패");
                    return;
                }

                Status("프로그램 실행 중...");

                Process.Start(new ProcessStartInfo
                {
                    FileName = mainExe,
                    WorkingDirectory = installPath,
                    UseShellExecute = true
                });

                // Waits briefly after launching before the updater closes itself.
                await Task.Delay(500);

                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("업데이트 실패: " + ex.Message);
            }
        }

        private void Status(string msg)
        {
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = msg;
            });
        }
        /// <summary>
        /// Matches by both process name and full executable path, so a same-named program elsewhere
        /// does not block the update. Reading MainModule throws InvalidOperationException if the
        /// process has already exited, which is skipped. It throws Win32Exception when access is
        /// denied, which counts as running, so the wait errs toward waiting. Each Process object is
        /// disposed as it is checked.
        /// </summary>
        private bool IsProcessRunning(string name, string installedExe)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    try
                    {
                        if (string.Equals(process.MainModule?.FileName, installedExe, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        private void UpdateProgress(int current, int total)
        {
            Dispatcher.Invoke(() =>
            {
                // Converts the count to a percentage; for example, 3 of 12 files gives 25.
                ProgressBar.Value = (double)current / total * 100;
            });
        }
        /// <summary>
        /// Builds a relative path from two absolute paths through Uri.MakeRelativeUri. AppendDir
        /// gives the base a trailing separator so its last folder counts as a directory. Forward
        /// slashes and URL escapes are then turned back into file-system form.
        /// </summary>
        private string GetRelativePath(string basePath, string fullPath)
        {
            Uri baseUri = new Uri(AppendDir(basePath));
            Uri fullUri = new Uri(fullPath);

            return Uri.UnescapeDataString(
                baseUri.MakeRelativeUri(fullUri)
                .ToString()
                .Replace('/', Path.DirectorySeparatorChar)
            );
        }

        private string AppendDir(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? path
                : path + Path.DirectorySeparatorChar;
        }
    }
}
