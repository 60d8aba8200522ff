using System;
using System.Collections.Generic;
using Kingdee.BOS.JSON;

namespace Kingdee.BOS.BusinessEntity.InformationCenter.PushPlatform.Dto
{
    /// <summary>A reply of the cloud push platform.</summary>
    public class Response<T> where T : class
    {
        public int errcode { get; set; }
        public string description { get; set; }
        public ResponseData<T> data { get; set; }
    }

    public class ResponseData<T>
    {
        public List<T> list { get; set; }
        public Url more_url { get; set; }
    }

    public class ShieldResponse
    {
        public int errcode { get; set; }
        public string description { get; set; }
        public bool success { get; set; }
    }

    public class Url
    {
        public string code_param { get; set; }
        public string value { get; set; }
        public string client_id { get; set; }
    }

    public class ActivityCard
    {
        public string id { get; set; }
        public string image { get; set; }
        public string title { get; set; }
        public bool closable { get; set; }
        public Url url { get; set; }
    }

    public class Course
    {
        public string id { get; set; }
        public string image { get; set; }
        public int course_id { get; set; }
        public int broad_count { get; set; }
        public string title { get; set; }
        public bool closable { get; set; }
        public Url url { get; set; }
        public string desc { get; set; }
    }

    public class Knowledge
    {
        public string id { get; set; }
        public string title { get; set; }
        public bool closable { get; set; }
        public Url url { get; set; }
    }

    public class InfoBase
    {
        public string id { get; set; }
        public string title { get; set; }
        public string image { get; set; }
        public bool closable { get; set; }
        public Url url { get; set; }
        public string content { get; set; }
    }

    /// <summary>The client a request comes from, sent to the cloud as visit_source.</summary>
    public enum Source
    {
        Invalid = -1,
        None = 0,
        PCWeb = 1,
        Desktop = 2,
        MobileWeb = 3,
        APP = 4,
    }

    public enum SeriesCode
    {
        Activity,
        Sustain,
        OnPremiseStandard,
        PublicCloud,
    }

    public enum CategoryCode
    {
        KingdeeCloud,
        IOpen,
    }

    /// <summary>A location of the cloud push platform; its name is a part of the content path.</summary>
    public enum LocationCode
    {
        LoginWindow,
        LoginMsg,
        PopRemind,
        BackgroundImage,
        Knowledge,
        Course,
        ActivityCard,
    }

    public enum Category
    {
        Invalid,
        LoginWindow,
        PopRemind,
        BackgroundImage,
        activities,
        courses,
        knowledges,
    }

    /// <summary>The cloud's number for the kind of shield.</summary>
    public enum ShieldType
    {
    }

    /// <summary>The cloud's number for the unit of the shield's duration.</summary>
    public enum ShieldUnit
    {
    }
}

namespace Kingdee.BOS.BusinessEntity.InformationCenter.PushPlatform.Repository
{
    using Kingdee.BOS.BusinessEntity.InformationCenter.PushPlatform.Dto;

    /// <summary>A row of T_BAS_INFOREQUESTS: one a user, category and source.</summary>
    public class InfoRequest
    {
        public int FID { get; set; }
        public int FCategroy { get; set; }
        public int FSource { get; set; }
        public string FUID { get; set; }
        public long FUserID { get; set; }
        public DateTime FRequestTime { get; set; }
    }

    /// <summary>A row of T_BAS_INFORESPONSE: one item of the cloud's reply to a request.</summary>
    public class InfoResponse
    {
        public string FID { get; set; }
        public int FRequestId { get; set; }
        public int FSeq { get; set; }
        public string FImage { get; set; }
        public int FCourseId { get; set; }
        public int FBroadCount { get; set; }
        public string FTitle { get; set; }
        public bool FClosable { get; set; }
        public string FUrlCodeParam { get; set; }
        public string FUrlValue { get; set; }
        public string FUrlClientId { get; set; }
        public string FDesc { get; set; }
        public string FMoreUrlCodeParam { get; set; }
        public string FMoreUrlValue { get; set; }
        public string FMoreUrlClientId { get; set; }
        public string FImageBase64 { get; set; }
    }

    /// <summary>A queued request to the cloud push platform.</summary>
    public class Request
    {
        public Category Category { get; set; }
        public Context Context { get; set; }
        public string Hostname { get; set; }
        public string Path { get; set; }
        public JSONObject Parameters { get; set; }
    }
}
