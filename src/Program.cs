/*
 * Loads a JSON settings file into ChatM's static fields, connects to RabbitMQ and turns each
 * delivery on the outgoing queue into a RabbitMsg in ChatM.MsgQueues, then starts one TokopediaCom
 * per entry in ChatM.Accounts. The settings must be applied before the connection factory is
 * built, because the factory reads its host, port and credentials from ChatM. Main runs all of
 * this, then blocks so the process keeps serving after Run returns.
 */
using System.Text;
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;

namespace ChatTokopediaCom
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            await Run(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
            // Run returns once every account's Start has finished, so Main stays here until
            // ExitEvent is signalled.
            TokopediaCom.ExitEvent.WaitOne();
        }

        /// <summary>
        /// Reads the settings, connects RabbitMQ, consumes the outgoing queue into ChatM.MsgQueues
        /// and starts one TokopediaCom per account.
        /// </summary>
        public static async Task<List<TokopediaCom>> Run(string settingsPath)
        {
            TokopediaCom.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
            var settings = JObject.Parse(File.ReadAllText(settingsPath));
            // Each key under "ChatM" names the ChatM field it fills.
            foreach (var setting in (JObject)settings["ChatM"])
            {
                // GetField is case-sensitive and gives null for a key that names no public static
                // field of ChatM, so SetValue would then throw. ToObject converts the JSON to the
                // field's own type, for example the "Accounts" array into List<Account>.
                var field = typeof(ChatM).GetField(setting.Key);
                // The target is null because every field set here is static.
                field.SetValue(null, setting.Value.ToObject(field.FieldType));
            }
            string chatUrl = (string)settings["ChatUrl"];
            // A missing or empty "ChatUrl" falls back to WsUrl.
            TokopediaCom.ChatUrl = string.IsNullOrEmpty(chatUrl) ? TokopediaCom.WsUrl : chatUrl;

            var factory = new ConnectionFactory
            {
                HostName = ChatM.Cfg.Rabbit_HostName,
                Port = ChatM.Rabbit_Port,
                UserName = ChatM.Rabbit_UserName,
                Password = ChatM.Rabbit_Password,
                AutomaticRecoveryEnabled = true
            };
            ChatM._connection = factory.CreateConnection();
            ChatM._channel = ChatM._connection.CreateModel();
            string queueOut = (string)settings["QueueOut"];
            // The queue is durable, not exclusive and not auto-deleted, and messages expire after
            // RabbitExpired milliseconds. RabbitMQ refuses the declare if the queue already exists
            // with different arguments.
            ChatM._channel.QueueDeclare(queueOut, true, false, false, new Dictionary<string, object> { { "x-message-ttl", ChatM.RabbitExpired } });
            var consumer = new EventingBasicConsumer(ChatM._channel);
            consumer.Received += (sender, delivery) => ChatM.MsgQueues.Add(JsonConvert.DeserializeObject<RabbitMsg>(Encoding.UTF8.GetString(delivery.Body.ToArray())));
            // With autoAck set to true, the broker counts each message as handled as soon as it is
            // delivered.
            ChatM._channel.BasicConsume(queueOut, true, consumer);

            TokopediaCom.Bot = new Chatbot();
            TokopediaCom.Inbox = new AxInbox();
            var channels = new List<TokopediaCom>();
            foreach (var account in ChatM.Accounts)
            {
                var channel = new TokopediaCom { Account = account };
                // Accounts start one after another. Start logs its own errors instead of throwing,
                // so an account whose start failed is still added to the list.
                await channel.Start();
                channels.Add(channel);
            }
            return channels;
        }
    }
}
