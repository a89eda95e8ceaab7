/*
 * A serializable index record of one attached file: its id, the instance it belongs to, its name,
 * title, type, creator, times and size, without the content.
 */
using System;

namespace Ufida.T.EAP.Interface.dict
{
    /// <summary>
    /// The index of a file attached to an object instance (ObjectID); its content is kept apart.
    /// </summary>
    [Serializable]
    public class AttchFile
    {
        /// <summary>
        /// The key that IAttchFileService.getFileContent and setFileContent take, because the
        /// content is read and written apart from this record.
        /// </summary>
        private string fileID;
        private string objectID;
        private string fileName;
        private string title;
        private string fileType;
        private string creater;
        /// <summary>
        /// Both dates are value types, so a date never set reads as DateTime.MinValue, not null.
        /// </summary>
        private DateTime createDate;
        private DateTime updateDate;
        private long fileSize;

        public string FileID { get { return fileID; } set { fileID = value; } }
        public string ObjectID { get { return objectID; } set { objectID = value; } }
        public string FileName { get { return fileName; } set { fileName = value; } }
        public string Title { get { return title; } set { title = value; } }
        public string FileType { get { return fileType; } set { fileType = value; } }
        public string Creater { get { return creater; } set { creater = value; } }
        public DateTime CreateDate { get { return createDate; } set { createDate = value; } }
        public DateTime UpdateDate { get { return updateDate; } set { updateDate = value; } }
        public long FileSize { get { return fileSize; } set { fileSize = value; } }
    }
}
