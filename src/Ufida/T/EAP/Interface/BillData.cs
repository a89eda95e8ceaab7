using System;
using System.Collections;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// A bill as it is read: the head's fields with their values, the columns of the detail
    /// list, and the detail rows (each an IList of values in the order of the columns, then the
    /// keys of its Ref columns).
    /// </summary>
    [Serializable]
    public class BillData
    {
        private Field[] headField;
        private Field[] bodyCol;
        private IList lBody;

        public Field[] HeadField { get { return headField; } set { headField = value; } }
        public Field[] BodyCol { get { return bodyCol; } set { bodyCol = value; } }
        public IList LBody { get { return lBody; } set { lBody = value; } }
    }
}
