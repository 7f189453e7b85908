/*
 * Declares connection state: an outbox per instance, plus a websocket client and user id shared
 * across instances.
 */
using System.Security;
using System.Security.Authentication;
using ChatManagerShared;
using Serilog;
using Websocket.Client;

namespace ChatTokopediaCom;

public partial class TokopediaCom
{
    public TokopediaOutbox Outbox;
    public static IWebsocketClient client;
    /// <summary>
    /// Stays null until code elsewhere assigns it.
    /// </summary>
    public static string currentUserId = null;

    public const string WsUrl = "wss://chat.tokopedia.com/connect";
}
