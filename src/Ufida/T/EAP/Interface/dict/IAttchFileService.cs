/*
 * Declares the listing, adding, updating and deleting of AttchFile records, and the reading and
 * writing of each file's bytes by FileID.
 */
namespace Ufida.T.EAP.Interface.dict
{
    public interface IAttchFileService
    {
        AttchFile[] getFiles(string ObjectName);
        byte[] getFileContent(string FileID);
        void setFileContent(string FileID, byte[] fileContent);
        void addFile(AttchFile aFile);
        void delFile(AttchFile aFile);
        void updateFile(AttchFile aFile);
    }
}
