/*
 * Carries the outcome of a login attempt to event handlers: a success flag and a message, both
 * fixed by the constructor and exposed only through read-only properties.
 */
using System;
using Obvenix.Net;

namespace Obvenix.Services
{
    public class LoginActionCompletedArgs : EventArgs
    {
        private bool m_IsLoginSuccessed;
        private string m_Message;

        /// <summary>
        /// 是否登陆成功
        /// </summary>
        public bool IsLoginSuccessed { get { return m_IsLoginSuccessed; } }
        /// <summary>
        /// 登陆过程中返回的消息
        /// </summary>
        public string Message { get { return m_Message; } }

        public LoginActionCompletedArgs(bool isloginsuccessed,string message)
        {
            m_IsLoginSuccessed = isloginsuccessed;
            m_Message = message;
        }
    }
}
