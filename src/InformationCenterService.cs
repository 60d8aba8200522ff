using System.Collections.Generic;
using Kingdee.BOS.BusinessEntity.InformationCenter;
using Kingdee.BOS.BusinessEntity.InformationCenter.PushPlatform.Dto;

namespace Kingdee.BOS.App.InformationCenter
{
    /// <summary>
    /// The information center as the host platform calls it: Platform.Financials is served by the
    /// cloud push platform, Platform.InformationPlatform by the synchronised information platform.
    /// </summary>
    public static class InformationCenterService
    {
        public static MessageWindowInformation QueryMessageWindowInformation(Context ctx, Platform platform)
        {
            return CreateProxy(ctx, platform).QueryMessageWindowInformation();
        }

        public static MessageWindowInformation QueryMessageWindowInformation(Context ctx, Platform platform, InformationCategory category)
        {
            return CreateProxy(ctx, platform).QueryMessageWindowInformation(category);
        }

        public static List<CardInformation> QueryCardInformations(Context ctx, Platform platform, InformationCategory category,
            SelectedPath selectedPath, int number, bool onlyOnce = false)
        {
            return CreateProxy(ctx, platform).QueryCardInformations(category, selectedPath, number, onlyOnce);
        }

        public static bool CloseAD(Context ctx, Platform platform, string info_id, ShieldType shield_type, int shield_duration,
            ShieldUnit unit, string shield_reason)
        {
            return CreateProxy(ctx, platform).CloseAD(info_id, shield_type, shield_duration, unit, shield_reason);
        }

        /// <summary>Called by the host at login: registers the database and starts the information synchro.</summary>
        public static void StartSynchro(Context ctx)
        {
            InformationPlatform.InformationSynchro.CreateInstance().Start(ctx);
        }

        /// <summary>Called by the host's login page: queues a refresh of its background image.</summary>
        public static void RequestBackgroundImage(Context ctx)
        {
            PushPlatform.InformationSynchro.Instance.RequestInfoBase(ctx, LocationCode.BackgroundImage);
        }

        private static AbstractInformationProxy CreateProxy(Context ctx, Platform platform)
        {
            if (platform == Platform.Financials)
            {
                return new PushPlatform.InformationProxy(ctx);
            }
            return new InformationPlatform.InformationProxy(ctx);
        }
    }
}
