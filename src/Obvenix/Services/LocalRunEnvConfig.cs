/*
 * Prepares a local web-and-database runtime in a folder, starts it, and can stop it again.
 * StartLocalRunEnv inspects the folder. If the required binaries are missing, it downloads a zip,
 * unpacks it, picks free ports and writes configuration files and start/stop batch scripts from
 * templates. If the binaries exist but the scripts or their services are missing, it only
 * reconfigures; otherwise it reuses the ports recorded in start_env.bat. Each successful path ends
 * by running a script on a worker thread and posting the result back through AsyncOperation to the
 * starting thread. The four events report progress, errors and completion.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using Obvenix.Net;
using Obvenix.Compression;
using Obvenix.Services.Properties;
using System.ServiceProcess;

namespace Obvenix.Services
{
    public class LocalRunEnvConfig
    {
        /// <summary>
        /// Default ports, replaced either by the numbers parsed from an existing start_env.bat or
        /// by GetRandomPort. Their current values decide which service names are checked after a
        /// script runs.
        /// </summary>
        private int _webPort = 8088;
        private int _dbPort = 6034;
        /// <summary>
        /// Set by StartLocalRunEnv and StopLocalRunEnv and read later by the download, unzip and
        /// script callbacks. A second call on the same instance before those callbacks finish
        /// changes the folder they work on.
        /// </summary>
        private string _localEnvPath;
        /// <summary>
        /// Profile stored just before the start script runs. It goes into every
        /// StartRuntimeCompletedEventArgs, including those for stop, so a stop before any start
        /// carries null.
        /// </summary>
        private LocalRuntimeProfile _profile;

        /// <summary>
        /// Cached callbacks for AsyncOperation.PostOperationCompleted; they run on the context
        /// captured when each operation was created.
        /// </summary>
        private SendOrPostCallback onStartServiceEventDelegate;
        private SendOrPostCallback onStopServiceEventDelegate;

        /// <summary>
        /// Maps each running script's task GUID to its AsyncOperation. It is locked on its SyncRoot
        /// because the worker thread removes entries while other threads may add them.
        /// </summary>
        private HybridDictionary userStateToLifetime = new HybridDictionary();

        /// <summary>
        /// 初始环境完成前，下载或者解压文件、释放文件、安装服务、启动服务过程中的进度
        /// </summary>
        public event EventHandler<InitRunTimeProgressChangedEventArgs> OnStartRunTimeProgressChanged;
        /// <summary>
        /// 初始化本地环境过程中发生的异常
        /// </summary>
        public event EventHandler<DownloadErrorEventArgs> OnInitRuntimeError;
        /// <summary>
        /// 停止运行环境完成后通知
        /// </summary>
        public event EventHandler<StartRuntimeCompletedEventArgs> OnStopRunTimeCompleted;
        /// <summary>
        /// 启动（初始化完成后）运行环境完成后通知
        /// </summary>
        public event EventHandler<StartRuntimeCompletedEventArgs> OnStartRunTimeCompleted;


        /// <summary>
        /// Binds the two completion callbacks once, so every script run posts to the same handlers.
        /// </summary>
        public LocalRunEnvConfig()
        {
            onStartServiceEventDelegate = new SendOrPostCallback(ReportStartServiceCompleted);
            onStopServiceEventDelegate = new SendOrPostCallback(ReportStopServiceCompleted);
        }

        #region Public Function

        /// <summary>
        /// 初始化/重启本地运行环境
        /// </summary>
        /// <param name="localEnvPath">环境安装目录</param>
        public void StartLocalRunEnv(string localEnvPath)
        {
            StartLocalRunEnv(localEnvPath, new Uri("https://runtime.example/data/runtime.zip"));
        }

        /// <summary>
        /// 初始化/重启本地运行环境
        /// </summary>
        /// <param name="localEnvPath">环境安装目录</param>
        /// <param name="downloadUri">安装包的下载地址</param>
        public void StartLocalRunEnv(string localEnvPath, Uri downloadUri)
        {
            // Stored first because the asynchronous download and unzip handlers build their paths
            // from this field, not from the parameter.
            _localEnvPath = localEnvPath;

            // isValidRuntimeExist means the four required binaries are present; isNewRuntime means
            // scripts and configuration must be generated again. A missing folder leaves both
            // false, which leads to the download branch.
            bool isValidRuntimeExist = false, isNewRuntime = false;
            // Created up front but wired and used only when a download is needed.
            HTTP httpDownloader = new HTTP();

            if (OnStartRunTimeProgressChanged != null)
            {
                // Steps are reported on a 0 to 70 scale: checking takes 0 to 10, download 15 to
                // 40, unzip 44 to 60 and configuration 65 to 70.
                OnStartRunTimeProgressChanged(this, new InitRunTimeProgressChangedEventArgs(EnumInitRunTimeProgress.START_CHECK_LOCAL_ENV, "开始检测本地环境……", 0, 70));
            }

            // 检测目录是否存在
            if (!Directory.Exists(localEnvPath))
            {
                isValidRuntimeExist = false;
                Directory.CreateDirectory(localEnvPath);
            }
            else
            {
                //检查有无干净的环境包存在
                if (checkLocalRuntime(localEnvPath)) isValidRuntimeExist = true;

                //检查服务是否安装
                string startFileName = Path.Combine(localEnvPath, "start_env.bat");
                string stopFileName = Path.Combine(localEnvPath, "stop_env.bat");

                // Both scripts must exist; if either is missing, the runtime is treated as new and
                // reconfigured.
                if (File.Exists(startFileName) && File.Exists(stopFileName))
                {
                    string enableProfileText = File.ReadAllText(startFileName);
                    // The service names in start_env.bat embed the port, so this recovers it. For
                    // example, a script naming Obvenix_DB_6034_SERVICE sets _dbPort to 6034. A
                    // non-numeric capture makes int.Parse throw out of this method.
                    Regex regex = new Regex(".*?Obvenix_DB_(.*?)_SERVICE.*?", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    Match match = regex.Match(enableProfileText);
                    if (match.Success)
                    {
                        _dbPort = int.Parse(match.Groups[1].ToString());
                        // A recorded port whose service is not installed forces reconfiguration; a
                        // stopped or a running service is both accepted.
                        if (CheckService(string.Format("Obvenix_DB_{0}_SERVICE", _dbPort)) == EnumServiceStatus.NotRegist)
                        {
                            isNewRuntime = true;
                        }
                    }
                    else isNewRuntime = true;

                    // Same parsing for the web service; if either name is missing or unregistered,
                    // the runtime is marked new.
                    regex = new Regex(".*?Obvenix_WEB_(.*?)_SERVICE.*?", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    match = regex.Match(enableProfileText);
                    if (match.Success)
                    {
                        _webPort = int.Parse(match.Groups[1].ToString());
                        if (CheckService(string.Format("Obvenix_WEB_{0}_SERVICE", _webPort)) == EnumServiceStatus.NotRegist)
                        {
                            isNewRuntime = true;
                        }
                    }
                    else isNewRuntime = true;
                }
                else isNewRuntime = true;
            }


            if (OnStartRunTimeProgressChanged != null)
            {
                OnStartRunTimeProgressChanged(this, new InitRunTimeProgressChangedEventArgs(EnumInitRunTimeProgress.END_CHECK_LOCAL_ENV, "本地环境检测完成", 10, 70));
            }

            //如果不存在有效的本地运行环境就请求新的目录
            if (!isValidRuntimeExist)
            {
                // Handlers are attached before DownloadFileAsync so no download event is missed;
                // setup continues in httpDownloader_DownloadFileCompleted.
                httpDownloader.DownloadFileCompleted += new AsyncCompletedEventHandler(httpDownloader_DownloadFileCompleted);
                httpDownloader.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(httpDownloader_DownloadProgressChanged);
                httpDownloader.DownloadError += new EventHandler<DownloadErrorEventArgs>(httpDownloader_DownloadError);

                if (OnStartRunTimeProgressChanged != null)
                {
                    OnStartRunTimeProgressChanged(this, new InitRunTimeProgressChangedEventArgs(EnumInitRunTimeProgress.START_DOWNLOAD_RUNTIME_PACKAGE, "开始下载本地运行环境包……", 15, 70));
                }


                // Returns at once. Both later checks are false on this path, so the method ends
                // here and the rest of the setup runs in the download callbacks.
                httpDownloader.DownloadFileAsync(downloadUri, string.Format("{0}\\runtime.zip", localEnvPath));

            }

            //如果存在本地存在有效的运行的仿真运行环境包
            if (isValidRuntimeExist)
            {
                //并且是全新安装，则开始解压安装，然后配置端口，再生成配置
                if (isNewRuntime)
                {
                    // Binaries present but scripts or services missing: new ports are chosen and
                    // all configuration is rewritten synchronously before the start script runs.
                    if (OnStartRunTimeProgressChanged != null)
                    {
                        OnStartRunTimeProgressChanged(this, new InitRunTimeProgressChangedEventArgs(EnumInitRunTimeProgress.START_CONFIG_RUNTIME, "开始配置运行环境……", 65, 70));
                    }

                    // Each call keeps the given port if it can be bound, otherwise it picks a
                    // random port that differs from the other field's value at that moment. The
                    // results are stored so the later service checks look for matching names.
                    int webPort = GetRandomPort(_webPort, _dbPort);
                    int dbPort = GetRandomPort(_dbPort, _webPort);
                    _webPort = webPort;
                    _dbPort = dbPort;

                    string webHostname = "localhost";
                    string dbHostname = "localhost";
                    string webServiceName = string.Format("Obvenix_WEB_{0}_SERVICE", webPort);
                    string dbServiceName = string.Format("Obvenix_DB_{0}_SERVICE", dbPort);
                    InitLocalRunEnvConfig(localEnvPath, dbHostname, webPort, webHostname, dbPort, webServiceName, dbServiceName);

                    if (OnStartRunTimeProgressChanged != null)
                    {
                        OnStartRunTimeProgressChanged(this, new InitRunTimeProgressChangedEventArgs(EnumInitRunTimeProgress.END_CONFIG_RUNTIME, "配置运行环境完成", 70, 70));
                    }

                    // The database user, password and name are fixed values placed in the profile,
                    // not read back from the written configuration.
                    LocalRuntimeProfile profile = new LocalRuntimeProfile(_webPort, string.Format("http://{0}:{1}/", "localhost", _webPort), string.Format("{0}\\wwwroot\\", localEnvPath), webHostname, _dbPort, "discuz", "discuz", "discuz");
                    reportInitRuntimeCompleted(profile);
                }

            }


            //如果存在有效的运行的仿真运行环境包
            //并且不是全新安装，则重新启动该服务
            if (isValidRuntimeExist && !isNewRuntime)
            {
                // Existing setup: the ports parsed from start_env.bat are reused and the script is
                // simply run again, reporting through OnStartRunTimeCompleted.
                LocalRuntimeProfile profile = new LocalRuntimeProfile(_webPort, string.Format("http://{0}:{1}/", "localhost", _webPort), string.Format("{0}\\wwwroot\\", localEnvPath), "localhost", _dbPort, "discuz", "discuz", "discuz");
                reportInitRuntimeCompleted(profile);
            }
        }

        /// <summary>
        /// Every successful setup path ends here: the profile is kept for the completion args and
        /// start_env.bat is launched asynchronously.
        /// </summary>
        private void reportInitRuntimeCompleted(LocalRuntimeProfile profile)
        {
            _profile = profile;
            StartLocalRunEnv();
        }


        /// <summary>
        /// Maps a Windows service state to three values. Reading Status for a name that is not
        /// installed throws, and any exception counts as NotRegist. Every state other than Running,
        /// including pending or paused, counts as Stop.
        /// </summary>
        private EnumServiceStatus CheckService(string serviceName)
        {
            try
            {
                using (ServiceController serviceController = new ServiceController())
                {
                    serviceController.ServiceName = serviceName;
                    ServiceControllerStatus status = serviceController.Status;

                    //启动服务如果发生异常一定是服务未安装
                    if (ServiceControllerStatus.Running == status)
                    {
                        return EnumServiceStatus.Running;
                    }
                    else
                    {
                        return EnumServiceStatus.Stop;
                    }
                }
            }
            catch (Exception)
            {
                return EnumServiceStatus.NotRegist;
            }
        }

        /// <summary>
        /// Forwards download errors unchanged to OnInitRuntimeError.
        /// </summary>
        void httpDownloader_DownloadError(object sender, DownloadErrorEventArgs e)
        {
            if (OnInitRuntimeError != null)
            {
                OnInitRuntimeError(this, e);
            }
        }

        void httpDownloader_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            // Maps the download percentage into the 15 to 40 band of the 70 scale; for 50% it
            // gives 15 + 1250 / 100 = 27 with integer division.
            int progress = 15 + (25 * e.ProgressPercentage) / 100;
            if (OnStartRunTimeProgressChanged != null)
            {
                OnStartRunTimeProgressChanged(this, new InitRunTimeProgressChangedEventArgs(EnumInitRunTimeProgress.DOWNLOADING_RUNTIME_PACKAGE, "正在下载运行环境包……", progress, 70));
            }
        }

        void httpDownloader_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // When e.Error is set, this handler does nothing; only httpDownloader_DownloadError
            // raises OnInitRuntimeError.
            if (e.Error == null)
            {
                if (OnStartRunTimeProgressChanged != null)
                {
                    OnStartRunTimeProgressChanged(this, new InitRunTimeProgressChangedEventArgs(EnumInitRunTimeProgress.END_DOWNLOAD_RUNTIME_PACKAGE, "本地环境下载完成", 40, 70));
                }


                if (OnStartRunTimeProgressChanged != null)
                {
                    OnStartRunTimeProgressChanged(this, new InitRunTimeProgressChangedEventArgs(EnumInitRunTimeProgress.START_UNZIP, "开始解压缩运行环境安装包……", 44, 70));
                }

                // The zip was saved at the folder root and is unpacked into the same folder;
                // ReportStartServiceCompleted deletes it after the start script finishes.
                startUnzip(string.Format("{0}\\runtime.zip", _localEnvPath), _localEnvPath);
            }

        }

        /// <summary>
        /// Only these four files are checked; their presence alone counts as a valid runtime,
        /// whatever else the folder holds.
        /// </summary>
        private bool checkLocalRuntime(string localEnvPath)
        {
            if (File.Exists(Path.Combine(localEnvPath, "Apache2\\bin\\httpd.exe")) && File.Exists(Path.Combine(localEnvPath, "MySQL5\\bin\\mysqld-nt.exe")) && File.Exists(Path.Combine(localEnvPath, "PHP5\\php5ts.dll")) && File.Exists(Path.Combine(localEnvPath, "zend\\lib\\Optimizer-3.3.0\\php-5.2.x\\ZendOptimizer.dll")))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Unzipping runs asynchronously, and setup continues in zip_UnZipCompleteEvent.
        /// </summary>
        private void startUnzip(string zipFile, string path)
        {
            CompressionHelper zip = new CompressionHelper();
            zip.UnZipCompleteEvent += new CompressionHelper.delegateUnZipComplete(zip_UnZipCompleteEvent);
            zip.UnZipChangedEvent += new CompressionHelper.delegateUnZipChanged(zip_UnZipChangedEvent);
            zip.UnZipAsync(zipFile, path);
        }

        void zip_UnZipChangedEvent(UnZipChangeArgs args)
        {
        }

        void zip_UnZipCompleteEvent(object sender, AsyncCompletedEventArgs args)
        {
            // A successful unzip repeats the steps of the binaries-present branch of
            // StartLocalRunEnv: fresh ports, configuration files, profile, then the start script.
            // A failure is reported with the exception message through OnInitRuntimeError.
            if (args.Error == null)
            {
                if (OnStartRunTimeProgressChanged != null)
                {
                    OnStartRunTimeProgressChanged(this, new InitRunTimeProgressChangedEventArgs(EnumInitRunTimeProgress.START_UNZIP, "解压缩运行环境完成", 60, 70));
                }

                if (OnStartRunTimeProgressChanged != null)
                {
                    OnStartRunTimeProgressChanged(this, new InitRunTimeProgressChangedEventArgs(EnumInitRunTimeProgress.START_CONFIG_RUNTIME, "开始配置运行环境……", 65, 70));
                }

                int webPort = GetRandomPort(_webPort, _dbPort);
                int dbPort = GetRandomPort(_dbPort, _webPort);
                _webPort = webPort;
                _dbPort = dbPort;

                string webHostname = "localhost";
                string dbHostname = "localhost";
                string webServiceName = string.Format("Obvenix_WEB_{0}_SERVICE", webPort);
                string dbServiceName = string.Format("Obvenix_DB_{0}_SERVICE", dbPort);

                InitLocalRunEnvConfig(_localEnvPath, dbHostname, webPort, webHostname, dbPort, webServiceName, dbServiceName);


                if (OnStartRunTimeProgressChanged != null)
                {
                    OnStartRunTimeProgressChanged(this, new InitRunTimeProgressChangedEventArgs(EnumInitRunTimeProgress.END_CONFIG_RUNTIME, "配置运行环境完成", 70, 70));
                }

                LocalRuntimeProfile profile = new LocalRuntimeProfile(webPort, string.Format("http://{0}:{1}/", dbHostname, webPort), string.Format("{0}\\wwwroot\\", _localEnvPath), webHostname, dbPort, "discuz", "discuz", "discuz");
                reportInitRuntimeCompleted(profile);
            }
            else
            {
                if (OnInitRuntimeError != null)
                {
                    OnInitRuntimeError(this, new DownloadErrorEventArgs(args.Error.Message));
                }
            }
        }


        /// <summary>
        /// 初始本地运行环境指定使用的配置
        /// </summary>
        private void InitLocalRunEnvConfig(string localEnvPath,  string webHostname, int webPort, string dbHostname, int dbPort, string webServiceName, string dbServiceName)
        {
            // Writes each configuration file from its template, overwriting existing files. The
            // batch scripts come last and embed the service names that StartLocalRunEnv parses on
            // the next run. Each target folder must already exist in the unpacked package, or the
            // write throws.
            GenerateDBConfig(localEnvPath, dbPort);
            GenerateWebServerConfig(localEnvPath, webHostname, webPort);
            GeneratePHPConfig(localEnvPath);
            GeneratePhpMyAdminConfig(localEnvPath, dbPort, dbHostname);
            GenerateEnvBatchCommandFile(localEnvPath, webPort, dbServiceName, webServiceName);
        }

        private void StartBatchCommandAsync(string fileName, SendOrPostCallback callback)
        {
            // Create an object to track this unique Task identifier.
            Guid taskId = Guid.NewGuid();
            // CreateOperation captures the caller's SynchronizationContext. The callback posted at
            // the end therefore runs on the caller's thread, such as a UI thread, or on the thread
            // pool when there is no context.
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(taskId);

            // Add the task to userStateToLifetime.
            lock (userStateToLifetime.SyncRoot)
            {
                // A fresh GUID makes a clash practically impossible; the check stops a running
                // task's entry from being silently replaced.
                if (userStateToLifetime.Contains(taskId))
                    throw new ArgumentException("Task ID parameter must be unique", "taskId");
                userStateToLifetime[taskId] = asyncOp;
            }

            // Create the method for performing the asynchronous operation.
            WorkerEventHandler workerDelegate = new WorkerEventHandler(StartBatchCommandWork);
            // BeginInvoke runs the three-argument StartBatchCommandWork on a thread pool thread
            // and returns at once; the outcome arrives through callback.
            workerDelegate.BeginInvoke(fileName, asyncOp, callback, null, null);
        }



        public void StopLocalRunEnv(string localServerPath)
        {
            _localEnvPath = localServerPath;
            // The parameter replaces the stored folder before this check, so only a null argument
            // triggers it; completion comes through OnStopRunTimeCompleted.
            if (_localEnvPath == null) throw new Exception("环境没有启动！");
            //停止服务
            string fileName = string.Format("{0}\\stop_env.bat", _localEnvPath);
            StartBatchCommandAsync(fileName, onStopServiceEventDelegate);
        }

        private void StartLocalRunEnv()
        {
            // Requires StartLocalRunEnv(string) to have set the folder; it is reached only through
            // reportInitRuntimeCompleted.
            if (_localEnvPath == null) throw new Exception("请先初始化运行环境");
            string fileName = string.Format("{0}\\start_env.bat", _localEnvPath);
            StartBatchCommandAsync(fileName, onStartServiceEventDelegate);
        }

        #endregion

        #region Private Function

        /// <summary>
        /// Matches the three-argument StartBatchCommandWork overload, so that overload can be
        /// started with BeginInvoke.
        /// </summary>
        private delegate void WorkerEventHandler(string fileName, AsyncOperation asyncOp, SendOrPostCallback callback);

        private void StartBatchCommandWork(string fileName)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = fileName;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Blocks the worker thread until the script process exits, polling every 10 ms. The
            // exit code is not read; success is judged afterwards from the service states.
            using (Process process = Process.Start(startInfo))
            {
                while (true)
                {
                    if (process.HasExited == true) break;

                    Thread.Sleep(10); //处理批命令，10毫秒间隔
                }
            }
        }

        private void StartBatchCommandWork(string fileName, AsyncOperation asyncOp, SendOrPostCallback callback)
        {
            // Initialize values for StartRuntimeCompletedEventArgs.

            Exception e = null;
            bool result = false;
            try
            {
                StartBatchCommandWork(fileName);
                // Success depends on which script ran, compared by exact, case-sensitive file
                // name. After start_env.bat, both services named from the current ports must be
                // Running; after any other script, both must be not installed. Exceptions are kept
                // in e instead of escaping the worker thread.
                if (Path.GetFileName(fileName) == "start_env.bat")
                {
                    if (CheckService(string.Format("Obvenix_DB_{0}_SERVICE", _dbPort)) == EnumServiceStatus.Running && CheckService(string.Format("Obvenix_WEB_{0}_SERVICE", _webPort)) == EnumServiceStatus.Running)
                        result = true;
                    else
                        result = false;
                }
                else
                {
                    if (CheckService(string.Format("Obvenix_DB_{0}_SERVICE", _dbPort)) == EnumServiceStatus.NotRegist && CheckService(string.Format("Obvenix_WEB_{0}_SERVICE", _webPort)) == EnumServiceStatus.NotRegist)
                        result = true;
                    else
                        result = false;
                }

            }
            catch (Exception ex)
            {
                e = ex;
            }
            finally
            {
                // Remove the task from the collection of lifetime tasks.
                lock (userStateToLifetime.SyncRoot)
                {
                    // UserSuppliedState is the taskId given to CreateOperation, so this removes
                    // the entry added by StartBatchCommandAsync.
                    userStateToLifetime.Remove(asyncOp.UserSuppliedState);
                }

                // Construct an EventArgs object that users can use to examine operation completion details.
                StartRuntimeCompletedEventArgs args = new StartRuntimeCompletedEventArgs(_profile, result, e, false, asyncOp.UserSuppliedState);
                // Posts the args to the captured context and ends the operation; the
                // AsyncOperation cannot be used after this call.
                asyncOp.PostOperationCompleted(callback, args);
            }
        }

        private void ReportStartServiceCompleted(Object operationState)
        {
            // Runs on the context captured when the start script was launched, so handlers may
            // touch objects owned by that thread.
            StartRuntimeCompletedEventArgs e = operationState as StartRuntimeCompletedEventArgs;

            if (OnStartRunTimeCompleted != null)
                OnStartRunTimeCompleted(this, e);

            //删除不需要文件
            try
            {
                // Removes the downloaded package after every start attempt, whether or not the
                // start succeeded; any error while deleting is ignored.
                File.Delete(string.Format("{0}\\runtime.zip", _localEnvPath));
            }
            catch { }
        }

        private void ReportStopServiceCompleted(Object operationState)
        {
            StartRuntimeCompletedEventArgs e = operationState as StartRuntimeCompletedEventArgs;

            if (OnStopRunTimeCompleted != null)
                OnStopRunTimeCompleted(this, e);
        }

        /// <summary>
        /// Tests a port by briefly listening on 127.0.0.1. If binding fails, it draws random ports
        /// in [8000, 20000) that differ from excludePort and retries until one binds. For example,
        /// with 8088 free it returns 8088 unchanged; with 8088 in use it might return 12345.
        /// </summary>
        private int GetRandomPort(int port, int excludePort)
        {
            TcpListener tcpListener = null;
            int tryPort = port;

            while (true)
            {
                try
                {
                    IPEndPoint ep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), tryPort);
                    tcpListener = new TcpListener(ep);
                    tcpListener.Start();
                    tcpListener.Stop();
                    tcpListener = null;
                    break;
                }
                catch
                {
                    do
                    {
                        //在8000到20000之间生成端口
                        tryPort = new Random(DateTime.Now.Millisecond).Next(8000, 20000);
                    } while (tryPort == excludePort);
                }
            }

            return tryPort;
        }

        private void GenerateWebServerConfig(string localEnvPath, string webHostname, int webPort)
        {
            // Fills the placeholders of the embedded template; any placeholder not listed stays as
            // written. This file is written as UTF-8, while the other files use the system default
            // code page.
            string cfg = Resources.httpd_conf;
            cfg = cfg.Replace("{obvenix_dir}", localEnvPath);
            cfg = cfg.Replace("{obvenix_webservername}", webHostname);
            cfg = cfg.Replace("{obvenix_webport}", webPort.ToString());

            string cfgFileName = string.Format("{0}\\Apache2\\conf\\httpd.conf", localEnvPath);
            // false means overwrite: an existing file is replaced, not appended to.
            using (TextWriter tw = new StreamWriter(cfgFileName, false, Encoding.UTF8))
            {
                tw.Write(cfg);
            }
        }

        private void GeneratePhpMyAdminConfig(string localEnvPath, int dbport, string dbHostName)
        {
            string cfg = Resources.config_inc_php;
            cfg = cfg.Replace("{obvenix_dbport}", dbport.ToString());
            cfg = cfg.Replace("{obvenix_dbhostname}", dbHostName);

            string cfgFileName = string.Format("{0}\\wwwroot\\phpMyAdmin\\config.inc.php", localEnvPath);
            using (TextWriter tw = new StreamWriter(cfgFileName, false, Encoding.Default))
            {
                tw.Write(cfg);
            }
        }

        private void GenerateDBConfig(string localEnvPath, int dbport)
        {
            string cfg = Resources.my_ini;
            cfg = cfg.Replace("{obvenix_dbport}", dbport.ToString());
            cfg = cfg.Replace("{obvenix_dir}", localEnvPath);

            string cfgFileName = string.Format("{0}\\MySQL5\\my.ini", localEnvPath);
            using (TextWriter tw = new StreamWriter(cfgFileName, false, Encoding.Default))
            {
                tw.Write(cfg);
            }
        }

        private void GeneratePHPConfig(string localEnvPath)
        {
            string cfg = Resources.php_ini;
            cfg = cfg.Replace("{obvenix_dir}", localEnvPath);

            string cfgFileName = string.Format("{0}\\PHP5\\php.ini", localEnvPath);
            using (TextWriter tw = new StreamWriter(cfgFileName, false, Encoding.Default))
            {
                tw.Write(cfg);
            }
        }

        /// <summary>
        /// The start script receives the folder, the web port and both service names; the stop
        /// script receives the same except the port. The names must keep the Obvenix_X_port_SERVICE
        /// form, because the runtime check and the post-script service checks look services up by
        /// that pattern.
        /// </summary>
        private void GenerateEnvBatchCommandFile(string localEnvPath, int webPort, string dbServiceName, string webServiceName)
        {
            //生成启动服务命令脚本
            string cfg = Resources.Start_bat;
            cfg = cfg.Replace("{obvenix_dir}", localEnvPath);
            cfg = cfg.Replace("{obvenix_webport}", webPort.ToString());
            cfg = cfg.Replace("{obvenix_dbservicename}", dbServiceName);
            cfg = cfg.Replace("{obvenix_webservicename}", webServiceName);

            string cfgFileName = string.Format("{0}\\start_env.bat", localEnvPath);
            using (TextWriter tw = new StreamWriter(cfgFileName, false, Encoding.Default))
            {
                tw.Write(cfg);
            }

            //生成停止服务命令脚本
            cfg = Resources.Stop_bat;
            cfg = cfg.Replace("{obvenix_dir}", localEnvPath);
            cfg = cfg.Replace("{obvenix_dbservicename}", dbServiceName);
            cfg = cfg.Replace("{obvenix_webservicename}", webServiceName);

            cfgFileName = string.Format("{0}\\stop_env.bat", localEnvPath);
            using (TextWriter tw = new StreamWriter(cfgFileName, false, Encoding.Default))
            {
                tw.Write(cfg);
            }
        }


        #endregion



    }
}
