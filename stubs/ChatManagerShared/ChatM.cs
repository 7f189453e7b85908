// Stand-in for the shared ChatManagerShared library (ChatM), which cannot be had here:
// only the members that the chat connector and its start use.
using PriorityQueues;
using RabbitMQ.Client;

namespace ChatManagerShared
{
    public static class ChatM
    {
        public static string PathRoot = "";
        /// <summary>
        /// Messages the inbox queued for the channels; the start fills it, OnTimerAntrian drains it.
        /// </summary>
        public static MessageQueue<RabbitMsg> MsgQueues = new MessageQueue<RabbitMsg>();
        public static Config Cfg = new Config();
        public static List<Account> Accounts = new List<Account>();
        public static IConnection _connection;
        public static IModel _channel;
        public static string Queue_Web = "";
        /// <summary>
        /// Message TTL of the inbox queues, in milliseconds.
        /// </summary>
        public static int RabbitExpired;
        public static int Rabbit_Port = 5672;
        public static string Rabbit_UserName = "";
        public static string Rabbit_Password = "";
        public static User CurrentUser = new User();

        public class BotCloudWebhook
        {
            public string type { get; set; }
            public dynamic payload { get; set; }
        }
    }

    public class Config
    {
        public string BaseUrl { get; set; }
        public string Rabbit_Domain { get; set; }
        public string Rabbit_HostName { get; set; }
    }

    public class User
    {
        public long TenantId { get; set; }
        public string Secret { get; set; }
    }
}
