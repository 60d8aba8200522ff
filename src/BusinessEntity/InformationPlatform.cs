using System;
using System.Collections.Generic;

namespace Kingdee.BOS.BusinessEntity.InformationCenter.InformationPlatform
{
    /// <summary>The credentials the synchro timer hands to each run.</summary>
    public class SynchroInformationState
    {
        public string AppId { get; set; }
        public string AppSecret { get; set; }
        public string Salt { get; set; }
    }
}

namespace Kingdee.BOS.BusinessEntity.InformationCenter.InformationPlatform.Dto
{
    /// <summary>A reply of the information platform: Code 200 on success, Data as JSON text.</summary>
    public class InformationResponse
    {
        public int Code { get; set; }
        public string Data { get; set; }
    }

    public class SynchroInformationData
    {
        public bool IsUpdated { get; set; }
        public List<Information> CloudInformations { get; set; }
        /// <summary>Cloud ids of the demoted infos to put back on.</summary>
        public List<int> ReservedInfoIds { get; set; }
        public List<SourceRecipient> Recipients { get; set; }
    }

    /// <summary>A recipient as the information platform sends it, with its users.</summary>
    public class SourceRecipient
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool HasAdmin { get; set; }
        public bool IsAll { get; set; }
        public DateTime UpdateTime { get; set; }
        public List<string> Receivers { get; set; } = new List<string>();
        public List<string> Rejecters { get; set; } = new List<string>();
    }

    /// <summary>A row of T_BAS_INFORECIPIENT.</summary>
    public class Recipient
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool IsAll { get; set; }
        public bool HasAdmin { get; set; }
        public DateTime UpdateTime { get; set; }
        public DateTime SychroTime { get; set; }
    }
}
