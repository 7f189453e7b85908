using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ChatManagerShared;
using ChatTokopediaCom;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Xunit;

namespace ChatTokopediaCom.Tests
{
    /// <summary>
    /// One run of the program for all tests: the chat stand-in on a free loopback port, RabbitMQ on
    /// localhost with queues of this run, and Program.Run on a settings file of this run.
    /// </summary>
    public class ChatFixture : IDisposable
    {
        public const long SellerId = 1001;
        public readonly string ChatUrl;
        public readonly string PathRoot = Path.Combine(Path.GetTempPath(), "chat-" + Guid.NewGuid().ToString("N")) + "/";
        public readonly TokopediaCom Channel;
        private readonly string QueueOut = "test-out-" + Guid.NewGuid().ToString("N");
        private readonly Process Chat;
        private readonly List<string> ChatOutput = new();
        private readonly List<RabbitMsg> InboxMessages = new();
        private readonly StringWriter ConsoleText = new();
        private readonly IConnection Rabbit;
        private readonly IModel RabbitChannel;
        private readonly HttpClient Http = new();

        public ChatFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ChatUrl = $"http://127.0.0.1:{port}";
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "ChatTokopedia.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            Chat = Process.Start(new ProcessStartInfo("dotnet", $"run --no-build --project {root}/stubs/TokopediaChat -- --urls {ChatUrl}") { RedirectStandardOutput = true });
            Chat.OutputDataReceived += (sender, e) => { lock (ChatOutput) ChatOutput.Add(e.Data ?? ""); };
            Chat.BeginOutputReadLine();
            Wait(() => { try { return Http.GetAsync(ChatUrl + "/session").Result.IsSuccessStatusCode; } catch { return false; } }, 60);
            // The image download goes only to the chat host's name; here it reaches the stand-in.
            WebRequest.DefaultWebProxy = new WebProxy(ChatUrl);

            string queueWeb = "test-inbox-" + Guid.NewGuid().ToString("N");
            string settings = Path.Combine(Path.GetTempPath(), queueWeb + ".json");
            File.WriteAllText(settings, JsonConvert.SerializeObject(new
            {
                ChatM = new
                {
                    Rabbit_Port = 5672, Rabbit_UserName = "guest", Rabbit_Password = "guest", Queue_Web = queueWeb, RabbitExpired = 600000, PathRoot,
                    Cfg = new { BaseUrl = "http://files.example/", Rabbit_Domain = "test", Rabbit_HostName = "localhost" },
                    CurrentUser = new { TenantId = 7, Secret = "s" },
                    Accounts = new[] { new { Id = 1, Cookie = "sid=seller", BotName = "Bot", BotActive = 1 } }
                },
                ChatUrl = $"ws://127.0.0.1:{port}/connect",
                QueueOut
            }));

            Rabbit = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
            RabbitChannel = Rabbit.CreateModel();
            string inbox = queueWeb + "-test";
            RabbitChannel.QueueDeclare(inbox, true, false, false, new Dictionary<string, object> { { "x-message-ttl", 600000 } });
            var consumer = new EventingBasicConsumer(RabbitChannel);
            consumer.Received += (sender, e) => { lock (InboxMessages) InboxMessages.Add(JsonConvert.DeserializeObject<RabbitMsg>(Encoding.UTF8.GetString(e.Body.ToArray()))); };
            RabbitChannel.BasicConsume(inbox, true, consumer);

            Console.SetOut(ConsoleText);
            Channel = Program.Run(settings).Result.Single();
            Wait(() => TokopediaCom.client.IsRunning, 10);
        }

        /// <summary>
        /// Plays a buyer (or any frame) into the chat through the stand-in's buyer side.
        /// </summary>
        public void Post(object frame) =>
            Http.PostAsync(ChatUrl + "/buyer", new StringContent(JsonConvert.SerializeObject(frame))).Result.EnsureSuccessStatusCode();

        /// <summary>
        /// A buyer's frame to the seller in conversation msgId; extra data keys are merged in.
        /// </summary>
        public void PostBuyer(long msgId, long from, string text, object extra = null)
        {
            var data = JObject.FromObject(new
            {
                msg_id = msgId, from_uid = from, to_uid = SellerId, from = $"Buyer {from}", thumbnail = $"{from}.png",
                message = new { original_reply = text, timestamp_unix = 1765700000, timestamp_unix_nano = 1765700000123456789 },
                start_time = "2026-12-14T10:00:00.123Z"
            });
            if (extra != null)
                data.Merge(JObject.FromObject(extra));
            Post(new { code = 103, data });
        }

        /// <summary>
        /// Publishes a message on the outgoing queue as the inbox does, for account 1 on this channel.
        /// </summary>
        public void Queue(string source, string cvrId, string toId, string body, long msgId = 0, string note = null, string attachment = null)
        {
            var msg = new RabbitMsg
            {
                Source = source, CvrId = cvrId, ToId = toId, ToName = "Buyer",
                Data = new Campaign { Id = msgId, ChannelId = 1505, Body = body, Attachment = attachment },
                Detail = new CampaignResult { Id = msgId + 1, Body = body, ProcessBy = 1, Note = note }
            };
            RabbitChannel.BasicPublish("", QueueOut, null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg)));
        }

        /// <summary>
        /// The first message on the inbox's queue that matches, waiting up to 20 seconds.
        /// </summary>
        public RabbitMsg Inbox(Func<RabbitMsg, bool> match)
        {
            RabbitMsg found = null;
            Wait(() => { lock (InboxMessages) return (found = InboxMessages.FirstOrDefault(match)) != null; }, 20);
            Assert.NotNull(found);
            return found;
        }

        public int InboxCount(Func<RabbitMsg, bool> match)
        {
            lock (InboxMessages) return InboxMessages.Count(match);
        }

        /// <summary>
        /// The first frame that reached the stand-in's socket and matches, waiting up to 20 seconds.
        /// </summary>
        public JObject Frame(Func<JObject, bool> match)
        {
            JObject found = null;
            Wait(() => (found = Frames().FirstOrDefault(match)) != null, 20);
            Assert.NotNull(found);
            return found;
        }

        public List<JObject> Frames()
        {
            lock (ChatOutput) return ChatOutput.Where(l => l.StartsWith("frame: ")).Select(l => JObject.Parse(l.Substring(7))).ToList();
        }

        /// <summary>
        /// What the program wrote to the console, its log among it.
        /// </summary>
        public string Logged()
        {
            lock (Console.Out) return ConsoleText.ToString();
        }

        public static void Wait(Func<bool> done, int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < until)
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            Chat.Kill(true);
            RabbitChannel.QueueDelete(QueueOut);
            RabbitChannel.QueueDelete(ChatM.Queue_Web + "-test");
            Rabbit.Close();
        }
    }
}
