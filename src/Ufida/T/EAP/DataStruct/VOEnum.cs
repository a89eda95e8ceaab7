using System;

namespace Ufida.T.EAP.DataStruct
{
    /// <summary>
    /// The value of an enumeration field of a value object, as the record holds it.
    /// </summary>
    [Serializable]
    public class VOEnum
    {
        private string curValue;

        public string CurValue { get { return curValue; } set { curValue = value; } }
    }
}
