/*
 * Signs one account in to the chat in a fixed order. It loads the account's cookies into the
 * shared cookie jar, reads the signed-in user from /session, creates the outbox, attaches the
 * socket and starts the queue timer. The first failure logs its step number and skips every later
 * step.
 */
using System.Net.WebSockets;
using Websocket.Client;

namespace ChatTokopediaCom
{
    public partial class TokopediaCom
    {
        /// <summary>
        /// Signs this account in to the chat, connects the shared socket to PesanMasuk and starts
        /// the queue timer.
        /// </summary>
        public async Task Start()
        {
            int Step = 0;
            try
            {
                Step = 1;
                Session.Cookie = Account.Cookie;
                var chatHost = new Uri(ChatHttpUrl());
                // Each "name=value" piece is stored for the chat's HTTP host. The socket below
                // sends the same cookie jar.
                foreach (string cookie in (Account.Cookie ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    Cookie.SetCookies(chatHost, cookie);

                Step = 2;
                // When /session does not succeed, GetChatJsonAsync returns null, and ToObject then
                // throws; this is logged as step 2.
                var user = (await GetChatJsonAsync("/session")).ToObject<TokopediaSessionUser>();
                Session.UserId = user.id;
                currentUserId = $"{user.id}";

                Step = 3;
                Outbox = new TokopediaOutbox(this);

                Step = 4;
                // The socket is shared: only the first account creates it. Each later account adds
                // its own PesanMasuk subscription with its own Account.
                client ??= new WebsocketClient(new Uri(ChatUrl), () => new ClientWebSocket { Options = { Cookies = Cookie } });
                client.MessageReceived.Subscribe(message => PesanMasuk(message, Account));
                if (!client.IsStarted)
                    await client.Start();

                Step = 5;
                TimerAntrian.Elapsed += async (sender, e) => await OnTimerAntrian(sender, e);
                TimerAntrian.Start();
            }
            catch (Exception ex)
            {
                Logger.Error($"Start step {Step}: {ex.Message}");
            }
        }
    }
}
