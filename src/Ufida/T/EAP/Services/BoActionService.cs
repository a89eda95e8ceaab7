/*
 * Manages the toolbar buttons each business object keeps in sys_BoButton and the shortcut menu in
 * Sys_ShortCutMenu. For users other than admin, both lists are cut down to the button names
 * granted to them in SYS_UserButtons. saveBoButton replaces an object's whole button set in one
 * transaction and then broadcasts a change notice. The read methods map query rows by column
 * position into BoButton or TMenuItem arrays. getBoButtonByObjectName and GetShortCutMenuByObject
 * both rely on getUserButtons, whose special result "AllButtons" turns filtering off. Text values
 * pass through SqlText before being concatenated into SQL.
 */
using System;
using System.Collections;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Aop.Imp;
using Ufida.T.EAP.Utils;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.Entity.DBhelper;
using Ufida.T.EAP.Logging;
namespace Ufida.T.EAP.Services
{
  /// <summary> 
  /// Summary description for BoActionService. 
  /// </summary> 
  public class BoActionService:IBoActionService
   {
       /// <summary>
       /// Shared by all instances; written to only when saveBoButton fails, just before it rolls
       /// back.
       /// </summary>
       private static readonly ILog log = LogManager.GetLogger("BoActionService"); 
    /// <summary>
    /// The order of btn becomes the stored lPos: the button at index i is saved with position i, so
    /// reordering the array reorders the toolbar. Buttons not present in btn are deleted, so an
    /// empty array removes every button of the object.
    /// </summary>
    public void saveBoButton(string objectName,BoButton[] btn)
    {
      UserSession us = SessionManager.getSession();
      DBSession session = DBSessionFactory.getDBSession();
      try
      {
        string language=us.getAttribute("lang").ToString();
        if(language.StartsWith("_"))
          language=language.Substring(1);
        // One transaction covers every upsert and the final delete, so a failure on any button
        // rolls back the whole set.
        session.beginTransaction();
        // Collects the escaped IDs, each quoted and followed by a comma, to build the NOT IN list
        // for the delete.
        string id = "";
        for(int i=0;i<btn.Length;i++)
        { 
          string cmd="if exists (select 1 from sys_bobutton where id = '"+SqlText(btn[i].ID)+"' and object ='"+SqlText(objectName)+"')";
          // Visible is written as its raw number, while the ListVisible and CardVisible booleans
          // become 1 or 0.
          string cmdInsert="insert into sys_BoButton(id,object,name,title,lVisible,lListVisible,lCardVisible,lPos,actionclazz,nextobject,nextbutton,style)"+
            "values('"+SqlText(btn[i].ID)+"','"+SqlText(objectName)+"','"+SqlText(btn[i].Name) +"','"+SqlText(btn[i].Title)+"',"+btn[i].Visible
            +","+(btn[i].ListVisible==true?1:0)+","
            +(btn[i].CardVisible==true?1:0)+","
            +i +",'"+SqlText(btn[i].ActionClazz)+"','"+SqlText(btn[i].NextObject)+"','"+SqlText(btn[i].NextButton)+"','"+SqlText(btn[i].Style)+"');" ;
          string cmdUpdate="update sys_bobutton set name='"+SqlText(btn[i].Name)+"',title='"+SqlText(btn[i].Title)+"',lvisible="+btn[i].Visible+",lListVisible="+(btn[i].ListVisible==true?1:0)+",lCardVisible="+(btn[i].CardVisible==true?1:0)+
            ",lPos="+i.ToString()+",actionClazz='"+SqlText(btn[i].ActionClazz)+"',nextobject='"+SqlText(btn[i].NextObject)+"',nextbutton='"+SqlText(btn[i].NextButton)+"',style='"+SqlText(btn[i].Style)+
            "' where id='"+SqlText(btn[i].ID)+"' and object='"+SqlText(objectName)+"'";
          // One batch per button updates the row when the (id, object) pair exists and inserts it
          // otherwise. A button with the same ID under another object is not touched.
          string cmdtotal=cmd+" begin "+cmdUpdate+" end else begin "+cmdInsert+"end ";
          session.execute(cmdtotal);
          id=id+"'"+SqlText(btn[i].ID)+"'"+",";
        }
        // Example: buttons "new" and "save" give "'new','save'," and then "'new','save'". With no
        // buttons, id stays empty and the NOT IN clause is left out, so all rows of the object are
        // deleted.
        if(id.Length>0)
          id= id.Remove(id.Length-1);
        session.execute("delete from sys_BoButton where object='"+SqlText(objectName)+"'"+(id.Length>0?" and id not in("+id+")":""));
        session.commit();
        // Runs only after a successful commit, so a failed save sends no notice.
        Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null,objectName,"buttons_changed",Ufida.T.EAP.Aop.Imp.BroadCastTarget.ABC);
      }
      catch(Exception e)
      {
        // Logs only the message, undoes the transaction and rethrows with the original stack.
        log.Warn(e.Message);
        session.rollback();
        throw;
      }
      finally
      {
        // Runs on both success and failure, so the session is always released.
        session.close();
      }
    }
    /// <summary>
    /// Reads the global sys_DefaultButton template, with no object or user filter, in lPos order.
    /// The column order of the select must match the indices 0 to 9 read below.
    /// </summary>
    public BoButton[] getDefaultButton()
    {
      UserSession us = SessionManager.getSession();
      string cmd="";
      string language=us.getAttribute("lang").ToString();
        if(language.StartsWith("_"))
          language=language.Substring(1);
      cmd="select name,gettitle,lVisible,lListVisible,lCardVisible,actionclazz,nextobject,nextbutton ,style,id from sys_DefaultButton  order by lPos";
      IList ilist=DBSessionFactory.getDBSession().find(cmd);
      BoButton[] btn=new BoButton[ilist.Count];
      for(int i=0;i<btn.Length;i++)
      { 
        IList li=(IList)ilist[i];
        btn[i]=new BoButton();
        btn[i].Name=li[0].ToString();
        btn[i].Title=li[1].ToString();
        // Only lVisible is checked for null, and a null maps to 0.
        btn[i].Visible=li[2]==null?0:StringUtils.object2int(li[2].ToString());
        // The flag is true only when the value converts to exactly 1.
        btn[i].ListVisible=StringUtils.object2int(li[3].ToString())==1?true:false;
        btn[i].CardVisible=StringUtils.object2int(li[4].ToString())==1?true:false;
        btn[i].ActionClazz=li[5].ToString();
        btn[i].NextObject=li[6].ToString();
        btn[i].NextButton=li[7].ToString();
        btn[i].Style=li[8].ToString();
        btn[i].ID=li[9].ToString();
      }
      return btn;
    }
    /// <summary>
    /// admin gets every button of the object. Other users get only their granted names, unless
    /// getUserButtons returns "AllButtons". Non-admin results always end with two fixed buttons,
    /// refresh and cancel.
    /// </summary>
    public BoButton[] getBoButtonByObjectName(string objectName)
    {
      UserSession us = SessionManager.getSession();
      string cmd="";
      string language=us.getAttribute("lang").ToString();
        if(language.StartsWith("_"))
          language=language.Substring(1);
      cmd="select name,gettitle,lVisible,lListVisible,lCardVisible,actionclazz,nextobject,nextbutton ,style,Sys_Bobutton.id from sys_BoButton  where object='"+SqlText(objectName)+"' order by lPos";
      LoginUser u=(LoginUser)us.getAttribute("user");
      if(u.LoginID!="admin")
      {
        // Turns "new,save," into "new','save','", so the clause becomes in('new','save',''), and
        // the empty last name matches nothing. A user with no grants gets in(''), which returns no
        // rows, leaving only the two fixed buttons.
        string buttons=getUserButtons(objectName).Replace(",","','");
        if(buttons!="AllButtons")
          cmd="select name,getTitle,lVisible,lListVisible,lCardVisible,actionclazz,nextobject,nextbutton ,style ,Sys_Bobutton.id from sys_BoButton where object='"+SqlText(objectName)+"' and name in('"+buttons+"') order by lPos";
      }
      IList ilist=DBSessionFactory.getDBSession().find(cmd);
      BoButton[] btn=null;
      // The two extra slots are filled after the loop with the fixed buttons.
      if(u.LoginID!="admin")
        btn=new BoButton[ilist.Count+2];
      else
        btn=new BoButton[ilist.Count];
      for(int i=0;i<ilist.Count;i++)
      { 
        IList li=(IList)ilist[i];
        btn[i] =new BoButton();
        btn[i].Name=li[0].ToString();
        btn[i].Title=li[1].ToString();
        btn[i].Visible=li[2]==null?0:StringUtils.object2int(li[2].ToString());
        btn[i].ListVisible=StringUtils.object2int(li[3].ToString())==1?true:false;
        btn[i].CardVisible=StringUtils.object2int(li[4].ToString())==1?true:false;
        btn[i].ActionClazz=li[5].ToString();
        btn[i].NextObject=li[6].ToString();
        btn[i].NextButton=li[7].ToString();
        btn[i].Style=li[8].ToString();
        btn[i].ID=li[9].ToString();
      }
      if(u.LoginID!="admin")
      {
        // The two fixed buttons are built in code, not read from the database, and are always
        // visible in both list and card views.
        btn[btn.Length-2] = new BoButton();
        btn[btn.Length-2].Name = "buttonrefresh";
        btn[btn.Length-2].Title="刷新";
        btn[btn.Length-2].Visible=1;
        btn[btn.Length-2].ListVisible=true;
        btn[btn.Length-2].CardVisible=true;
        btn[btn.Length-1]=new BoButton();
        btn[btn.Length-1].Name="buttoncancel";
        btn[btn.Length-1].Title="取消";
        btn[btn.Length-1].Visible=1;
        btn[btn.Length-1].ListVisible=true;
        btn[btn.Length-1].CardVisible=true;
        // Only us_english gets English titles; every other language keeps the titles set above.
        if(u.Language=="us_english")
        {
          btn[btn.Length-2].Title="Refresh";
          btn[btn.Length-1].Title="Cancel";
        }
      }
      return btn;
    }
    
    //快捷键是固定的
    string[] shortKyes=new string[]{"view","buttonnew","buttondel","buttonsave","buttonoutput","buttonprint"};
    public TMenuItem[] GetShortCutMenuByObject(string objectName)
    {

      string cmd="select name,getTitle,parent,lLevel,lPos from Sys_ShortCutMenu  where object='"+SqlText(objectName)+"' order by lLevel,lPos";
      UserSession us = SessionManager.getSession();
      LoginUser u=(LoginUser)us.getAttribute("user");
      if(u.LoginID!="admin")
      {
        string buttons=getUserButtons(objectName).Replace(",","','");
        string notAuthButtons="";
        // The leading "','" makes every name, including the first, bounded by delimiters. Example:
        // "new','save','" becomes "','new','save','", which contains "','save','" but not
        // "','sav','". Names not found are collected as unauthorised.
        foreach(string name in shortKyes)
        {
          if(!("','"+buttons).Contains("','"+name+"','"))
            notAuthButtons=notAuthButtons+name+",";
        }
        // Example: if only buttonnew and buttonsave are granted, this yields
        // "view','buttondel','buttonoutput','buttonprint','", and those names are excluded by not
        // in.
        notAuthButtons=notAuthButtons.Replace(",","','");
          // With "AllButtons" the unfiltered query from above is kept, even though notAuthButtons
          // was computed.
          if(buttons!="AllButtons")
            cmd="select name,getTitle,parent,lLevel,lPos from Sys_ShortCutMenu  where object='"+SqlText(objectName)+"' and name not in ('"+notAuthButtons+"') order by lLevel,lPos";
      }
      IList ilist=DBSessionFactory.getDBSession().find(cmd);
      TMenuItem[] menu=new TMenuItem[ilist.Count];
      int i=0;
      foreach(IList li in ilist)
      { 
        menu[i] =new TMenuItem();
        menu[i].Name=li[0].ToString();
        menu[i].Title=li[1].ToString();
        // A null parent becomes "", which marks a top-level item.
        menu[i].Parent=li[2]==null?"":li[2].ToString();
        menu[i].Level=StringUtils.object2int(li[3]);
        menu[i].LPos=StringUtils.object2int(li[4]);
        i++;
      }
      return menu;
    }

    /// <summary>
    /// Joins the buttons column of every row for the current user and object, adding a comma after
    /// each. It returns "" when there are no rows. If the joined text contains "AllButtons,", it
    /// returns just "AllButtons", which the callers test for to skip filtering.
    /// </summary>
    public string getUserButtons(string objName)
    {
      UserSession us = SessionManager.getSession();
      LoginUser u=(LoginUser)us.getAttribute("user");
      string sql="select buttons from SYS_UserButtons where Userid='"+SqlText(u.UserID)+"' and objectname='"+SqlText(objName)+"'";
      IList ils=DBSessionFactory.getDBSession().find(sql);
      int i;
      string s="";
      for(i=0;i<ils.Count;i++)
      {
        IList li=(IList)ils[i];
        s=s+li[0].ToString()+",";
      }
      if(s.Contains("AllButtons,"))
        return "AllButtons";
      else
        return s;
    }

    /// <summary>
    /// Returns raw rows for every object, each an inner list in the order object, name,
    /// actionclazz, nextobject, nextbutton; callers read them by position.
    /// </summary>
    public IList GetActionMapButton()
    {
      string sql = "select object,name,actionclazz,nextobject,nextbutton from sys_boButton";
      IList list = DBSessionFactory.getDBSession().find(sql);
      return list;
    }

    /// <summary>
    /// Doubles single quotes so the value can sit inside a '...' literal. Null stays null, and
    /// string concatenation turns it into empty text.
    /// </summary>
    private static string SqlText(string value)
    {
      return value==null?null:value.Replace("'","''");
    }
  }
}
