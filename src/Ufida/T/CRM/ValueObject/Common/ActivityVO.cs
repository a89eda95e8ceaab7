using System;
using System.Collections;
using Ufida.T.EAP.DataStruct;

namespace Ufida.T.CRM.ValueObject.Common
{
    /// <summary>
    /// An activity of the calendar (CRM_Activity), with its customers (CustomerVO) and contact
    /// people (CustomerContactManVO); dates and times are text as the table holds them.
    /// </summary>
    [Serializable]
    public class ActivityVO
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public VOEnum Type { get; set; }
        public string StartDate { get; set; }
        public string StartTime { get; set; }
        public string Duration { get; set; }
        public string EndDate { get; set; }
        public string EndTime { get; set; }
        public string Adress { get; set; }
        public VOEnum PRI { get; set; }
        public bool IsRemind { get; set; }

        /// <summary>
        /// "unit-amount" ahead of the start: unit 01 minutes, 02 hours, 03 days.
        /// </summary>
        public VOEnum RemindTime { get; set; }
        public bool IsFullDay { get; set; }
        public string Description { get; set; }
        public VOEnum Status { get; set; }
        public VOEnum FixedMode { get; set; }
        public bool IsEmail { get; set; }
        public bool IsHistory { get; set; }
        public string ParentID { get; set; }
        public string Created { get; set; }
        public string CreatedBy { get; set; }
        public string Updated { get; set; }
        public string UpdatedBy { get; set; }
        public IList Customer { get; set; }
        public IList CustomerContactMan { get; set; }
    }
}
