using System;
using System.Collections.Generic;
using Kingdee.BOS.BusinessEntity.InformationCenter.PushPlatform.Dto;

namespace Kingdee.BOS.BusinessEntity.InformationCenter
{
    /// <summary>
    /// The category of an information. The push platform's refresh stores its requests under the
    /// names on the right, the same categories that the queries read.
    /// </summary>
    public enum InformationCategory
    {
        Invalid = 0,
        MessageWin = 1,
        MessageBulletinsWin = 2,
        HomePage = 3,
        Course = 4,
        Knowledge = 5,
        BackgroundImage = 6,
        LoginWindow = MessageWin,
        activities = HomePage,
        onlineCourse = Course,
        InformationCategory_Reminder = 11,
        InformationCategory_BizPromotion = 12,
    }

    /// <summary>A path a card is shown on; a card lists its paths' numbers in FPathSelected.</summary>
    public enum SelectedPath
    {
        None = 0,
    }

    public enum Platform
    {
        Financials = 1,
        InformationPlatform = 2,
    }

    public enum InformationStatus
    {
        InformationStatus_Enabled = 1,
        InformationStatus_Preset = 3,
    }

    public class Information
    {
        public string Id { get; set; }
        public int CloudInformationId { get; set; }
        public int Status { get; set; }
        public char IsTop { get; set; }
        public int Category { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string ImageUrl { get; set; }
        public string ImageMobileUrl { get; set; }
        public string Base64Image { get; set; }
        public string LinkUrl { get; set; }
        public string PathSelected { get; set; }
        public string ProductVersions { get; set; }
        public int RecipientId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime UpdateDate { get; set; }
        public DateTime SychroDate { get; set; }
        public bool Closable { get; set; }
        public Platform Platform { get; set; }
    }

    public class MessageWindowInformation : Information
    {
        /// <summary>False while another item waits for this user.</summary>
        public bool IsLast { get; set; }
    }

    public class CardInformation : Information
    {
        public string Base64ImageMobile { get; set; }
        public string MoreLinkUrl { get; set; }
    }

    public abstract class AbstractInformationProxy
    {
        public abstract MessageWindowInformation QueryMessageWindowInformation();

        public abstract MessageWindowInformation QueryMessageWindowInformation(InformationCategory category);

        public abstract List<CardInformation> QueryCardInformations(InformationCategory category,
            SelectedPath selectedPath, int number, bool onlyOnce = false);

        public virtual bool CloseAD(string info_id, ShieldType shield_type, int shield_duration,
            ShieldUnit unit, string shield_reason)
        {
            return false;
        }
    }
}
