/*
 * Dispatches an outgoing campaign message to the text or image sender according to a type string,
 * converting the recipient and account ids to numbers first.
 */
using Serilog;
using Websocket.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using FileIO = System.IO.File;

namespace ChatTokopediaCom;

public partial class TokopediaCom
{
    #region ModificationCommon
	
	public async Task TrySendMessageText(string accountId, string to, dynamic media, string caption, string tipe, long campaignId, long campaignResultId)
    {
        // Matching is exact and case-sensitive, so any other type value sends nothing and returns
        // without error.
        if (tipe == "text")
        {
            // long.Parse throws on a non-numeric recipient.
            await SendMessageText(long.Parse(to), media, campaignId, campaignResultId, System.Convert.ToInt64(accountId));
        }
        else if (tipe == "image")
        {
            await SendMessageImage(long.Parse(to), media, caption, campaignId, campaignResultId, System.Convert.ToInt64(accountId));
        }
    }

    #endregion
}
