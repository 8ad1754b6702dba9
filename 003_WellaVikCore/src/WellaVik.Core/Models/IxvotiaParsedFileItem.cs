/*
 * Describes one parsed file handed to the filter: its name, header, and log and partition numbers,
 * which start at 0 and 1, plus text forms of those numbers.
 */
using System;

namespace WellaVik.Core.Models
{
    public class IxvotiaParsedFileItem
        {
        public IxvotiaParsedFileItem()
        {
        LogNum = 0;
            PartitionNum = 1;
        }

        public int LogNum { get; set; }
        public int PartitionNum { get; set; }
        public string FileName { get; set; }
        public string LogNumTxt => Convert.ToString(LogNum);

        public string PartitionNumTxt => Convert.ToString(PartitionNum);
        public IxvotiaCsvHdrIn CsvHdrIn { get; set; } = new IxvotiaCsvHdrIn();
        }
    }
