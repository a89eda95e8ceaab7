/*
 * Holds one toolbar button of a business object as plain auto-properties, and is serializable like
 * the other data types here.
 */
using System;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// A toolbar button of a business object (sys_BoButton, sys_DefaultButton).
    /// </summary>
    [Serializable]
    public class BoButton
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Visible is an int, while ListVisible and CardVisible are bools.
        /// </summary>
        public int Visible { get; set; }
        public bool ListVisible { get; set; }
        public bool CardVisible { get; set; }
        public string ActionClazz { get; set; }
        public string NextObject { get; set; }
        public string NextButton { get; set; }
        public string Style { get; set; }
    }
}
