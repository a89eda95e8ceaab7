/*
 * Stores attachments in sys_userfile. Each row holds a file's metadata, keyed by file id and
 * linked to its owner by objectid, plus the binary content in a filecontent column. A file is
 * created in two steps: addFile inserts the metadata, and setFileContent writes the bytes.
 * getFiles lists metadata without loading content, and getFileContent fetches the bytes by id when
 * needed. Each call takes its own session from DBSessionFactory, so separate calls share no
 * transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Interface.dict;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Utils;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Aop.Imp;

namespace Ufida.T.EAP.Services.coreServices
{
  public class AttchFileService:IAttchFileService
  {
    private static readonly ILog log = LogManager.GetLogger("AttchFileService");
    /**得到某个对象实例某项目附件的索引*/
    [ServiceMethod(CompressionLevel=CompressionLevel.None)]
    public AttchFile[] getFiles(string ObjectName)
    {
      // The objectid column is selected but not copied, so ObjectID is not set on the returned
      // files. Dates and size are parsed from their text form, so an unparsable value throws.
      IList lst = DBSessionFactory.getDBSession().find("select id,objectid,filename,filetitle,filetype,userid,createdate,updatedate,filesize from sys_userfile where objectid='"+SqlText(ObjectName)+"'");
      if(lst.Count<0)
        return null;
      // With no matching rows, an empty array is returned.
      AttchFile[] aFile=new AttchFile[lst.Count];
      for(int i=0;i<lst.Count;i++)
      { 
        IList li=(IList)lst[i];
        aFile[i] =new AttchFile();
        aFile[i].FileID=li[0].ToString();
        aFile[i].FileName=li[2].ToString();
        aFile[i].Title=li[3].ToString();
        aFile[i].FileType=li[4].ToString();
        aFile[i].Creater=li[5].ToString();
        aFile[i].CreateDate=DateTime.Parse(li[6].ToString());
        aFile[i].UpdateDate=DateTime.Parse(li[7].ToString());
        aFile[i].FileSize=long.Parse(li[8].ToString());
      }
      return aFile;
    }
    [ServiceMethod(CompressionLevel=CompressionLevel.None)]
    public byte[] getFileContent(string FileID)
    {
      // Returns null when no row has this id; otherwise the column is cast to byte[].
      IList lst = DBSessionFactory.getDBSession().find("select filecontent from sys_userfile where id='"+SqlText(FileID)+"'");
      if(lst.Count<=0)
        return null;
      IList li=(IList)lst[0];
      return (byte[])li[0] ;
    }
    public void setFileContent(string FileID,byte[] fileContent)
    {
      // The bytes are bound as the @filecontent parameter instead of being written into the SQL
      // text.
      string sql="update sys_userfile set filecontent=@filecontent where id='"+SqlText(FileID)+"'";
      DBSessionFactory.getDBSession().executeNonQueryWithImage(sql,"filecontent",fileContent);
    }
    public void addFile(AttchFile aFile)
    {
      string sql;
      // createdate comes from the caller's DateTime formatted by ToString, while updatedate is set
      // by the database's getdate(). The content is left for setFileContent.
      sql="insert into sys_userfile(id,objectid,filename,filetitle,filetype,userid,createdate,updatedate,filesize) values('"+
        SqlText(aFile.FileID)+"','"+SqlText(aFile.ObjectID)+"','"+SqlText(aFile.FileName) +"','"+SqlText(aFile.Title) +"','"+SqlText(aFile.FileType) +"','"+SqlText(aFile.Creater)+"','"+
        aFile.CreateDate+"',getdate(),"+aFile.FileSize+")";
      DBSessionFactory.getDBSession().execute(sql);
    }

    public void delFile(AttchFile aFile)
    {
      // Content lives in the same row, so deleting by id removes the metadata and the bytes
      // together.
      DBSessionFactory.getDBSession().execute("delete sys_userfile where id='"+SqlText(aFile.FileID)+"'");
    }

    public void updateFile(AttchFile aFile)
    {
      // Uses named parameters. Content and createdate are left as they are, and updatedate is
      // reset to the database time.
      string sql="update sys_userfile set filename=@filename,filetitle=@filetitle,filetype=@filetype,filesize=@filesize,updatedate=getdate() where id=@id";
      DBSessionFactory.getDBSession().execute(sql,"filename",aFile.FileName,"filetitle",aFile.Title,"filetype",aFile.FileType,"filesize",aFile.FileSize,"id",aFile.FileID);
    }

    private static string SqlText(string value)
    {
      return value==null?null:value.Replace("'","''");
    }
  }
}
