/*
 * Declares reading a record's fields by id, listing an object's ids, the Isfind check (signed as
 * in ICommonDelService), and the server's date.
 */
using System;
using System.Collections;

namespace Ufida.T.EAP.Interface
{
    public interface ICommonFindService
    {
        Field[] find(string objectName, string id);
        IList findIDs(string objectName);
        bool Isfind(string id, string field, string objectName);
        DateTime getserverdate();
    }
}
