/*
 * Deletes one bill and its item rows by id, using table names looked up from the object's metadata
 * and its BillItem object, inside one transaction.
 */
using System;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.Aop.Imp;
using Ufida.T.EAP.Utils;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Entity.DBhelper;


namespace Ufida.T.EAP.Services
{
  /// <summary> 
  /// Summary description for CommonBillDelService. 
  /// </summary> 
  internal class CommonBillDelService:ICommonBillDelService
  {
    private static readonly ILog log = LogManager.GetLogger("CommonBillDelService");
    public void delete(string objectName,string id)
    {
      ObjectAttr obj=new BusinessObjectService().getObjectByName(objectName);
      ObjectAttr billItemObj=new BusinessObjectService().getObjectByName(obj.BillItem);

      // Doubling single quotes keeps the id inside the quoted SQL literals below.
      string safeId=id==null?null:id.Replace("'","''");
      DBSession session = DBSessionFactory.getDBSession();
      try
      {
        session.beginTransaction();
        // Item rows are deleted first, matched on the item object's reference field; the header
        // row follows.
        session.execute("delete from "+billItemObj.MainTable+" where  "+billItemObj.BillItemRefField+"='"+safeId+"'");
        session.execute("delete from "+obj.MainTable+" where id='"+safeId+"'");
        session.commit();
      }
      catch(DatabaseError e)
      {
        log.Warn(e.Message);
        // Rolling back undoes the item delete if a later step failed; the error is then rethrown.
        session.rollback();
        throw e;
      }
      finally
      {
        // Runs on success and failure alike.
        session.close();
      }
    }
  }
}
