/*
 * Carries a filter run's progress to an IProgress consumer: file indices, counts, the current line
 * number, two timing values and three status enums. The filter code reuses one instance across
 * reports, so fields keep their last value until overwritten.
 */
namespace WellaVik.Core.Models
{
    public class IxvotiaProgressReport
    {
        public bool IsReporting { get; set; }
        public int  CurrentLineNumber { get; set; }
        public int CurrentSourceFileIdx { get; set; }
        public int CurrentSubFileIdx { get; set; }
        public int     LogFileCount { get; set; }
        public int     PartitionFileCount { get; set; }
        public int PercentageComplete { get; set; }
        public long TimeMs_A { get; set; }
        public long TimeMs_B { get; set; }

        public IxvotiaTridentParsedFiles IxvotiaTridentParsedFiles { get; set; }

        public string FilterProgressMessage { get; set; } = "";
        public string FilterStatusMessage { get; set; } = "";

        public IxvotiaFilterStatus.PartitionFileStatus  FilterPartitionFileStatus { get; set; }
        public IxvotiaFilterStatus.MessageStatus        FilterMsgStatus { get; set; }
        public IxvotiaFilterStatus.FilterRunStatus      RunStatus { get; set; }
    }
}
