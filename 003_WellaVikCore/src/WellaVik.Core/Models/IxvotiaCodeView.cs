/*
 * A plain holder for one detection's display values: mostly text fields, an audible flag, a play
 * frequency and a StringBuilder for the time; nothing here computes or checks them.
 */
using System.Text;

namespace WellaVik.Core.Models
{
    public class IxvotiaCodeView
    {
        public bool IsAudible { get; set; }
        public int PlayFreq { get; set; }
        public string Code { get; set; }
        public string Sig { get; set; }
        public string Freq { get; set; }
        public string Threshold { get; set; }
        public string TOA { get; set; }
        public StringBuilder Time { get; set; }
        public string Prd { get; set; }
        public string Average { get; set; }
        public int DetectionNumber { get; set; }
        public string DetectionCnt { get; set; }
    }
}
