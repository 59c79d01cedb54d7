/*
 * GetWorklist turns each row of its tbltermine query into one of these through DataTableToList;
 * ExamDate is the column that query filters on.
 */
using System;

namespace Calratro.Model.Domain
{
    /// <summary>An appointment of the table tbltermine.</summary>
    public class Tbltermine
    {
        public string PatientID { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public DateTime PatDOB { get; set; }
        public string Sex { get; set; }
        public DateTime ExamDate { get; set; }
    }
}
