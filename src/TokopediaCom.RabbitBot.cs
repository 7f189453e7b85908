/*
 * Turns chat events into RabbitMQ messages for the inbox. Each method fills a Campaign, a
 * CampaignResult and a CampaignContact, wraps them in a RabbitMsg, and serializes it with
 * Newtonsoft as UTF-8 JSON. It then publishes to the durable queue named Queue_Web, a dash and
 * Rabbit_Domain, declared with an x-message-ttl of RabbitExpired. Cmd "Contact" marks an inbound
 * customer message; Cmd "Account" marks an outgoing one, with Source "Success" or "Failed". All
 * four publishers share ChatM._channel, and only RabbitAccountFailed reopens the connection and
 * channel when closed, so the others need it open already; Step records progress so a logged
 * exception names the stage it came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.WebSockets;
using System.Net.Http;
using System.Text;
using PriorityQueues;
using ChatManagerShared;
using Newtonsoft.Json;
using System.Timers;
using RabbitMQ.Client;
using Websocket.Client;
using Serilog;

namespace ChatTokopediaCom
{
    public partial class TokopediaCom
    {
        /// <summary>
        /// Builds an inbound-chat "Contact" message for the inbox queue and publishes it. cvrId
        /// must hold "conversation|alias"; with no '|' the index throws and is logged, and nothing
        /// is published.
        /// </summary>
        public async Task RabbitContact(string from, string to, string cvrId, string message, Account account, string partnerName, string ContactImg, string tipePesan)
        {
            var Step = 0;

            try
            {
                // Declaring again on every call is harmless while the arguments match; if the
                // queue exists with a different TTL or flags, RabbitMQ refuses with a channel
                // error, which ends in the outer catch with nothing published.
                Step = 1; var argm = new Dictionary<string, object> { { "x-message-ttl", ChatM.RabbitExpired } };
                ChatM._channel.QueueDeclare(ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, argm);


                #region Message antrian	
                Step = 5;
                var rabbitMsg = new RabbitMsg();
                var Data = new Campaign();
                var Detail = new CampaignResult();
                var Contact = new CampaignContact();

                string idReply = "";
                // Stays true only if the whole build below finishes; the publish at step 99 checks
                // it, so a message that failed halfway is dropped rather than sent.
                var LolosTryCatch = true;

                try
                {
                    Step = 6;
                    Data.Id = 0;
                    Data.Name = null;
                    Data.Desc = "";
                    Data.Status = 0;
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = ToolId;
                    Data.ChannelNm = "Tokopedia.com";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    Data.Body = "";

                    // tipePesan may carry a replied-to id after a bar, e.g. "gambar|987" gives
                    // idReply "987" and tipePesan "gambar"; only the first two parts are used.
                    if (tipePesan.Contains("|"))
                    {
                        idReply = tipePesan.Split('|')[1];
                        tipePesan = tipePesan.Split('|')[0];
                    }

                    // e.g. cvrId "12345|A1" leaves idAlias "A1" and cvrId "12345", which is the
                    // value that goes into CvrId and to the inbox below.
                    var idAlias = cvrId.Split('|')[1];
                    cvrId = cvrId.Split('|')[0];

                    // The marker joins alias and reply id in one string, e.g.
                    // "A1[-|<=IdAlias=>|-]987"; without a reply id BodyText is just the alias.
                    Data.BodyText = idReply != "" ? idAlias + "[-|<=IdAlias=>|-]" + idReply : idAlias;
                    Data.BodyHtml = "";
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";


                    Step = 7;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = ContactImg;
                    // Exact, case-sensitive match on the type left after the split: gambar 3,
                    // produk 11, order 14, sticker 7, and any other value, including an empty one,
                    // 1.
                    Detail.BodyType = tipePesan == "gambar" ? 3 : tipePesan == "produk" ? 11 : tipePesan == "order" ? 14 : tipePesan == "sticker" ? 7 : 1;
                    // Product and order bodies are also copied into BodyHtml, so both Data and
                    // Detail hold them.
                    if (Detail.BodyType == 11 || Detail.BodyType == 14)
                    {
                        Data.BodyHtml = message;
                    }
                    Detail.Body = message;
                    // 11 flags a reply to an earlier message, detected through a non-empty
                    // idReply; plain messages get 1.
                    Detail.Status = idReply != "" ? 11 : 1; //balas pesan
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    Detail.ProcessBy = account.Id;
                    Detail.Note = null;


                    Step = 8;
                    Contact.Id = 0;
                    Contact.Name = partnerName;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;


                    Step = 9;
                    rabbitMsg.Id = IdGenerator2.NextId();
                    rabbitMsg.TenantId = ChatM.CurrentUser.TenantId;
                    rabbitMsg.Secret = ChatM.CurrentUser.Secret;
                    rabbitMsg.Cmd = "Contact";
                    rabbitMsg.Source = "InboxCRM";
                    rabbitMsg.SenderId = from;
                    rabbitMsg.SenderName = null;
                    rabbitMsg.ToId = to;
                    rabbitMsg.CvrId = cvrId;
                    rabbitMsg.ToName = "";
                    rabbitMsg.Data = Data;
                    rabbitMsg.Detail = Detail;
                    rabbitMsg.Created = DateTime.Now.ToUniversalTime();
                    rabbitMsg.Contact = Contact;
                }
                catch (Exception ex)
                {
                    LolosTryCatch = false;
                    Console.WriteLine($"RabbitContact step {Step} : {ex.Message}");
                    Logger.Error($"RabbitContact step {Step} : {ex.Message}");
                }

                #region Jika Bot Aktif - trigger OTOMATIS
                // Runs whether or not the build succeeded. SenderName was set to null, so null is
                // passed, and the body falls back to the empty Data.Body when Detail.Body is
                // empty. The type passed is always text, even for images or products. If the build
                // failed before the split, cvrId still holds the joined value.
                Step = 98;
                if (Bot != null && account.BotActive == 1)
                {
                    Inbox.AddMessage(cvrId, rabbitMsg.SenderName, !String.IsNullOrEmpty(Detail.Body) ? Detail.Body : Data.Body, "text");
                }
                #endregion

                Step = 99;
                var fnlMsg = Newtonsoft.Json.JsonConvert.SerializeObject(rabbitMsg);
                // The empty exchange name is RabbitMQ's default exchange, which routes by queue
                // name, so this routing key must equal the queue name declared above.
                if (LolosTryCatch) ChatM._channel.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, Encoding.UTF8.GetBytes(fnlMsg));
                #endregion
            }
            catch (Exception ex)
            {
                // Catches failures of the declare, the bot hand-off, serialization and publish; it
                // only logs, so the caller sees no exception.
                Logger.Error($"RabbitContact step {Step} : {ex.Message}");
            }
        }

        /// <summary>
        /// Publishes an outgoing bot reply for conversation to as Cmd Account, Source Success. msg
        /// is dynamic: for TipeMsg "image" it is wrapped as the Filename of a small JSON object,
        /// and for any other type it is used as the text body.
        /// </summary>
        public async Task RabbitAccountBOT(string to, dynamic msg, Account account, string TipeMsg = "text", string urlFile = "https://id.chatdesk.example/Inbox/img/product-not-found.png")
        {
            var Step = 0;

            try
            {
                Step = 4; var argm = new Dictionary<string, object> { { "x-message-ttl", ChatM.RabbitExpired } };
                ChatM._channel.QueueDeclare(ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, argm);


                #region Message antrian		
                Step = 5;
                var rabbitMsg = new RabbitMsg();
                var Data = new Campaign();
                var Detail = new CampaignResult();
                var Contact = new CampaignContact();
                var LolosTryCatch = true;
                try
                {
                    Step = 6;
                    Data.Id = 0;
                    Data.Name = null;
                    Data.Desc = null;
                    Data.Status = 0;
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = ToolId;
                    Data.ChannelNm = "Tokopedia.com";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    Data.Body = "";




                    // The alias here is a fresh random ten-character string rather than one split
                    // from a conversation id; the ?? turns a null result into an empty alias.
                    var idAlias = new RandomGenerator().RandomString(10, false) ?? "";

                    Data.BodyText = idAlias;
                    Data.BodyHtml = "";
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";


                    Step = 7;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = "";
                    // Only the exact string "image" gives 3; the default "text" and any other
                    // value give 1.
                    Detail.BodyType = TipeMsg == "image" ? 3 : 1;
                    if (Detail.BodyType == 1)
                    {
                        Detail.Body = msg;
                    }
                    else if (Detail.BodyType == 3)
                    {
                        var ImgContact = new Dictionary<string, dynamic>();
                        ImgContact.Add("Filename", msg);
                        ImgContact.Add("OriginalName", "");
                        ImgContact.Add("FileSize", "");
                        // e.g. msg "a.png" gives
                        // {"Filename":"a.png","OriginalName":"","FileSize":""}.
                        Detail.Body = JsonConvert.SerializeObject(ImgContact);
                    }
                    Detail.Status = 1; //balas pesan
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    Detail.ProcessBy = account.Id;
                    // Note is "0" here, whereas RabbitAccount puts an agent id or null in it.
                    Detail.Note = "0";


                    Step = 8;
                    Contact.Id = 0;
                    Contact.Name = null;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;


                    Step = 9;
                    rabbitMsg.Id = IdGenerator2.NextId();
                    rabbitMsg.TenantId = ChatM.CurrentUser.TenantId;
                    rabbitMsg.Secret = ChatM.CurrentUser.Secret;
                    rabbitMsg.Cmd = "Account";
                    rabbitMsg.Source = "Success";
                    rabbitMsg.SenderName = null;
                    rabbitMsg.ToId = null;
                    // The target conversation goes in CvrId while ToId stays null; SenderId is
                    // never assigned, so it keeps RabbitMsg's default.
                    rabbitMsg.CvrId = to;
                    rabbitMsg.ToName = null;
                    rabbitMsg.Data = Data;
                    rabbitMsg.Detail = Detail;
                    rabbitMsg.Contact = Contact;
                    rabbitMsg.Created = DateTime.Now.ToUniversalTime();
                }
                catch (Exception ex)
                {
                    // A failure while building stops the publish, so a half-filled bot message is
                    // never queued.
                    LolosTryCatch = false;
                    // Logged under the label RabbitAccountCRM, which is the label to search for in
                    // the logs.
                    Logger.Error($"RabbitAccountCRM step {Step} : {ex.Message}");
                }

                Step = 99;
                var fnlMsg = Newtonsoft.Json.JsonConvert.SerializeObject(rabbitMsg);
                if (LolosTryCatch) ChatM._channel.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, Encoding.UTF8.GetBytes(fnlMsg));
                #endregion
            }
            catch (Exception ex)
            {
                Logger.Error($"RabbitAccountCRM step {Step} : {ex.Message}");
            }
        }
        /// <summary>
        /// Publishes an outgoing message sent from the account as Cmd Account, Source Success. It
        /// keeps the platform's message id in Data.Id, the sender's display name in ChannelNm, the
        /// thumbnail in Detail.Subject and the recipient name on the contact. It dates the message
        /// from the alias in cvrId instead of the current time.
        /// </summary>
        public async Task RabbitAccount(string from, string to, string cvrId, string message, Account account, string AgentId, string tipePesan, long msgId, bool dariCRM, string? toName = null, string? thumbnail = "", string from_user_name = "")
        {
            var Step = 0;

            try
            {
                Step = 1; var argm = new Dictionary<string, object> { { "x-message-ttl", ChatM.RabbitExpired } };
                ChatM._channel.QueueDeclare(ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, argm);


                #region Message antrian	
                Step = 5;
                var rabbitMsg = new RabbitMsg();
                var Data = new Campaign();
                var Detail = new CampaignResult();
                var Contact = new CampaignContact();
                string idReply = "";
                var LolosTryCatch = true;
                try
                {
                    Step = 6;
                    Data.Id = msgId;
                    Data.Name = null;
                    Data.Desc = "";
                    Data.Status = 0;
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = ToolId;
                    // Unlike the other publishers, ChannelNm holds the sender's display name
                    // rather than a fixed channel label; it is empty when the caller omits it.
                    Data.ChannelNm = from_user_name;
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    Data.Body = "";

                    if (tipePesan.Contains("|"))
                    {
                        idReply = tipePesan.Split('|')[1];
                        tipePesan = tipePesan.Split('|')[0];
                    }

                    // Here the alias must be numeric as well as present, since step 9 parses it as
                    // nanoseconds for Created.
                    var idAlias = cvrId.Split('|')[1];
                    cvrId = cvrId.Split('|')[0];

                    Data.BodyText = idReply != "" ? idAlias + "[-|<=IdAlias=>|-]" + idReply : idAlias;
                    Data.BodyHtml = "";
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";


                    Step = 7;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    // Subject carries the thumbnail, empty by default, in the same slot where
                    // RabbitContact puts ContactImg.
                    Detail.Subject = thumbnail;
                    Detail.BodyType = tipePesan == "gambar" ? 3 : tipePesan == "produk" ? 11 : tipePesan == "order" ? 14 : tipePesan == "sticker" ? 7 : 1;
                    if (Detail.BodyType == 11 || Detail.BodyType == 14)
                    {
                        Data.BodyHtml = message;
                    }
                    Detail.Body = message;
                    Detail.Status = idReply != "" ? 11 : 1; //balas pesan
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    Detail.ProcessBy = account.Id;
                    // Both "00" and an empty AgentId mean no agent and become null, as does a null
                    // AgentId; e.g. "42" is kept.
                    Detail.Note = AgentId == "00" ? null : AgentId == "" ? null : AgentId;


                    Step = 8;
                    Contact.Id = 0;
                    // Null unless the caller passes toName.
                    Contact.Name = toName;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;


                    Step = 9;
                    rabbitMsg.Id = IdGenerator2.NextId();
                    rabbitMsg.TenantId = ChatM.CurrentUser.TenantId;
                    rabbitMsg.Secret = ChatM.CurrentUser.Secret;
                    rabbitMsg.Cmd = "Account";
                    rabbitMsg.Source = "Success";
                    rabbitMsg.SenderId = from;
                    rabbitMsg.SenderName = "";
                    rabbitMsg.ToId = to;
                    rabbitMsg.CvrId = cvrId;
                    rabbitMsg.ToName = null;
                    rabbitMsg.Data = Data;
                    rabbitMsg.Detail = Detail;
                    // Created comes from the alias, e.g. 1700000000000000000 ns gives 2023-11-14
                    // 22:13:20 UTC; a non-numeric alias throws, is logged, and the message is not
                    // published.
                    rabbitMsg.Created = NanosecondsToDateTime(Int64.Parse(idAlias));
                    rabbitMsg.Contact = Contact;
                }
                catch (Exception ex)
                {
                    LolosTryCatch = false;
                    Logger.Error($"RabbitAccount step {Step} : {ex.Message}");
                }

                Step = 99;
                var fnlMsg = Newtonsoft.Json.JsonConvert.SerializeObject(rabbitMsg);
                if (LolosTryCatch) ChatM._channel.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, Encoding.UTF8.GetBytes(fnlMsg));
                #endregion
            }
            catch (Exception ex)
            {
                Logger.Error($"RabbitAccount step {Step} : {ex.Message}");
            }
        }
        /// <summary>
        /// Publishes a failed send as Cmd Account, Source Failed, with the error text in
        /// Detail.Subject and the message in Detail.Body, typed 1 for text and 3 otherwise. It is
        /// the one publisher that reopens the RabbitMQ connection and channel before declaring the
        /// queue.
        /// </summary>
        public async Task RabbitAccountFailed(string to, string cvrId, string message, long accountId, bool tipeText, long msgId, string errorMsg)
        {
            var Step = 0;

            try
            {


                Step = 1;
                // The shared ChatM connection and channel are opened again only when they are
                // closed, so every later publish from this class uses the same channel.
                var factory = new ConnectionFactory
                {
                    HostName = ChatM.Cfg.Rabbit_HostName,
                    Port = ChatM.Rabbit_Port,
                    UserName = ChatM.Rabbit_UserName,
                    Password = ChatM.Rabbit_Password,
                    VirtualHost = "/",
                    AutomaticRecoveryEnabled = true
                };

                Step = 2;
                // AutomaticRecoveryEnabled lets the client reconnect after a network drop by
                // itself; this check covers a connection that was never made or was closed.
                if (ChatM._connection == null || !ChatM._connection.IsOpen)
                    ChatM._connection = factory.CreateConnection();

                Step = 3;
                if (ChatM._channel == null || ChatM._channel.IsClosed)
                    ChatM._channel = ChatM._connection.CreateModel();

                Step = 4;
                var argm = new Dictionary<string, object> { { "x-message-ttl", ChatM.RabbitExpired } };

                ChatM._channel.QueueDeclare(ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, argm);


                #region Message antrian		
                Step = 5;
                var rabbitMsg = new RabbitMsg();
                var Data = new Campaign();
                var Detail = new CampaignResult();
                var Contact = new CampaignContact();
                // There is no success flag here: if building throws, the error is only logged, and
                // step 99 still serializes and publishes the message with whatever fields were
                // set.
                try
                {
                    Step = 6;
                    Data.Id = msgId;
                    Data.Name = null;
                    Data.Desc = "";
                    Data.Status = 0;
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = ToolId;
                    Data.ChannelNm = "Tokopedia.com";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    Data.Body = "";
                    // No alias or reply id travels with a failure, so BodyText stays empty.
                    Data.BodyText = "";
                    Data.BodyHtml = "";
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";


                    Step = 7;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = errorMsg;
                    Detail.BodyType = tipeText ? 1 : 3;
                    Detail.Body = message;
                    Detail.Status = 1; //balas pesan
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    Detail.ProcessBy = accountId;
                    Detail.Note = null;


                    Step = 8;
                    Contact.Id = 0;
                    Contact.Name = null;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;


                    Step = 9;
                    rabbitMsg.Id = IdGenerator2.NextId();
                    rabbitMsg.TenantId = ChatM.CurrentUser.TenantId;
                    rabbitMsg.Secret = ChatM.CurrentUser.Secret;
                    rabbitMsg.Cmd = "Account";
                    // Failed is what distinguishes this from the success messages, which share Cmd
                    // Account.
                    rabbitMsg.Source = "Failed";
                    rabbitMsg.SenderId = null;
                    rabbitMsg.SenderName = "";
                    rabbitMsg.ToId = to;
                    rabbitMsg.CvrId = cvrId;
                    rabbitMsg.ToName = null;
                    rabbitMsg.Data = Data;
                    rabbitMsg.Detail = Detail;
                    rabbitMsg.Created = DateTime.Now.ToUniversalTime();
                    rabbitMsg.Contact = Contact;
                }
                catch (Exception ex)
                {
                    Logger.Error($"RabbitAccountFailed step {Step} : {ex.Message}");
                }
                Step = 99;
                var fnlMsg = Newtonsoft.Json.JsonConvert.SerializeObject(rabbitMsg);
                ChatM._channel.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, Encoding.UTF8.GetBytes(fnlMsg));
                #endregion
            }
            catch (Exception ex)
            {
                Logger.Error($"RabbitAccountFailed step {Step} : {ex.Message}");
            }
        }

        /// <summary>
        /// Converts Unix-epoch nanoseconds to a UTC DateTime, and integer division drops anything
        /// below 100 ns; e.g. 1700000000000000150 gives 17000000000000001 ticks after the epoch.
        /// Every long fits, since long.MaxValue nanoseconds is around the year 2262, well inside
        /// DateTime's range; negative values give times before 1970.
        /// </summary>
        private static DateTime NanosecondsToDateTime(long nanoseconds)
        {
            // Unix epoch starts at January 1, 1970
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // Calculate total ticks from nanoseconds
            long totalTicks = nanoseconds / 100; // 1 tick = 100 nanoseconds

            // Add ticks to Unix epoch
            return unixEpoch.AddTicks(totalTicks);
        }

        /// <summary>
        /// Parses a date-time string and returns nanoseconds since the Unix epoch at 100 ns
        /// precision; unparseable input throws FormatException. With RoundtripKind a trailing Z
        /// yields UTC, while a string with no zone is cast to DateTimeOffset using the local
        /// offset. e.g. "2023-11-14T22:13:20.5Z" gives 1700000000 s times 10^9 plus 5000000
        /// leftover ticks times 100, so 1700000000500000000.
        /// </summary>
        private static long DatetimeToNanoseconds(string dateTimeString)
        {
            DateTime dt = DateTime.Parse(dateTimeString, null, System.Globalization.DateTimeStyles.RoundtripKind);
            long nanoseconds = ((DateTimeOffset)dt).ToUnixTimeSeconds() * 1000000000L + (dt.Ticks % TimeSpan.TicksPerSecond) * 100;
            return nanoseconds;
        }

    }
}
