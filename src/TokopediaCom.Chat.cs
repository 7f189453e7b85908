using System.Globalization;
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ChatTokopediaCom
{
    public partial class TokopediaCom
    {
        /// <summary>
        /// The chat server's socket address; its lookups are served over HTTP at the same host.
        /// </summary>
        public static string ChatUrl = WsUrl;
        private static HttpClient ChatHttp = null;

        /// <summary>
        /// Sends a text into conversation "to" as a MessageData frame on the shared socket.
        /// </summary>
        public async Task SendMessageText(long to, string text, long campaignId, long campaignResultId, long accountId, string note = "0", long msgId = 0, string name = null, string toId = null, string tags = null, bool dariCRM = false)
        {
            int Step = 0;
            try
            {
                Step = 1;
                string startTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                var frame = new MessageData { Code = 103, Data = new Data { MessageId = to, Message = text, StartTime = startTime } };
                Step = 2;
                KirimFrame(JsonConvert.SerializeObject(frame), to, startTime, accountId, note, msgId, dariCRM);
            }
            catch (Exception ex)
            {
                Logger.Error($"SendMessageText step {Step}: {ex.Message}");
                await RabbitAccountFailed(toId, $"{to}", text, accountId, true, msgId, ex.Message);
            }
        }

        /// <summary>
        /// Sends an image url into conversation "to" as a FileMessage frame; no upload step.
        /// </summary>
        public async Task SendMessageImage(long to, string url, string caption, long campaignId, long campaignResultId, long accountId, string note = "0", long msgId = 0)
        {
            int Step = 0;
            try
            {
                Step = 1;
                string startTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                // Attachment type 3 is an image, the same code the inbox gives images.
                var frame = new FileMessage { Code = 103, Data = new FileData { AttachmentType = 3, FilePath = url, Message = caption, MessageId = to, StartTime = startTime } };
                Step = 2;
                KirimFrame(JsonConvert.SerializeObject(frame), to, startTime, accountId, note, msgId, false);
            }
            catch (Exception ex)
            {
                Logger.Error($"SendMessageImage step {Step}: {ex.Message}");
                await RabbitAccountFailed(null, $"{to}", url, accountId, false, msgId, ex.Message);
            }
        }

        /// <summary>
        /// Puts a frame on the socket. The pending ListPsnRbt entry is added first, because the
        /// server's echo (same start_time) may arrive before Send returns; it goes again when the
        /// frame cannot be sent.
        /// </summary>
        private void KirimFrame(string frame, long to, string startTime, long accountId, string note, long msgId, bool dariCRM)
        {
            if (client == null || !client.IsRunning)
                throw new InvalidOperationException("Chat socket is not running");
            var rbt = new ListRabbit { IdTo = $"{to}", IdFrom = $"{accountId}", Pesan = startTime, IdAgent = note, IdPesan = msgId, dariCRM = dariCRM };
            ListPsnRbt.Add(rbt);
            if (!client.Send(frame))
            {
                ListPsnRbt.Remove(rbt);
                throw new InvalidOperationException("Chat socket refused the message");
            }
        }

        /// <summary>
        /// The existing conversation with a buyer (userId) or a shop (shopId), or null.
        /// </summary>
        public async Task<string> GetConversationIdAsync(long userId, long shopId)
        {
            int Step = 0;
            try
            {
                Step = 1;
                var json = await GetChatJsonAsync($"/conversation?user_id={userId}&shop_id={shopId}");
                Step = 2;
                return (string)json?["msg_id"];
            }
            catch (Exception ex)
            {
                Logger.Error($"GetConversationIdAsync step {Step}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The other party of conversation msgId: "Id", "Name" and "Image", or null.
        /// </summary>
        public async Task<Dictionary<string, string>> GetExtIdAsync(long msgId, bool flag, Account account)
        {
            int Step = 0;
            try
            {
                Step = 1;
                var json = await GetChatJsonAsync($"/chat-info?msg_id={msgId}&as_shop={(flag ? "true" : "false")}");
                if (json == null)
                    return null;
                Step = 2;
                return new Dictionary<string, string>
                {
                    { "Id", (string)json["id"] },
                    { "Name", (string)json["name"] },
                    { "Image", (string)json["thumbnail"] }
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"GetExtIdAsync step {Step}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The chat server's HTTP address: the socket's host, ws as http and wss as https.
        /// </summary>
        private static string ChatHttpUrl()
        {
            var uri = new Uri(ChatUrl);
            return $"{(uri.Scheme == "wss" ? "https" : "http")}://{uri.Authority}";
        }

        /// <summary>
        /// GETs a JSON object from the chat server with the session cookies; null when not found.
        /// </summary>
        private static async Task<JObject> GetChatJsonAsync(string pathAndQuery)
        {
            ChatHttp ??= new HttpClient(new HttpClientHandler { CookieContainer = Cookie });
            using var response = await ChatHttp.GetAsync(ChatHttpUrl() + pathAndQuery);
            if (!response.IsSuccessStatusCode)
                return null;
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }
    }
}
