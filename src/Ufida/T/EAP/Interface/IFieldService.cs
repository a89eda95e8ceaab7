/*
 * Declares the operations on the fields of an object named by an objectName string: reading Field
 * arrays, adding, updating and removing single fields, and saving the layout of forms and lists.
 * Field groups travel as string[][], the same shape that getUIFieldGroupByObject returns and that
 * UpdateFieldGroup and saveUIFieldOfObject take. List layouts travel as ListDataView, which
 * getListViewColumn returns and saveDispListCol and saveDispListCol2AllUser take back.
 */
using System.Collections;

namespace Ufida.T.EAP.Interface
{
    public interface IFieldService
    {
        Field getFieldByID(string id);
        Field[] getAllFieldByObject(string objectName);
        Field[] getUserFieldByObject(string objectName);
        Field[] getTableFieldByObject(string objectName);
        void TableInfo2DictInfo(string objectName);
        void AddFieldInfo(string objectName, string fieldlist);
        void Add4SysField(string objectName);
        void CreateField(string objectName, Field field);
        void AddField(string objectName, Field field);
        void updateField(string objectName, Field field);
        void updateDBField(string objectName, Field field);
        void DropField(string objectName, Field field);
        void RemoveField(string objectName, Field field);
        Field[] getFieldByObject(string objectName);
        string[][] getUIFieldGroupByObject(string objectName);
        void UpdateFieldGroup(string objectName, string[][] selectedFieldGroup);
        Field[] getUIFieldByObject(string objectName);
        void saveUIFieldOfObject(string objectName, Field[] fs, string[][] fieldGroup);
        void saveUITemplate(string objectName, string tempateName);
        string getUITemplate(string objectName);
        /// <summary>
        /// Each of the four list-column methods takes parentObject as well as objectName, so a
        /// list's columns are read and saved for a pair of names.
        /// </summary>
        ListDataView getListViewColumn(string objectName, string parentObject);
        ListDataView getListViewColumnOfAllUser(string objectName, string parentObject);
        void saveDispListCol(string objectName, string parentObject, ListDataView listView);
        void saveDispListCol2AllUser(string objectName, string parentObject, ListDataView listView);
        bool AddUserDefineField(string objectName, Field field);
        void DelUserDefineInputField(string objectName, string id);
        void UpdataUserDefineInputField(string objectName, string id, string title, string width);
        bool AddUserDefineEnumFieldMain(string objectName, Field field);
        void DelUserDefineEnumFieldMain(string objectName, string id);
        void UpdataUserDefineEnumFieldMain(string objectName, string id, string title, string width);
        IList UserDefineList();
        /// <summary>
        /// In the date family the add returns bool, as in the other user-define families, but the
        /// update takes no width.
        /// </summary>
        bool AddUserDefineDate(string objectName, Field field);
        void DelUserDefineDate(string objectName, string id);
        void UpdataUserDefineDate(string objectName, string id, string title);
    }
}
