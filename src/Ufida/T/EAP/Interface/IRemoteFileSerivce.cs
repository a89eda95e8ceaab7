/*
 * Declares file operations by name and path: create is overloaded for text and bytes, reading is
 * split into get and getStr, and most calls report success as a bool.
 */
namespace Ufida.T.EAP.Interface
{
    public interface IRemoteFileSerivce
    {
        bool exist(string fileName);
        bool create(string fileName, string str);
        bool create(string fileName, byte[] buffer);
        bool append(string fileName, byte[] buffer);
        byte[] get(string fileName);
        string getStr(string fileName);
        bool mkdir(string path);
        bool rm(string path);
        bool del(string fileName);
        string[] GetFileName(string path);
        bool rename(string filenameold, string filenamenew);
    }
}
