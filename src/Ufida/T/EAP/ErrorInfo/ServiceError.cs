using System;

namespace Ufida.T.EAP.ErrorInfo
{
    /// <summary>
    /// An error a service reports to its caller: a bare key such as "RepeatError", an entry of
    /// the error catalogue filled with its arguments, or a wrapped failure of an object.
    /// </summary>
    [Serializable]
    public class ServiceError : BaseError
    {
        private string objectName;
        private string fieldName;

        public ServiceError(string key)
            : base(key, null)
        {
        }

        public ServiceError(BaseError err, params string[] args)
            : base(string.Format(err.MessageFormat, args), null)
        {
            Code = err.Code;
            Title = err.Title;
            Key = err.Key;
            MessageFormat = err.MessageFormat;
            Owner = err.Owner;
        }

        public ServiceError(string objectName, string message, BaseError err, Exception inner)
            : base(inner == null ? message : message + ": " + inner.Message, inner)
        {
            this.objectName = objectName;
            if (err != null)
            {
                Code = err.Code;
                Title = err.Title;
                Key = err.Key;
                MessageFormat = err.MessageFormat;
                Owner = err.Owner;
            }
        }

        public string ObjectName { get { return objectName; } set { objectName = value; } }
        public string FieldName { get { return fieldName; } set { fieldName = value; } }
    }
}
