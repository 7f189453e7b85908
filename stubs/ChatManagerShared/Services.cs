// Stand-in for the shared ChatManagerShared library's helpers and web API calls, which cannot
// be had here: each does the work itself on this machine instead of calling the web API.
using Newtonsoft.Json;

namespace ChatManagerShared
{
    public class ApiHelper
    {
        /// <summary>
        /// The web API's "convert Base64 to a file": writes the decoded bytes under ChatM.PathRoot and
        /// answers {"Filename", "OriginalName", "FileSize"}.
        /// </summary>
        public async Task<string> Base64ToMyObsalinFileAsync(string path, string mimeType, string base64, string name, bool flag)
        {
            byte[] bytes = Convert.FromBase64String(base64);
            string extension = (mimeType ?? "").Split(';')[0].Split('/').Last();
            string filename = $"{IdGenerator2.NextId()}.{(extension == "" ? "bin" : extension)}";
            Directory.CreateDirectory(ChatM.PathRoot);
            await File.WriteAllBytesAsync(Path.Combine(ChatM.PathRoot, filename), bytes);
            return JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "Filename", filename },
                { "OriginalName", name },
                { "FileSize", bytes.Length }
            });
        }
    }

    public class Api
    {
        /// <summary>
        /// The web API's campaign report, written to the console for the person running the program.
        /// </summary>
        public void ReportBroadcastCampaign(long campaignId, long campaignResultId, long accountId, string status, string reason)
        {
            Console.WriteLine($"Campaign {campaignId} result {campaignResultId} account {accountId}: {status} - {reason}");
        }
    }

    public static class IdGenerator2
    {
        private static long LastId;

        /// <summary>
        /// Unique, increasing ids taken from the clock's ticks.
        /// </summary>
        public static long NextId()
        {
            while (true)
            {
                long last = Interlocked.Read(ref LastId);
                long next = Math.Max(DateTime.UtcNow.Ticks, last + 1);
                if (Interlocked.CompareExchange(ref LastId, next, last) == last)
                    return next;
            }
        }
    }

    public class RandomGenerator
    {
        public string RandomString(int length, bool lowerCase)
        {
            var letters = new char[length];
            for (int i = 0; i < length; i++)
                letters[i] = (char)('A' + Random.Shared.Next(26));
            string text = new string(letters);
            return lowerCase ? text.ToLowerInvariant() : text;
        }
    }

    /// <summary>
    /// The chatbot; the connector only checks that one is set.
    /// </summary>
    public class Chatbot
    {
    }

    /// <summary>
    /// The chatbot's inbox: keeps each buyer message handed to the bot, no bot logic.
    /// </summary>
    public class AxInbox
    {
        public List<(string CvrId, string SenderName, string Body, string Type)> Messages { get; } = new();

        public void AddMessage(string cvrId, string senderName, string body, string type)
        {
            lock (Messages) Messages.Add((cvrId, senderName, body, type));
        }
    }

    public static class ListenSokets
    {
    }
}
