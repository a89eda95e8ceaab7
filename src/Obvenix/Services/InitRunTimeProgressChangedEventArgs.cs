/*
 * Reports one step of the local runtime setup: the stage reached, a text for display, and a
 * current and a maximum progress value. All four are fixed by the constructor and exposed
 * read-only. No range is checked, so current may exceed maximum.
 */
using System;

namespace Obvenix.Services
{
    /// <summary>
    /// 初始化运行环境
    /// </summary>
    public class InitRunTimeProgressChangedEventArgs : EventArgs
    {
        private EnumInitRunTimeProgress _initProgress;
        private string _message;
        /// <summary>
        /// LocalRunEnvConfig always passes 70 as the maximum and values from 0 to 70, so a
        /// percentage is current * 100 / max; for example, 35 of 70 is 50%.
        /// </summary>
        private int _currentProgressValue;
        private int _maxProgressValue;

        /// <summary>
        /// 初始化InitRunTimeProgressChangedEventArgs的新实例
        /// </summary>
        public InitRunTimeProgressChangedEventArgs(EnumInitRunTimeProgress initProgress, string message, int currentProgressValue, int maxProgressValue)
        {
            this._initProgress = initProgress;
            this._message = message;
            this._currentProgressValue = currentProgressValue;
            this._maxProgressValue = maxProgressValue;
        }

        public EnumInitRunTimeProgress InitProgress
        {
            get
            {
                return _initProgress;
            }
        }

        /// <summary>
        /// 进度描述
        /// </summary>
        public string Message
        {
            get
            {
                return _message;
            }
        }

        /// <summary>
        /// 当前进度值
        /// </summary>
        public int CurrentPorgressValue
        {
            get
            {
                return _currentProgressValue;
            }
        }

        /// <summary>
        /// 最大进度值
        /// </summary>
        public int MaxProgressValue
        {
            get
            {
                return _maxProgressValue;
            }
        }

    }
    

}
