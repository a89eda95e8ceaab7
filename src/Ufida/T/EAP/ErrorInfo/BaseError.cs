using System;

namespace Ufida.T.EAP.ErrorInfo
{
    /// <summary>
    /// An error the services raise on purpose. Key names the error for the client; Message is
    /// the text of MessageFormat filled with the error's arguments.
    /// </summary>
    [Serializable]
    public class BaseError : Exception
    {
        private int code;
        private string title;
        private string key;
        private string messageFormat;
        private string owner;

        public BaseError(int code, string title, string key, string messageFormat, string owner)
            : base(title)
        {
            this.code = code;
            this.title = title;
            this.key = key;
            this.messageFormat = messageFormat;
            this.owner = owner;
        }

        protected BaseError(string message, Exception inner)
            : base(message, inner)
        {
            this.key = message;
            this.messageFormat = message;
        }

        public int Code { get { return code; } protected set { code = value; } }
        public string Title { get { return title; } protected set { title = value; } }
        public string Key { get { return key; } protected set { key = value; } }
        public string MessageFormat { get { return messageFormat; } protected set { messageFormat = value; } }
        public string Owner { get { return owner; } protected set { owner = value; } }
    }
}
