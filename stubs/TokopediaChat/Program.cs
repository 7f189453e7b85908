// Stand-in for the Tokopedia chat server, which cannot be had here: one seller's chat on a
// loopback port. /connect is the program's socket (each frame it sends is echoed back as the
// seller's message), /buyer plays a buyer, and the lookups answer from the conversations seen.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
app.UseWebSockets();
long sellerId = app.Configuration.GetValue<long>("SellerId");
string sellerName = app.Configuration["SellerName"];
long shopId = app.Configuration.GetValue<long>("ShopId");
var sockets = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
var conversations = new ConcurrentDictionary<string, Conversation>();
var images = new ConcurrentDictionary<string, (byte[] Bytes, string ContentType)>();

async Task Broadcast(string frame)
{
    var bytes = Encoding.UTF8.GetBytes(frame);
    foreach (var (socket, gate) in sockets)
    {
        await gate.WaitAsync();
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (WebSocketException) { sockets.TryRemove(socket, out _); }
        finally { gate.Release(); }
    }
}

app.Map("/connect", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    sockets[socket] = new SemaphoreSlim(1);
    try
    {
        await Echo(socket);
    }
    catch (WebSocketException)
    {
        // The program went away without closing the socket.
    }
    sockets.TryRemove(socket, out _);
});

// Writes each frame from the program to the console and echoes a sent message back to every
// socket as the seller's own message, with the frame's start_time.
async Task Echo(WebSocket socket)
{
    var buffer = new byte[64 * 1024];
    while (socket.State == WebSocketState.Open)
    {
        using var received = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            received.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        if (result.MessageType == WebSocketMessageType.Close)
            break;
        string text = Encoding.UTF8.GetString(received.ToArray());
        Console.WriteLine($"frame: {text}");
        var root = JsonNode.Parse(text);
        var data = root?["data"];
        if ((int?)root?["code"] != 103 || data == null)
            continue;
        long nano = (DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks) * 100;
        var echo = new JsonObject
        {
            ["msg_id"] = data["message_id"]?.DeepClone(),
            ["from_uid"] = sellerId,
            ["to_uid"] = sellerId,
            ["from"] = sellerName,
            ["from_user_name"] = sellerName,
            ["from_role"] = "Shop Owner",
            ["message"] = new JsonObject { ["original_reply"] = data["message"]?.DeepClone(), ["timestamp_unix"] = nano / 1_000_000_000, ["timestamp_unix_nano"] = nano },
            ["start_time"] = data["start_time"]?.DeepClone()
        };
        if (data["file_path"] != null)
            echo["attachment"] = new JsonObject { ["attributes"] = new JsonObject { ["image_url"] = data["file_path"].DeepClone() } };
        await Broadcast(new JsonObject { ["code"] = 103, ["data"] = echo }.ToJsonString());
    }
}

// A buyer's frame, sent to the program as it is; the buyer's conversation is remembered.
app.MapPost("/buyer", async (HttpRequest request) =>
{
    string frame = await new StreamReader(request.Body).ReadToEndAsync();
    var data = JsonNode.Parse(frame)?["data"];
    if (data?["msg_id"] != null && $"{data["from_uid"]}" != $"{sellerId}")
        conversations[$"{data["msg_id"]}"] = new Conversation($"{data["from_uid"]}", $"{data["from"]}", $"{data["thumbnail"]}", $"{data["shop_id"]}");
    await Broadcast(frame);
    return Results.Ok();
});

app.MapGet("/session", () => Results.Json(new { id = sellerId, name = sellerName, shop_Id = shopId, is_seller = true }));

app.MapGet("/conversation", (string user_id, string shop_id) =>
{
    var found = conversations.FirstOrDefault(c => user_id != "0" ? c.Value.UserId == user_id : shop_id != "0" && c.Value.ShopId == shop_id);
    return found.Key == null ? Results.NotFound() : Results.Json(new { msg_id = found.Key });
});

app.MapGet("/chat-info", (string msg_id) =>
    conversations.TryGetValue(msg_id, out var c) ? Results.Json(new { id = c.UserId, name = c.Name, thumbnail = c.Thumbnail }) : Results.NotFound());

app.MapPut("/images/{name}", async (string name, HttpRequest request) =>
{
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    images[name] = (body.ToArray(), request.ContentType ?? "application/octet-stream");
    return Results.Ok();
});

app.MapGet("/images/{name}", (string name) =>
    images.TryGetValue(name, out var image) ? Results.Bytes(image.Bytes, image.ContentType) : Results.NotFound());

app.Run();

record Conversation(string UserId, string Name, string Thumbnail, string ShopId);
