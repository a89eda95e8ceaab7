using System;

namespace Ufida.T.CRM.ValueObject.Common
{
    /// <summary>
    /// A customer (CRM_Customer), as an activity names it.
    /// </summary>
    [Serializable]
    public class CustomerVO
    {
        private string id;
        private string name;

        public string ID { get { return id; } set { id = value; } }
        public string Name { get { return name; } set { name = value; } }
    }
}
