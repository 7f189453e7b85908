/*
 * Holds the state shared by the TokopediaCom partial class and the JSON shapes it reads. Static
 * fields (bot, inbox, session, cookie container, logger, exit event) are a single copy for the
 * whole process. Each instance has its own account, channel id, queued list and a two-second
 * timer. The nested classes map snake_case JSON keys onto properties through Newtonsoft's
 * JsonProperty attributes, so a property keeps binding when renamed as long as its attribute
 * string stays the same.
 */
using ChatManagerShared;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Websocket.Client;
using System.Net.WebSockets;
using System.Net;
using System.Net.Http;
using Serilog;


namespace ChatTokopediaCom
{
    public partial class TokopediaCom
    {
        /// <summary>
        /// Shared by every instance; RabbitContact passes inbound text to Inbox only while this is
        /// non-null and the account's BotActive is 1.
        /// </summary>
        public static Chatbot Bot = null;
        public static AxInbox Inbox = null;

        public Account Account;
        /// <summary>
        /// This channel's id: OnTimerAntrian takes the queued messages for it, and every Campaign
        /// published to the inbox carries it.
        /// </summary>
        public int ToolId = 1505;
        public static TokopediaSession Session = new TokopediaSession();
        public Chatbot Bot2 = null;
        public List<ListRabbit> ListPsnRbt = new List<ListRabbit>();
        /// <summary>
        /// Fires every 2000 ms once enabled, but it starts disabled, so nothing ticks until code
        /// sets Enabled or calls Start. System.Timers.Timer raises Elapsed on thread-pool threads,
        /// so a handler can run alongside other work.
        /// </summary>
        private readonly System.Timers.Timer TimerAntrian = new System.Timers.Timer() { Interval = 2000, Enabled = false };
        /// <summary>
        /// Starts unsignalled, so any thread waiting on it blocks until Set is called.
        /// </summary>
        public static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);
        public static DateTime lastEmail = DateTime.Now;
        public static int emailCount = 0;
        public static CookieContainer Cookie = new CookieContainer();
        /// <summary>
        /// Null until assigned; the Rabbit* methods log their failures through it, so it must be
        /// set before they run.
        /// </summary>
        public static Serilog.Core.Logger Logger = null;

        private class MessageData
        {
            [JsonProperty("code")]
            public int Code { get; set; }

            [JsonProperty("data")]
            public Data Data { get; set; }
        }

        private class Data
        {
            [JsonProperty("message_id")]
            public long MessageId { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("from")]
            public string From { get; set; }


            [JsonProperty("from_user_name")]
            public string FromUserName { get; set; }

            [JsonProperty("start_time")]
            public string StartTime { get; set; }

            /// <summary>
            /// A quoted message is read with the attachment shape, so its text arrives in MainText
            /// and its sender in SenderId.
            /// </summary>
            [JsonProperty("parent_reply")]
            public AttachmentData ParentReply { get; set; }

            [JsonProperty("source")]
            public string Source { get; set; }

            [JsonProperty("local_id")]
            public string LocalId { get; set; }
        }

        public class AttachmentData
        {
            [JsonProperty("attachment_id")]
            public long AttachmentId { get; set; }

            [JsonProperty("attachment_type")]
            public int AttachmentType { get; set; }

            [JsonProperty("main_text")]
            public string MainText { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("reply_time")]
            public long ReplyTime { get; set; }

            [JsonProperty("reply_time_string")]
            public string ReplyTimeString { get; set; }

            [JsonProperty("sender_id")]
            public long SenderId { get; set; }

            [JsonProperty("source")]
            public string Source { get; set; }
        }

        public class FileMessage
        {
            [JsonProperty("code")]
            public int Code { get; set; }

            [JsonProperty("data")]
            public FileData Data { get; set; }
        }

        public class FileData
        {
            [JsonProperty("attachment_type")]
            public int AttachmentType { get; set; }

            [JsonProperty("file_path")]
            public string FilePath { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("message_id")]
            public long MessageId { get; set; }

            [JsonProperty("start_time")]
            public string StartTime { get; set; }

            /// <summary>
            /// Left as dynamic, so Newtonsoft keeps whatever JSON sits under parent_reply as a
            /// token instead of failing on an unexpected shape.
            /// </summary>
            [JsonProperty("parent_reply")]
            public dynamic ParentReply { get; set; }
        }

    }
}
