/*
 * Holds the settings for a post-processing filter run: the algorithm choice, up to 20 CSV input
 * file paths, sensor tag info, selectable period strings and target periods with tolerance limits.
 * AddPeriod builds those limits. AssignedPeriod, PeriodOk and WindowOk test measured periods or
 * windows against them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace WellaVik.Core.Models
    {
    public class IxvotiaPostProcessFilterParams
        {
        public enum FilterType
        {
            SVP = 0,
            MinMode = 1,
            CompareTest =2
        }

        public enum TagCodeType
        {
            Normal = 0,
            SensorNormal = 1,
            SensorSinglePulse = 2,
            Temperature = 3,
            Depth = 4,
            TemperatureX = 5,
            DepthX = 6
        }

        public bool IsRemovingFilteredFromFinalData { get; set; }
        public bool IsUsingSensorTags { get; set; }
        public int CurrentNominalPeriodIdx { get; set; }
        public int FilterFileCnt { get; set; }
        public int MinSigStrength { get; set; }
        /// <summary>
        /// Counts periods added by AddPeriod; the list also holds one default entry from the
        /// constructor.
        /// </summary>
        private int _TargetPrdNum;

        public int TargetPrdNum => _TargetPrdNum;
        private readonly int _TypesAvailable = 2;
        public int TypesAvailable => _TypesAvailable;

        private readonly double _ErrorMargin = 0.15;
        public double ErrorMargin { get; }

        public FilterType FilterMethod { get; set; }

        private readonly IxvotiaSensorTagInfo _SensorTagInfo;
        public IxvotiaSensorTagInfo SensorTagInfo => _SensorTagInfo;

        private readonly ObservableCollection<string> _possiblePriItems;
        public ObservableCollection<string> PriList => _possiblePriItems;

        /// <summary>
        /// Fixed 20 slots indexed by source file number; unset slots stay null.
        /// </summary>
        private readonly string[] _CsvInputFiles = new string[20];
        public string[] CsvInputFiles => _CsvInputFiles;

        public struct TargetPeriod
        {
            public double dPeriod;
            public double dUpperLim;
            public double dLowerLim;
            public string  sPeriod;
        }
        readonly List<TargetPeriod> _TrgtPrds;
        public List<TargetPeriod>   TargetPrds => _TrgtPrds;

        public IxvotiaPostProcessFilterParams()
        {
            _TargetPrdNum = 0;
            // Starts with one all-zero TargetPeriod. AddPeriod inserts in front of it, so it stays
            // last and _TrgtPrds.Count is _TargetPrdNum + 1.
            _TrgtPrds = new List<TargetPeriod>()
            {
                new TargetPeriod
                {
                }
            };
            _SensorTagInfo = new IxvotiaSensorTagInfo();

            _possiblePriItems = new ObservableCollection<string>
            {
                "0.5",
                "1.0",
                "2.0",
                "3.0",
                "4.0",
                "5.0",
                "7.0",
                "7.5",
                "10.0",
                "15.0",
                "16.0",
                "30.0",
                "60.0"
            };
        }
        //Assign current period to predefined period
        public string AssignedPeriod(double prd)
        {
            // Requires at least one AddPeriod call, since index _TargetPrdNum - 1 must exist. The
            // fallback is the earliest added period, because newer ones go to the front. The loop
            // checks only added entries, uses inclusive bounds and takes the first match.
            string currentPeriod = _TrgtPrds[_TargetPrdNum - 1].sPeriod;
            for (int i = 0; i < _TargetPrdNum; i++)
            {
                if (prd >= _TrgtPrds[i].dLowerLim && prd <= _TrgtPrds[i].dUpperLim)
                {
                    currentPeriod = _TrgtPrds[i].sPeriod;
                    i = _TargetPrdNum;
                }
            }
            return currentPeriod;
        }
        //Adds a period to list to Target Periods
        public void AddPeriod(string period, FilterType filterOwner)
        {
            // Parsed with the invariant culture, so "7.5" reads the same under any locale. SVP
            // uses ±15%, so "10.0" gives 8.5 to 11.5; other filters give 6.51 to 13.0.
            double dperiod = Convert.ToDouble(period, CultureInfo.InvariantCulture);
            var targetPeriod = new TargetPeriod
            {
                sPeriod = period,
                dPeriod = dperiod
            };
            if (filterOwner == FilterType.SVP)
                targetPeriod.dLowerLim = dperiod - dperiod * _ErrorMargin;
            else
                targetPeriod.dLowerLim = dperiod * 0.651;
            if (filterOwner == FilterType.SVP)
                targetPeriod.dUpperLim = dperiod + dperiod * _ErrorMargin;
            else
                targetPeriod.dUpperLim = dperiod * 1.3;
            // Inserting at index 0 puts the newest period first, so it wins where ranges overlap
            // in the lookups.
            _TrgtPrds.Insert(0, targetPeriod);
            _TargetPrdNum++;
        }


        //Check evelope of period
        public bool PeriodOk(double prd)
        {
            bool currentPeriod = false;
            // Strict bounds mean the trailing zero entry never matches. On a match,
            // CurrentNominalPeriodIdx records the list index and setting i ends the loop.
            for (int i = 0; i < _TrgtPrds.Count; i++)
            {
                if (prd > _TrgtPrds[i].dLowerLim && prd < _TrgtPrds[i].dUpperLim)
                {
                    currentPeriod = true;
                    CurrentNominalPeriodIdx = i;
                    i = _TrgtPrds.Count;
                }
            }
            return currentPeriod;
        }
        //Returns true if a window falls within the evelpe of the window
        public bool WindowOk(double estPRI, int hitNum, double window)
        {
            bool currentPeriod = false;
            // Tolerance grows with hit count; margin and skew are both 5% of estPRI. For estPRI 2
            // and hitNum 3, the window must lie in 5.6 to 6.4 inclusive.
            double dMargin = estPRI * 0.05;             //Use this initially, this is zero skew
            double dSkew = dMargin;                     //Use this initially, skew is a litle bit greater for more hits

            double dNewMax = hitNum * estPRI + (dMargin + (hitNum * dSkew));
            double dNewMin = hitNum * estPRI - (dMargin + (hitNum * dSkew));
            if (window >= dNewMin && window <= dNewMax)
            {
                currentPeriod = true;
            }
            return currentPeriod;
        }
    }
}
