/*
 * Holds a filter job's display fields: its name, action, file number as text, and a status that
 * starts as "Preparing to Filter".
 */
using System;

namespace WellaVik.Core.Models
{
    public class FilterFile
        {
        public FilterFile(string name, int number, string action)
            {
            Name = name;
            Action = action;
            FileNumber = Convert.ToString(number);
            Status = "Preparing to Filter";
            }

        public string Action { get; set; }
        public string FileNumber { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        }
}
