/*
 * Defines the result passed when a runtime start or stop finishes, and the connection settings of
 * a local runtime. StartRuntimeCompletedEventArgs adds a success flag and the profile to the
 * standard async completion args. LocalRuntimeProfile is a mutable holder of web and database
 * settings that LocalRunEnvConfig fills after configuring the folder.
 */
using System;
using Obvenix.Net;
using Obvenix.Compression;
using System.ComponentModel;
using Obvenix.Services.Properties;
using System.Security.Principal;
using System.ServiceProcess;

namespace Obvenix.Services {
    public class StartRuntimeCompletedEventArgs : AsyncCompletedEventArgs {
        private bool _result;
        LocalRuntimeProfile _runtimeProfile;

        /// <summary>
        /// e, canceled and state go to AsyncCompletedEventArgs; LocalRunEnvConfig passes false for
        /// canceled and the task GUID as state.
        /// </summary>
        public StartRuntimeCompletedEventArgs(LocalRuntimeProfile runtimeProfile, bool result, Exception e, bool canceled, object state)
            : base(e, canceled, state) {
            _runtimeProfile = runtimeProfile;
            _result = result;
        }

        /// <summary>
        /// Read without RaiseExceptionIfCancelled, so it is available even when Error is set; in
        /// LocalRunEnvConfig it is then false.
        /// </summary>
        public bool Result {
            get { return _result; }
        }

        public LocalRuntimeProfile RuntimeProfile {
            get {
                return _runtimeProfile;
            }
        }
    }

    /// <summary>
    /// Plain settings holder: every property can be changed after construction, and nothing is
    /// validated.
    /// </summary>
    public class LocalRuntimeProfile {
        private int _webPort;
        private string _webUrl;
        private string _webPath;
        private string _dbHost;
        private int _dbPort;
        private string _dbUsername;
        private string _dbPass;
        private string _dbName;

        public LocalRuntimeProfile(int webPort, string webUrl, string webPath, string dbHost, int dbPort, string dbUsername, string dbPass, string dbName) {
            _webPort = webPort;
            _webUrl = webUrl;
            _webPath = webPath;
            _dbHost = dbHost;
            _dbPort = dbPort;
            _dbUsername = dbUsername;
            _dbPass = dbPass;
            _dbName = dbName;
        }

        public int WebPort {
            get {
                return _webPort;
            }

            set {
                _webPort = value;
            }
        }

        public string WebUrl {
            get {
                return _webUrl;
            }

            set {
                _webUrl = value;
            }
        }

        public string WebPath {
            get {
                return _webPath;
            }

            set {
                _webPath = value;
            }
        }

        public string DbHost {
            get {
                return _dbHost;
            }
            set {
                _dbHost = value;
            }
        }

        public int DbPort {
            get {
                return _dbPort;
            }

            set {
                _dbPort = value;
            }
        }

        public string DbUsername {
            get {
                return _dbUsername;
            }

            set {
                _dbUsername = value;
            }
        }

        public string DbPass {
            get {
                return _dbPass;
            }

            set {
                _dbPass = value;
            }
        }

        public string DbName {
            get {
                return _dbName;
            }

            set {
                _dbName = value;
            }
        }

        public Uri WebUri {
            get {
                return new Uri(_webUrl);
            }
        }
    }
}
