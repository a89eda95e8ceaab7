using System;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// A field of a business object as the field dictionary (sys_field) describes it, with the
    /// value of one record where a record service fills it.
    /// </summary>
    [Serializable]
    public class Field
    {
        private string id;
        private string name;
        private string title;
        private string type;
        private int fieldLenth;
        private int fielddeciLenth;
        private int lPos;
        private string linkObject;
        private string idEnum;
        private bool notNull;
        private bool readOnly;
        private string refDispField;
        private bool customer;
        private bool showIcon;
        private bool primaryKey;
        private string limited;
        private string function;
        private string mask;
        private string defauleValue;
        private string mulRefTable;
        private bool assistantField;
        private bool allowEditEnum;
        private string parentField;
        private bool visible;
        private string idGroup;
        private string[][] enumList;
        private object value;
        private string refDispFieldValue;

        public string ID { get { return id; } set { id = value; } }
        public string Name { get { return name; } set { name = value; } }
        public string Title { get { return title; } set { title = value; } }

        /// <summary>
        /// Text, LongText, Link, BigText, LongDate, Date, Enum, Ref, MulRef, Int, Bool, Double, Money or Fun.
        /// </summary>
        public string Type { get { return type; } set { type = value; } }
        public int FieldLenth { get { return fieldLenth; } set { fieldLenth = value; } }
        public int FielddeciLenth { get { return fielddeciLenth; } set { fielddeciLenth = value; } }
        public int LPos { get { return lPos; } set { lPos = value; } }

        /// <summary>
        /// The business object a Ref or MulRef field points to.
        /// </summary>
        public string LinkObject { get { return linkObject; } set { linkObject = value; } }
        public string IDEnum { get { return idEnum; } set { idEnum = value; } }
        public bool NotNull { get { return notNull; } set { notNull = value; } }
        public bool ReadOnly { get { return readOnly; } set { readOnly = value; } }

        /// <summary>
        /// The column of the linked object's table that shows a Ref field's value.
        /// </summary>
        public string RefDispField { get { return refDispField; } set { refDispField = value; } }

        /// <summary>
        /// A user-defined field (column lCustomer).
        /// </summary>
        public bool Customer { get { return customer; } set { customer = value; } }
        public bool ShowIcon { get { return showIcon; } set { showIcon = value; } }
        public bool PrimaryKey { get { return primaryKey; } set { primaryKey = value; } }

        /// <summary>
        /// A condition in SQL on the field's name that its values must meet.
        /// </summary>
        public string Limited { get { return limited; } set { limited = value; } }

        /// <summary>
        /// The SQL expression of a Fun field (column fun).
        /// </summary>
        public string Function { get { return function; } set { function = value; } }
        public string Mask { get { return mask; } set { mask = value; } }
        public string DefauleValue { get { return defauleValue; } set { defauleValue = value; } }

        /// <summary>
        /// The link table of a MulRef field: columns "ID" + object and "ID" + LinkObject.
        /// </summary>
        public string MulRefTable { get { return mulRefTable; } set { mulRefTable = value; } }

        /// <summary>
        /// A field in the dictionary only, with no column of its own.
        /// </summary>
        public bool AssistantField { get { return assistantField; } set { assistantField = value; } }
        public bool AllowEditEnum { get { return allowEditEnum; } set { allowEditEnum = value; } }
        public string ParentField { get { return parentField; } set { parentField = value; } }
        public bool Visible { get { return visible; } set { visible = value; } }

        /// <summary>
        /// The form's field group that shows the field.
        /// </summary>
        public string IdGroup { get { return idGroup; } set { idGroup = value; } }

        /// <summary>
        /// The items of an Enum field: { key, name } each.
        /// </summary>
        public string[][] EnumList { get { return enumList; } set { enumList = value; } }
        public object Value { get { return value; } set { this.value = value; } }
        public string RefDispFieldValue { get { return refDispFieldValue; } set { refDispFieldValue = value; } }
    }
}
