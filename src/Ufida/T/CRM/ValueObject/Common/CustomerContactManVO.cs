using System;

namespace Ufida.T.CRM.ValueObject.Common
{
    /// <summary>
    /// A customer's contact person (CRM_CustomerContactMan), as an activity names it.
    /// </summary>
    [Serializable]
    public class CustomerContactManVO
    {
        private string id;
        private string name;

        public string ID { get { return id; } set { id = value; } }
        public string Name { get { return name; } set { name = value; } }
    }
}
