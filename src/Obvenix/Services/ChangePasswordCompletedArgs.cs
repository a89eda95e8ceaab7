/*
 * Carries the outcome of a password change to event handlers. The constructor stores a success
 * flag and a message once, and the read-only properties only return them, so an instance never
 * changes.
 */
using System;
using Obvenix.Net;

namespace Obvenix.Services
{
    public class ChangePasswordCompletedArgs : EventArgs
    {
        private bool m_IsChangeSuccessed;
        private string m_Message;

        /// <summary>
        /// 是否修改成功
        /// </summary>
        public bool IsChangeSuccessed { get { return m_IsChangeSuccessed; } }
        /// <summary>
        /// 修改过程中返回的消息
        /// </summary>
        public string Message { get { return m_Message; } }

        public ChangePasswordCompletedArgs(bool ischangesuccessed, string message)
        {
            m_IsChangeSuccessed = ischangesuccessed;
            m_Message = message;
        }
    }
}
