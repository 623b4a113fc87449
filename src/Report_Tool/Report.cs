using System;
using System.Collections.Generic;

namespace Report_Tool
{
    public class Report
    {
        /// <summary>
        /// The query of the report's link, such as "?id=12", appended to "/report/other".
        /// </summary>
        public string URL { get; set; }
        public DateTime CreatedOn { get; set; }
        public ResourcesArgs ResourcesInvolved { get; set; }
    }

    public class TransferReport : Report
    {
        public PlayerInfoArgs Sender { get; set; }
        public PlayerInfoArgs Receiver { get; set; }
    }

    public class TroopReport : Report
    {
        public PlayerInfoArgs Attacker { get; set; }
        public PlayerInfoArgs Defender { get; set; }
        public List<int> AttackerTroops { get; set; }
        public List<int> DefenderTroops { get; set; }
    }

    public class PlayerInfoArgs
    {
        public string PlayerName { get; set; }
        public string Alliance { get; set; }
        public string Village { get; set; }
    }

    public class ResourcesArgs
    {
        public int Lumber { get; set; }
        public int Clay { get; set; }
        public int Iron { get; set; }
        public int Crop { get; set; }
    }
}
