/*
 * Reads business-object records generically: the object name resolves to a main table and a field
 * list, and find builds a select from that list and copies each column into the matching field. It
 * also resolves display text for single references and multi-references. Multi-references come
 * from a link table whose columns are "id" plus an object name, and are carried as
 * semicolon-joined id strings. The class also lists all ids of an object, checks whether a row
 * with a given field value exists and returns the server clock.
 */
using System;
using System.Collections;
using System.Text;

using Ufida.T.EAP.Interface;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Entity.DBhelper;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Aop.Imp;
using Ufida.T.EAP.Util;

namespace Ufida.T.EAP.Services
{
	class CommonFindService:ICommonFindService
	{
		private static readonly ILog log = LogManager.GetLogger("CommonFindService");

        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
		public Field[] find(String objectName, String id)
		{
            String TabName = BusinessObjectHelper.getObjectByName(objectName).MainTable ; 
			Field[] AllField = FieldHelper.getAllFieldByObject (objectName);
			// A null id returns the field definitions with no values filled in.
			if (id == null) return AllField;
			StringBuilder FieldNames = new StringBuilder();
			foreach (Field field in AllField)
			{
				// Multi-reference columns are selected as an empty placeholder named after the
				// field, which keeps result columns in the same order as AllField; fields with a
				// Function are selected as that expression under the field name.
				if (field.Type =="MulRef")
				{
					FieldNames.Append (field.Name).Append("='',");
				}
				else
				{
					if (field.Function == null ||field.Function =="") FieldNames.Append (field.Name).Append (",");
					else FieldNames.Append (field.Name).Append ("=(").Append (field.Function).Append ("),");
				}
			}
			FieldNames.Remove (FieldNames.Length - 1,1);
			try
			{
                System.Collections.IList Result = DBSessionFactory.getDBSession().find("select   " + FieldNames + " from " + TabName + " where id='" + escapeSql(id) + "'");
				// No row with this id gives null rather than the field array.
				if (Result.Count == 0) return null;
				
				IList values = (IList)Result[0];
				for(int i = 0 ; i< AllField.Length ; i++)
				{
					// Values are matched to fields by position; a database null becomes an empty
					// string.
					AllField[i].Value = values[i]==null?"":values[i].ToString ();
					String LinkObject = AllField[i].LinkObject;
					String RefDis = AllField[i].RefDispField;
					if (AllField[i].Type.Equals("Ref") && LinkObject != null && !LinkObject.Equals("") && AllField[i].Value !=null )
					{
							
						String DispValue = getRefDispFieldValue(LinkObject,RefDis,AllField[i].Value.ToString());
						AllField[i].RefDispFieldValue = DispValue;
					}
					else if(AllField[i].Type.Equals("MulRef") && LinkObject != null && !LinkObject.Equals("")  && AllField[i].Value !=null )
					{
						// The placeholder is replaced with the linked ids, e.g. "a;b;", and their
						// display values are joined the same way.
						AllField[i].Value  = this.getMulRefValue (objectName ,AllField[i].MulRefTable,AllField[i].LinkObject,id);
						if (AllField[i].Value !=null)
						{
							String DispValue = getMulRefDispFieldValue(LinkObject,RefDis,AllField[i].Value.ToString());
							AllField[i].RefDispFieldValue = DispValue;
						}
						else
						{
							AllField[i].RefDispFieldValue="";
						}

					}

                }
			}
			catch (DatabaseError dberror)
			{
				// Database errors are wrapped in a ServiceError naming the object; other errors
				// are logged and rethrown.
				log.Warn (dberror.Message);
				throw new ServiceError (objectName,"查找对象的字段错误",null ,dberror);
			}
			catch (BaseError baseError)
			{
				log.Warn (baseError.Message);
				throw baseError;
			}
			catch (Exception e)
			{
				log.Warn (e.Message);
				throw e;
			}

			return AllField;
		}

		private String getMulRefValue(String objectname,String mulRefTable,String refObject , String id)
		{
			if (id == null) return null;
			if (id.Equals(""))return null;
            // Column names are built from object names: objectname "X" and refObject "Y" read
            // column idY where idX equals the id. Each id is followed by a semicolon, including
            // the last.
            IList idList = DBSessionFactory.getDBSession().find("select id" + refObject + " from " + mulRefTable + " where id" + objectname + "='" + escapeSql(id) + "'");
			if (idList.Count == 0)return null;
			String ids = "";
			for(int i=0;i<idList.Count;i++)
			{
				IList row = (IList)idList[i];
				ids = ids + row[0].ToString()+";";
			}
			return ids;
		}


		private String getRefDispFieldValue(String linkObject, String refDispField , String id)
		{
			if (id == null) return null;
			if (id.Equals(""))return null;
			String tableName ;
			try
			{
				tableName = new BusinessObjectService().getObjectByName(linkObject).MainTable;
			}
			catch
			{
				// A link object that cannot be resolved is reported as a lost table.
				throw new ServiceError ("表"+linkObject+"已经丢失");
			}
            IList temp = DBSessionFactory.getDBSession().find("select   " + refDispField + " from " + tableName + " where id='" + escapeSql(id) + "'");

			if (temp.Count == 0) return null;
			
			IList result = (IList)temp[0];
			// Only the first column of the first row is used; null becomes an empty string.
			return result[0] == null ? "" : result[0].ToString ();
		}

		private String getMulRefDispFieldValue(String linkObject, String refDispField , String ids)
		{
			if (ids.Equals("")) return "";
			String tableName = new BusinessObjectService().getObjectByName(linkObject).MainTable;
			
			String[] values = ids.Split(';');
			String idString = "";
			foreach(String s in values)
			{
				// The trailing semicolon produces an empty last piece, which is skipped along with
				// any other empty piece.
				if (s.Equals(""))continue;
				idString = idString + "'" + escapeSql(s) +"',";
			}
			if (idString.Equals(""))return "";
			idString = idString.Substring(0,idString.Length -1);

            IList temp = DBSessionFactory.getDBSession().find("select   " + refDispField + " from " + tableName + " where id in (" + idString + ")");

			if (temp.Count == 0) return null;
			String result="";
			foreach(IList row in temp)
			{
				// Display values are joined with semicolons in the order the query returns them.
				result=result + row[0] + ";";
			}
			return result;
		}

        public IList findIDs(String objectName)
        {
            String TabName = new BusinessObjectService().getObjectByName(objectName).MainTable;
            IList Result = DBSessionFactory.getDBSession().find("select  id from " + TabName + "  ");            
            return Result;
        }
        public Boolean Isfind(String id, String field, String objectName)
        {
            String TabName = BusinessObjectHelper.getObjectByName(objectName).MainTable;
            // The field name goes into the SQL unquoted, so it must first match "id" or one of the
            // object's own fields.
            if (!isObjectField(objectName, field))
            {
                throw new ServiceError("字段" + field + "不存在");
            }
            String Sql = "Select * from " + TabName + " where " + field.Trim() + " = '" + escapeSql(id) + "'";
            IList Result = DBSessionFactory.getDBSession().find(Sql);
            if (Result.Count == 0) return false;
            else return true;

        }
        public DateTime getserverdate()
        {
            // Returns the local time of the server process.
            return System.DateTime.Now;
        }

		private static String escapeSql(String value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		private static bool isObjectField(String objectName, String field)
		{
			// The comparison trims the field and ignores case; "id" is accepted even if it is not
			// listed among the object's fields.
			if (field == null) return false;
			String name = field.Trim();
			if (String.Equals(name, "id", StringComparison.OrdinalIgnoreCase)) return true;
			foreach (Field f in FieldHelper.getAllFieldByObject(objectName))
			{
				if (f.Name != null && String.Equals(f.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
			}
			return false;
		}

	}
}
