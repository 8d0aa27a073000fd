/*
 * Runs an updater window: on load it reads the server URL from config.xml, then a worker thread
 * reads a local update-info.xml, merges the file changes of newer versions into delete, add and
 * change lists, creates folders, deletes and downloads files under the application-data folder,
 * writes the new version to the registry and starts the main program. The worker reports progress
 * only by setting Update_Step. A 100 ms dispatcher timer on the UI thread reads that value and
 * redraws the progress bar and text, shutting down at step 4. Any exception in the worker sets
 * step -1, which shows the failure look and a Retry button that starts a new worker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Win32;

namespace Update
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {

        private static string SERVER_URL = "http://localhost/awase"; // テスト用　=>　実際にはconfig.xmlから取得したものが入る
        private static string UPDATE_INFO_FILE = @"update-info.xml";
        /// <summary>
        /// Has no trailing separator, so list paths must start with a slash to land inside it (see
        /// ResolveLocalPath).
        /// </summary>
        private static string APPDATA_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CYTELIX\\CYTELIX 合わせ名人５";
        private static string EXECUTE_MAIN = "CYTELIX 合わせ名人5.exe";
        private static string DOWNLOAD_CONFIGURATION = "Downloading Configuration...";
        private static string CONFIGURE_FILES = "Configuring Files...";
        private static string UPDATING_FILES = "Updating Files...";
        private static string FINALIZING = "Finalizing...";
        private static string UPDATE_FAILED = "Update Failed!";

        /// <summary>
        /// Shared by the worker and the timer: 0 to 3 are stages, 4 means finished, -1 means
        /// failed.
        /// </summary>
        private int Update_Step = 0;

        /// <summary>
        /// Each list holds relative paths as written in update-info.xml, with each path stored at
        /// most once per list.
        /// </summary>
        private List<string> LstDeleteFiles = new List<string>();
        private List<string> LstAddFiles = new List<string>();
        private List<string> LstChangeFiles = new List<string>();

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The result is ignored; if config.xml gives no URL, the default SERVER_URL is used.
            this.SetUpdateURL();
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(100);
            timer.Tick += timer_Tick;
            timer.Start();

            Thread thread = new Thread(new ThreadStart(DoWork));
            Update_Step = 0;
            thread.Start();
        }

        // config.xmlからサーバーURLを読み込む
        private bool SetUpdateURL()
        {
            // Returns true only when a server_url element exists, taking the text of the first
            // one; a missing or unreadable config.xml lands in the catch and returns false.
            try
            {
                // AppData配下のパスを取得
                var appdata_path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var config_path = appdata_path + "\\CYTELIX\\CYTELIX 合わせ名人５\\config.xml";

                XmlDocument config_xml = new XmlDocument();
                config_xml.Load(config_path);
                var _server_url = config_xml.GetElementsByTagName("server_url");

                if (_server_url.Count > 0)
                {
                    SERVER_URL = _server_url[0].InnerText;
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            switch (Update_Step)
            {
                case 0:
                    pgProgressBar.Value = 0;
                    tbComment.Text = DOWNLOAD_CONFIGURATION;
                    break;
                case 1:
                    pgProgressBar.Value = 20;
                    tbComment.Text = CONFIGURE_FILES;
                    break;
                case 2:
                    // From 20 the bar climbs 25, 30, … 100 over 16 ticks; once it passes 95 it
                    // stays put.
                    if (pgProgressBar.Value <= 95)
                        pgProgressBar.Value += 5;
                    tbComment.Text = UPDATING_FILES;
                    break;
                case 3:
                    pgProgressBar.Value = 100;
                    tbComment.Text = FINALIZING;
                    break;
                case 4:
                    // FinalizeUpdate sets step 4 only after the main program has been started.
                    Application.Current.Shutdown();
                    break;
                // The timer keeps running, so this failure look is reapplied on every tick until
                // Retry resets the step.
                case -1:
                    tbComment.Text = UPDATE_FAILED;
                    pgProgressBar.Foreground = new SolidColorBrush(Colors.DarkRed);
                    btnCancel.Background = new SolidColorBrush(Colors.DarkRed);
                    btnRetry.Visibility = System.Windows.Visibility.Visible;
                    break;

            }
        }

        /// <summary>
        /// Each step number is set only after its stage returns, so an exception skips the rest and
        /// the catch shows failure. The sleeps keep each label visible for at least a second.
        /// </summary>
        private void DoWork()
        {
            try
            {
                DoDownloadConfiguration();
                Thread.Sleep(1000);
                Update_Step = 1;

                ConfigureFiles();
                Thread.Sleep(1000);
                Update_Step = 2;

                DownloadFiles();
                Thread.Sleep(1000);
                Update_Step = 3;

                Thread.Sleep(3000);

                FinalizeUpdate();

            }
            catch
            {
                Update_Step = -1;
                // Failed.
            }
        }

        /// <summary>
        /// Reads update-info.xml from the local folder. An infos element whose first child is
        /// version is skipped unless that version is newer than CurrentVersion. LastVersion takes
        /// the last newer version met in document order, not the highest. An element whose first
        /// child has any other name is applied without a version check.
        /// </summary>
        private void DoDownloadConfiguration()
        {
            var appdata_path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CYTELIX\\CYTELIX 合わせ名人５\\";

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(appdata_path + UPDATE_INFO_FILE);

            XmlNodeList update_historys = xmldoc.GetElementsByTagName("infos");

            foreach (XmlNode history in update_historys)
            {
                // バージョン情報があれば比較し、現在のバージョン以下ならば読み飛ばす
                if (history.ChildNodes.Item(0).Name == "version")
                {
                    var _version = Version.Parse(history.ChildNodes.Item(0).InnerText);
                    if (_version > App.CurrentVersion)
                        App.LastVersion = _version;
                    else
                        continue;
                }

                // XMLファイルを読み込んで3段階の配列の進める
                for (int i = 1; i < history.ChildNodes.Count; i++) 
                {
                    var _type = history.ChildNodes.Item(i).Name;
                    switch (_type)
                    {
                        // A later delete cancels earlier add and change entries. For example, if
                        // a.dll is added in one version and deleted in a later one, it ends up
                        // only in the delete list.
                        case "delete":
                            foreach (XmlNode file in history.ChildNodes.Item(i).ChildNodes)
                            {
                                var _filepath = file.InnerText;
                                LstAddFiles.Remove(_filepath);
                                LstChangeFiles.Remove(_filepath);
                                if (!LstDeleteFiles.Contains(_filepath))
                                    LstDeleteFiles.Add(_filepath);
                            }
                            break;
                        // Clears a pending delete but leaves the change list alone, so a path can
                        // sit in both add and change and be downloaded twice.
                        case "add":
                            foreach (XmlNode file in history.ChildNodes.Item(i).ChildNodes)
                            {
                                var _filepath = file.InnerText;
                                LstDeleteFiles.Remove(_filepath);
                                if (!LstAddFiles.Contains(_filepath))
                                    LstAddFiles.Add(_filepath);
                            }
                            break;
                        case "change":
                            foreach (XmlNode file in history.ChildNodes.Item(i).ChildNodes)
                            {
                                var _filepath = file.InnerText;
                                LstDeleteFiles.Remove(_filepath);
                                if (!LstChangeFiles.Contains(_filepath))
                                    LstChangeFiles.Add(_filepath);
                            }
                            break;
                    }
                }

            }

        }

        /// <summary>
        /// Only added files get parent folders created. A path that resolves outside the root
        /// throws here and fails the update.
        /// </summary>
        private void ConfigureFiles()
        {
            // 追加ファイルの保存先フォルダを作成する
            foreach (string new_file in LstAddFiles)
            {
                var filename = new_file.Replace('/', '\\');
                Directory.CreateDirectory(Path.GetDirectoryName(ResolveLocalPath(APPDATA_PATH, filename)));
            }
        }

        /// <summary>
        /// Deletions run before both download passes. The URL uses the path as written, while the
        /// local target uses backslashes. A failed download throws out to DoWork, and files already
        /// deleted or written stay that way.
        /// </summary>
        private void DownloadFiles()
        {
            using (WebClient Client = new WebClient())
            {
                // Step3-1.削除中...：

                foreach (string delete_file in LstDeleteFiles)
                {
                    var filename = delete_file.Replace('/', '\\');
                    var local_path = ResolveLocalPath(APPDATA_PATH, filename);
                    if (File.Exists(local_path))
                        File.Delete(local_path);
                }

                // Step3-2.ダウンロード中...：

                foreach (string new_file in LstAddFiles)
                {
                    var filename = new_file.Replace('/', '\\');
                    Client.DownloadFile(SERVER_URL+new_file, ResolveLocalPath(APPDATA_PATH, filename));
                }

                // Step3-3.ダウンロード中...：

                foreach (string new_file in LstChangeFiles)
                {
                    var filename = new_file.Replace('/', '\\');
                    Client.DownloadFile(SERVER_URL + new_file, ResolveLocalPath(APPDATA_PATH, filename));
                }

            }
        }

        /// <summary>
        /// Appends relativePath directly to basePath, then requires the full path to start with the
        /// root plus a separator. With base "…\X", "\bin\a.dll" gives "…\X\bin\a.dll" and passes.
        /// "a.dll" gives "…\Xa.dll", which fails. "\..\b.dll" resolves above the root and throws.
        /// </summary>
        private static string ResolveLocalPath(string basePath, string relativePath)
        {
            var root = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(basePath + relativePath);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("File path is outside the application folder: " + relativePath);
            return full;
        }

        private void UpdateRegistryValue(Version newVersion)
        {
            // CreateSubKey also opens the key if it already exists, so repeated updates overwrite
            // the Version value.
            RegistryKey rKey = Registry.CurrentUser.CreateSubKey(@"Software\CYTELIX\Awase5");
            rKey.SetValue("Version", newVersion.ToString());
            rKey.Close();
        }

        /// <summary>
        /// If no newer version was found, LastVersion still equals CurrentVersion, and that same
        /// version is written back.
        /// </summary>
        private void FinalizeUpdate()
        {
            //アップデート適用レジストリ更新
            UpdateRegistryValue(App.LastVersion);

            //ファイル実行
            System.Diagnostics.Process.Start(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CYTELIX\\CYTELIX 合わせ名人５\\" + EXECUTE_MAIN);

            Update_Step = 4;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            // Sets the bar and Cancel button to a fixed RGB colour parsed from hex pairs and hides
            // Retry.
            pgProgressBar.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)Convert.ToInt16("5B", 16), (byte)Convert.ToInt16("9B", 16), (byte)Convert.ToInt16("d5", 16)));
            btnCancel.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)Convert.ToInt16("5B", 16), (byte)Convert.ToInt16("9B", 16), (byte)Convert.ToInt16("d5", 16)));
            btnRetry.Visibility = System.Windows.Visibility.Collapsed;

            // Starts a new worker from step 0 with the lists as they are; the duplicate checks in
            // DoDownloadConfiguration stop repeated paths from being added twice.
            Thread thread = new Thread(new ThreadStart(DoWork));
            Update_Step = 0;
            thread.Start();
        }
    }

}
