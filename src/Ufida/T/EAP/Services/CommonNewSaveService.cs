/*
 * Inserts one record of a metadata-defined business object. It looks up the object's main table
 * and field definitions, then builds an INSERT from the submitted fields while checking not-null,
 * primary-key and limit rules. It then writes multi-select reference rows and editable enum items,
 * all in one transaction. Field definitions supply the column name and type; submitted fields
 * supply values, matched by ID in the first pass and by Name in the second. A failed check throws
 * notnullerror, keyerror or limitederr, and the transaction is rolled back.
 */
using System;

using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.Entity.DBhelper;
using System.Text;
using Ufida.T.EAP.Logging;

namespace Ufida.T.EAP.Services
{
  /// <summary> 
  /// Summary description for CommonNewSaveService. 
  /// </summary> 
  internal class CommonNewSaveService:ICommonNewSaveService
  {
    private static readonly ILog log = LogManager.GetLogger("CommonNewSaveService");
    public void Save(string objectName,Ufida.T.EAP.Interface.Field[] fsInput)
    {
      UserSession us = SessionManager.getSession();
      LoginUser u=(LoginUser)us.getAttribute("user");
      ObjectAttr obj=BusinessObjectHelper.getObjectByName(objectName);
      Field[] fs=FieldHelper.getAllFieldByObject(objectName);

      DBSession session = DBSessionFactory.getDBSession();
      try
      {
        session.beginTransaction();
        #region sql拼写
        StringBuilder cmd=new StringBuilder(" insert into "+obj.MainTable +"(");
        StringBuilder cmdValue=new StringBuilder(")values(");
        string strID="";
        // MulRef values go to side tables in the second pass. Fun and assistant fields have no
        // column in the main table.
        foreach(Field f in fsInput)
        {
          if(f.Type=="MulRef" || f.Type=="Fun" || f.AssistantField)
            continue;
          // The ID field is formatted as text, and its value is kept in strID to key the
          // multi-select rows later.
          if(f.Name.ToUpper()=="ID")
          {
            f.Type="Text";
            cmd.Append(f.Name).Append(",");
            string strValue=DBSessionFactory.getFieldValueString(f.Type,f.Value);
            strID=strValue;
            cmdValue.Append(strValue).Append(",");
            continue;
          }
          // A submitted field whose ID matches no definition is skipped without error. Its Type is
          // replaced by the defined type, so value formatting follows the schema.
          foreach(Field fld in fs)
          {
            if(f.ID==fld.ID)
            {
              f.Type=fld.Type;
              cmd.Append(fld.Name).Append(",");
              string strValue=DBSessionFactory.getFieldValueString(f.Type,f.Value);
              cmdValue.Append(strValue).Append(",");
              if(fld.NotNull)
              {
                if(f.Value==null || f.Value.ToString()=="")
                {
                  throw (new Exception("notnullerror"));
                }
              }
              if(fld.PrimaryKey)
              {
                // An existing row with the same key value aborts the save.
                if(session.getCount(obj.MainTable,fld.Name+"="+strValue)>0)
                {
                  throw (new Exception("keyerror"));
                }
              }
              if(fld.Limited!=null && fld.Limited!="")
              {
                // Every occurrence of the field name in Limited is replaced by the formatted value
                // and tested as a WHERE clause. Example: Limited "qty>0" with value 5 runs "select
                // 1 where 5>0", and an empty result throws.
                if(session.find("select 1 where "+fld.Limited.Replace(fld.Name,strValue)).Count==0)
                {
                  throw (new Exception("limitederr"));
                }
              }
              break;
            }
          }         
        }
        // Every column above ends with a comma, so appending these two keeps the list valid. With
        // no usable fields the statement is still "insert into
        // T(Created,CreatedBy)values('time','user')".
        cmd.Append("Created,CreatedBy");
        cmd.Append(cmdValue);
        // Created is the application server's local time, formatted by ToString in the current
        // culture.
        cmd.Append("'").Append(System.DateTime.Now.ToString()).Append("','");
        cmd.Append(u.UserID ).Append("')");

        session.execute(cmd.ToString());
        #endregion
        #region 执行插入动态加载项表
        foreach(Field fld in fs)
        {
          foreach(Field f in fsInput)
          {
            if(f.Name==fld.Name)
            {
              fld.Value=f.Value;
              #region 多选参照
              if(fld.Type=="MulRef")
              {
                string mulTable=fld.MulRefTable;

                // The record's existing links are deleted first, so the submitted value replaces
                // the whole set. Example: "a;;b" inserts rows for a and b, and the blank entry is
                // skipped.
                session.execute("delete "+mulTable+" where id"+objectName+"="+strID);
                string[] ids=Convert.ToString(fld.Value).Split(';');
                for(int i=0;i<ids.Length;i++)
                {
                  if(ids[i].Trim()!="")
                  {
                    string strSql =@"insert "+mulTable+"(id"+objectName+",id"+fld.LinkObject+
                      ") values ("+strID+",N'"+ids[i].Replace("'","''") +"')";
                    session.execute(strSql);
                  }
                }
              }
              #endregion
              #region 枚举值
              if(fld.Type=="Enum" && fld.AllowEditEnum)
              {
                // The value is passed to FieldHelper.insertEnumItem with the enum's ID, only for
                // enums marked as editable.
                FieldHelper.insertEnumItem(Convert.ToString(fld.Value),fld.IDEnum);
              }
              #endregion
            }
          }
        }
        session.commit();
        #endregion
      }
      catch(Exception e)
      {
        // Logs the message, undoes every insert of this save and rethrows.
        log.Warn(e.Message);
        session.rollback();
        throw e;
      }
      finally
      {
        session.close();
      }
    }
  }
}
