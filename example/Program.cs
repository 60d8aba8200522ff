// The host's part, for one user: the settings, a new database with the schema, the Context, the
// login, then one command a line on standard input, each answered with one line of JSON.
using System;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.InformationCenter;
using Kingdee.BOS.BusinessEntity.InformationCenter;
using Kingdee.BOS.BusinessEntity.InformationCenter.PushPlatform.Dto;
using Newtonsoft.Json;

if (args.Length < 6)
{
    Console.Error.WriteLine("usage: Example <database file> <user id> <client type> <passport id> <cloud host:port> <information platform url> [start minutes] [synchro minutes]");
    return 2;
}
KDConfiguration.Current.CloudPlatformHostname = args[4];
KDConfiguration.Current.AdvertisementUrl = args[5];
KDConfiguration.Current.InformationStartInterval = args.Length > 6 ? int.Parse(args[6]) : 0;
KDConfiguration.Current.InformationSynchroInterval = args.Length > 7 ? int.Parse(args[7]) : 60;
var ctx = new Context
{
    DBId = args[0],
    UserId = long.Parse(args[1]),
    ClientType = Enum.Parse<ClientType>(args[2], true),
    KDPassportId = args[3],
};
if (!File.Exists(ctx.DBId))
{
    DBUtils.Execute(ctx, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
}
InformationCenterService.StartSynchro(ctx);

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    try
    {
        object result;
        switch (words[0])
        {
            case "window":
                result = words.Length > 2
                    ? InformationCenterService.QueryMessageWindowInformation(ctx, Enum.Parse<Platform>(words[1], true), Enum.Parse<InformationCategory>(words[2], true))
                    : InformationCenterService.QueryMessageWindowInformation(ctx, Enum.Parse<Platform>(words[1], true));
                break;
            case "cards":
                result = InformationCenterService.QueryCardInformations(ctx, Enum.Parse<Platform>(words[1], true),
                    Enum.Parse<InformationCategory>(words[2], true), (SelectedPath)int.Parse(words[3]), int.Parse(words[4]),
                    words.Length > 5 && bool.Parse(words[5]));
                break;
            case "close":
                result = InformationCenterService.CloseAD(ctx, Enum.Parse<Platform>(words[1], true), words[2],
                    (ShieldType)int.Parse(words[3]), int.Parse(words[4]), (ShieldUnit)int.Parse(words[5]), string.Join(" ", words.Skip(6)));
                break;
            case "background":
                InformationCenterService.RequestBackgroundImage(ctx);
                result = "queued";
                break;
            default:
                throw new ArgumentException("unknown command: " + words[0]);
        }
        Console.WriteLine(JsonConvert.SerializeObject(result));
    }
    catch (Exception ex)
    {
        Console.WriteLine(JsonConvert.SerializeObject(new { error = ex.Message }));
    }
}
return 0;
