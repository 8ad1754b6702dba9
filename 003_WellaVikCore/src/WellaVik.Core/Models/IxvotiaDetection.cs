namespace WellaVik.Core.Models
{
    //IxvotiaDetection is the acquisition class.
    public class IxvotiaDetection
    {
        /// <summary>
        /// Every field is kept as raw text; nothing in this class parses or checks it.
        /// </summary>
        public string Code { get; set; }
        public string Crc { get; set; }
        public string Sig { get; set; }
        public string Freq { get; set; }  //set by on-the-fly fetching of intra-line; leave it.
        public string Time { get; set; }
        public string Thres { get; set; }
        public string Lat { get; set; }
        public string Long { get; set; }
        public string AcqTime { get; set; }
    }
}
