/*
 * Tests drive the running Tokopedia chat connector from outside and check what it does. They post
 * chat frames to a fake server through the fixture, queue outgoing messages, or call channel
 * methods directly. They then wait for the result in the Rabbit inbox, in the socket frames the
 * connector sent, or in the log. Every test waits on a result that its own conversation id or user
 * id picks out, so a message left over from another test does not satisfy it.
 */
using ChatManagerShared;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ChatTokopediaCom.Tests
{
    /// <summary>
    /// What the connector does, each through the program as Program.Run starts it. Every test keeps
    /// to conversations of its own, so the order of the tests does not matter.
    /// </summary>
    public class ChatTests : IClassFixture<ChatFixture>
    {
        /// <summary>
        /// xUnit builds one ChatFixture for the whole class and hands it to each test's
        /// constructor, so the connector, its queues and its log are shared by all tests.
        /// </summary>
        private readonly ChatFixture Fx;

        public ChatTests(ChatFixture fixture)
        {
            Fx = fixture;
        }

        [Fact]
        public void Start_ReadsSettings_ConnectsRabbitAndSocket_TakesSellerFromSession()
        {
            // These values can only hold after Program.Run has read the test settings, opened the
            // Rabbit connection and started the socket client.
            Assert.Equal("test", ChatM.Cfg.Rabbit_Domain);
            Assert.True(ChatM._connection.IsOpen);
            Assert.True(TokopediaCom.client.IsRunning);
            // The seller id from the session is stored twice, as text in currentUserId and as a
            // number in Session.UserId, and both must match the fixture's seller.
            Assert.Equal($"{ChatFixture.SellerId}", TokopediaCom.currentUserId);
            Assert.Equal(ChatFixture.SellerId, TokopediaCom.Session.UserId);
        }

        [Fact]
        public void BuyerText_IsPublishedAsContact()
        {
            Fx.PostBuyer(6002, 3002, "Halo &amp; apa kabar?");
            var msg = Fx.Inbox(m => m.CvrId == "6002");
            // A buyer's text arrives as a Contact from InboxCRM with BodyType 1, sent from the
            // buyer 3002 to the seller 1001.
            Assert.Equal(("Contact", "InboxCRM", 1, "3002", "1001"), (msg.Cmd, msg.Source, msg.Detail.BodyType, msg.SenderId, msg.ToId));
            Assert.Equal("1765700000123456789", msg.Data.BodyText);
            // The connector must decode HTML entities, so "&amp;" in the frame becomes "&" in
            // Body.
            Assert.Equal("Halo & apa kabar?", msg.Detail.Body);
            Assert.Equal(("Buyer 3002", "3002.png", 1L, 7L), (msg.Contact.Name, msg.Detail.Subject, msg.Detail.ProcessBy, msg.TenantId));
        }

        [Fact]
        public async Task BuyerAttachments_ArePublishedWithTheirTypes()
        {
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            (await new HttpClient().PutAsync(Fx.ChatUrl + "/images/t3.png", new ByteArrayContent(png) { Headers = { { "Content-Type", "image/png" } } })).EnsureSuccessStatusCode();
            Fx.PostBuyer(6031, 3031, "", new { attachment = new { attributes = new { image_url_secure = "http://chat.tokopedia.com/images/t3.png" } } });
            Fx.PostBuyer(6032, 3032, "", new { attachment = new { attributes = new { sticker_profile = new { image_url = "s.png" } } } });
            Fx.PostBuyer(6033, 3033, "", new { attachment = new { attributes = new { product_id = "77", product_profile = new { name = "Kaos", image_url = "k.png", url = "u", price = "Rp 50.000", remaining_stock = "3" } } } });
            var invoice = new { title = "INV", description = "1 barang", image_url = "i.png", total_amount = "Rp 1.250.000", code = "INV/1", href_url = "h", status = "Dikirim" };
            Fx.PostBuyer(6034, 3034, "", new { attachment = new { attributes = new { invoice_link = new { attributes = invoice } } } });
            Fx.PostBuyer(6035, 3035, "", new { attachment = new { attributes = new { image_url_secure = "https://images.example/x.png" } } });

            var image = Fx.Inbox(m => m.CvrId == "6031");
            Assert.Equal(3, image.Detail.BodyType);
            var file = JObject.Parse(image.Detail.Body);
            // A downloaded image is saved under PathRoot with the name given in Filename, and its
            // bytes must match the upload exactly.
            Assert.Equal(png, File.ReadAllBytes(Path.Combine(Fx.PathRoot, (string)file["Filename"])));
            Assert.Equal(png.Length, (int)file["FileSize"]);

            var sticker = Fx.Inbox(m => m.CvrId == "6032");
            Assert.Equal((7, "s.png"), (sticker.Detail.BodyType, (string)JObject.Parse(sticker.Detail.Body)["Filename"]));

            var product = Fx.Inbox(m => m.CvrId == "6033");
            Assert.Equal(11, product.Detail.BodyType);
            Assert.Equal(product.Detail.Body, product.Data.BodyHtml);
            var produk = JObject.Parse(product.Detail.Body);
            Assert.Equal(("77", "Kaos", "3"), ((string)produk["Id"], (string)produk["Name"], (string)produk["Stock"]));

            var order = Fx.Inbox(m => m.CvrId == "6034");
            Assert.Equal(14, order.Detail.BodyType);
            var orderBody = JObject.Parse(order.Detail.Body);
            // The order total "Rp 1.250.000" is expected as " 1250000": "Rp" and the dots are
            // removed, but the space between them stays.
            Assert.Equal(("INV/1", " 1250000", "Dikirim"), ((string)orderBody["id_pesanan"], (string)orderBody["total_harga"], (string)orderBody["status_order"]));
            Assert.Equal(order.Detail.Body, order.Data.BodyHtml);

            var elsewhere = Fx.Inbox(m => m.CvrId == "6035");
            // An image on another host is not downloaded, so its URL is published unchanged as the
            // Filename.
            Assert.Equal((3, "https://images.example/x.png"), (elsewhere.Detail.BodyType, (string)JObject.Parse(elsewhere.Detail.Body)["Filename"]));
        }

        [Fact]
        public void BuyerReply_IsStatus11WithTheReplyIdInBodyText()
        {
            Fx.PostBuyer(6004, 3004, "Yang ini", new { parent_reply = new { reply_time_string = "R9" } });
            var msg = Fx.Inbox(m => m.CvrId == "6004");
            Assert.Equal(11, msg.Detail.Status);
            // For a reply, BodyText is the message id, then the separator "[-|<=IdAlias=>|-]",
            // then the reply_time_string of the parent message.
            Assert.Equal("1765700000123456789[-|<=IdAlias=>|-]R9", msg.Data.BodyText);
        }

        [Fact]
        public void SellerMessageTypedOutside_IsAccountWithAgent0_BuyerFromChatInfo()
        {
            Fx.PostBuyer(6005, 3005, "Sudah dikirim?");
            // Waiting for the buyer's message first makes sure conversation 6005 is known before
            // the seller's frame is posted.
            Fx.Inbox(m => m.CvrId == "6005");
            Fx.Post(new
            {
                code = 103,
                data = new
                {
                    msg_id = 6005, from_uid = ChatFixture.SellerId, to_uid = ChatFixture.SellerId, from = "Toko", from_user_name = "Toko", from_role = "Shop Owner",
                    message = new { original_reply = "Sudah, kak", timestamp_unix = 1700000000, timestamp_unix_nano = 1700000000000000000 },
                    start_time = "2026-12-14T09:00:00.000Z"
                }
            });
            // A seller message typed outside the connector comes back with the seller in both
            // from_uid and to_uid, so the buyer (3005) must be taken from the conversation's chat
            // info.
            var msg = Fx.Inbox(m => m.CvrId == "6005" && m.Cmd == "Account");
            Assert.Equal(("Success", "Sudah, kak", "0", 0L), (msg.Source, msg.Detail.Body, msg.Detail.Note, msg.Data.Id));
            Assert.Equal(("3005", "Buyer 3005", "3005.png", "Toko"), (msg.ToId, msg.Contact.Name, msg.Detail.Subject, msg.Data.ChannelNm));
            // Both timestamp_unix and timestamp_unix_nano stand for the same moment and start_time
            // does not, so this checks that Created is not taken from start_time.
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), msg.Created);
        }

        [Fact]
        public void QueuedReply_IsSentEchoedAndPublishedWithAgentAndMessageId()
        {
            Fx.PostBuyer(6006, 3006, "Ada stok?");
            // The arguments are the source, the conversation id, the recipient, the text, the
            // message id 66, the agent "7" and a JSON list of attachments.
            Fx.Queue("InboxCRM", "6006", "3006", "Ada, kak", 66, "7", "[{\"Filename\":\"a.png\"}]");
            // The text and the attachment go out as two separate frames, and only the attachment
            // frame has a file_path.
            Assert.Equal("Ada, kak", (string)Fx.Frame(f => (long)f["data"]["message_id"] == 6006 && f["data"]["file_path"] == null)["data"]["message"]);
            // The attachment's bare file name "a.png" is sent as a full URL under the files host.
            Assert.Equal("http://files.example/file/a.png", (string)Fx.Frame(f => (long)f["data"]["message_id"] == 6006 && f["data"]["file_path"] != null)["data"]["file_path"]);

            var text = Fx.Inbox(m => m.CvrId == "6006" && m.Cmd == "Account" && m.Detail.BodyType == 1);
            Assert.Equal(("Ada, kak", "7", 66L, "3006"), (text.Detail.Body, text.Detail.Note, text.Data.Id, text.ToId));
            var image = Fx.Inbox(m => m.CvrId == "6006" && m.Cmd == "Account" && m.Detail.BodyType == 3);
            Assert.Equal(("http://files.example/file/a.png", "7", 66L), ((string)JObject.Parse(image.Detail.Body)["Filename"], image.Detail.Note, image.Data.Id));
        }

        [Fact]
        public void QueuedMessage_LooksUpConversationByUserThenShop_OrReportsFailure()
        {
            var connection = ChatM._connection;
            Fx.PostBuyer(6007, 3007, "Halo");
            Fx.PostBuyer(6017, 3017, "Halo", new { shop_id = 4017 });
            // This waits until conversation 6017 has been published, so the shop lookup for 4017
            // has a conversation to find.
            Fx.Inbox(m => m.CvrId == "6017");
            // With no conversation id, the recipient is looked up first as a user id (3007) and
            // then as a shop id (4017); 9997 and 9998 match neither.
            Fx.Queue("InboxCRM", "", "3007", "Untuk pembeli");
            Fx.Queue("InboxCRM", "", "4017", "Untuk toko");
            Fx.Queue("InboxCRM", "", "9997", "Tidak ada");
            Fx.Queue("Campaign", "", "9998", "Promo", 98);

            Assert.Equal("Untuk pembeli", (string)Fx.Frame(f => (long)f["data"]["message_id"] == 6007)["data"]["message"]);
            Assert.Equal("Untuk toko", (string)Fx.Frame(f => (long)f["data"]["message_id"] == 6017)["data"]["message"]);
            // An InboxCRM message that cannot be sent is published back to the inbox as Failed,
            // with the reason in Subject and the text in Body.
            var failed = Fx.Inbox(m => m.ToId == "9997");
            Assert.Equal(("Account", "Failed", "User Id or Shop Id not valid", "Tidak ada"), (failed.Cmd, failed.Source, failed.Detail.Subject, failed.Detail.Body));
            // A Campaign failure is only written to the log, so the test polls the log before it
            // asserts.
            ChatFixture.Wait(() => Fx.Logged().Contains("Campaign 98 result 99 account 1: Failed - User Id or Shop Id not valid"), 10);
            Assert.Contains("Campaign 98 result 99 account 1: Failed - User Id or Shop Id not valid", Fx.Logged());
            // The same connection object must still be in use, so a failed send must not make the
            // connector reconnect to Rabbit.
            Assert.Same(connection, ChatM._connection);
        }

        [Fact]
        public void Campaign_GoesThroughOutboxIntoTheChat()
        {
            // A Campaign message with a conversation id is sent the same way as an inbox reply: a
            // text frame and then a frame for the file.
            Fx.Queue("Campaign", "6008", "3008", "Promo akhir tahun", 80, null, "[{\"Filename\":\"promo.png\"}]");
            Assert.Equal("Promo akhir tahun", (string)Fx.Frame(f => (long)f["data"]["message_id"] == 6008 && f["data"]["file_path"] == null)["data"]["message"]);
            Assert.Equal("http://files.example/file/promo.png", (string)Fx.Frame(f => (long)f["data"]["message_id"] == 6008 && f["data"]["file_path"] != null)["data"]["file_path"]);
        }

        [Fact]
        public async Task BotAnswers_AreSentWithTheBotName()
        {
            // A body that fails to parse, with a brace in the parser's message, is logged.
            ChatM.MsgQueues.Add(new RabbitMsg { Source = "BotpressCloud", ToId = "6090", Data = new Campaign { ChannelId = 1505, Body = "{\"type\":{}}" }, Detail = new CampaignResult { ProcessBy = 1 } });
            // The handler is called directly, so the broken body in the queue is handled and
            // logged before the next messages are queued.
            await Fx.Channel.OnTimerAntrian(null, EventArgs.Empty);
            Fx.Queue("BotpressCloud", null, "6091", "{\"type\":\"text\",\"payload\":{\"text\":\"Halo\"}}");
            Fx.Queue("BotpressCloud", null, "6092", "{\"type\":\"image\",\"payload\":{\"imageUrl\":\"http://img.example/b.png\"}}");
            Fx.Queue("BotpressCloud", null, "6093", "{\"type\":\"carousel\",\"payload\":{\"items\":[{\"title\":\"A\",\"subtitle\":\"a\",\"imageUrl\":\"1.png\"},{\"title\":\"B\",\"subtitle\":\"b\",\"imageUrl\":\"2.png\"}]}}");
            Fx.Queue("BotpressCloud", null, "6094", "{\"type\":\"choice\",\"payload\":{\"text\":\"Pilih\",\"options\":[{\"label\":\"Ya\",\"value\":\"1\"},{\"label\":\"Tidak\",\"value\":\"2\"}]}}");
            Fx.Queue("BotpressCloud", null, "6095", "{\"type\":\"location\",\"payload\":{\"address\":\"Jl\",\"latitude\":1.5,\"longitude\":2.5}}");

            string Sent(long to, string key) => (string)Fx.Frame(f => (long)f["data"]["message_id"] == to)["data"][key];
            Assert.Equal("Bot: Halo", Sent(6091, "message"));
            Assert.Equal("http://img.example/b.png", Sent(6092, "file_path"));
            // A carousel becomes one text message: "- title", the subtitle and the image URL on
            // separate lines, with a blank line after each item.
            Assert.Equal("Bot: \n- A\na\n1.png\n\n- B\nb\n2.png\n", Sent(6093, "message"));
            // For each choice there is a "- label" line, followed by an indented line that tells
            // the buyer to type the value.
            Assert.Equal("Bot: Pilih\n- Ya\n    ketik \"1\"\n- Tidak\n    ketik \"2\"", Sent(6094, "message"));
            // A location is sent as a maps link built from the latitude and longitude, with z=20.
            Assert.Equal("Bot: https://maps.google.com/maps?q=1.5,2.5&z=20", Sent(6095, "message"));
            Assert.Contains("OnTimerSendMessage step 8 : Unexpected character encountered while parsing value: {", Fx.Logged());
        }

        [Fact]
        public void BuyerText_ReachesTheBotInboxOnlyWhileBotActive()
        {
            Fx.PostBuyer(6010, 3010, "Untuk bot");
            Fx.Inbox(m => m.CvrId == "6010");
            // Only the message sent while BotActive is 0 should be kept out of the bot inbox.
            Fx.Channel.Account.BotActive = 0;
            try
            {
                Fx.PostBuyer(6110, 3110, "Bukan untuk bot");
                Fx.Inbox(m => m.CvrId == "6110");
            }
            finally
            {
                // BotActive is set back inside finally, so the shared account is restored for the
                // other tests even if the wait above fails.
                Fx.Channel.Account.BotActive = 1;
            }
            // The assertions read the list while holding a lock on the list itself, so they do not
            // run at the same time as any writer that locks the same list.
            lock (TokopediaCom.Inbox.Messages)
            {
                // Each bot inbox entry is a tuple: the conversation id, a null, the text and its
                // type.
                Assert.Contains(("6010", null, "Untuk bot", "text"), TokopediaCom.Inbox.Messages);
                Assert.DoesNotContain(TokopediaCom.Inbox.Messages, m => m.CvrId == "6110");
            }
        }

        [Fact]
        public async Task RabbitAccountBOT_PublishesTextAndImage()
        {
            await Fx.Channel.RabbitAccountBOT("6011", "Jawaban bot", Fx.Channel.Account);
            await Fx.Channel.RabbitAccountBOT("6011", "bot.png", Fx.Channel.Account, "image");
            var text = Fx.Inbox(m => m.CvrId == "6011" && m.Detail.BodyType == 1);
            // A bot answer is published as Account with Success and agent "0", and its BodyText is
            // expected to be 10 characters long.
            Assert.Equal(("Account", "Success", "Jawaban bot", "0", 10), (text.Cmd, text.Source, text.Detail.Body, text.Detail.Note, text.Data.BodyText.Length));
            var image = Fx.Inbox(m => m.CvrId == "6011" && m.Detail.BodyType == 3);
            // A bot image is published as a file body that has only a Filename; OriginalName and
            // FileSize are left empty.
            Assert.Equal("{\"Filename\":\"bot.png\",\"OriginalName\":\"\",\"FileSize\":\"\"}", image.Detail.Body);
        }

        [Fact]
        public async Task TrySendMessageText_SendsTextAndImage_OtherTipeNothing()
        {
            await Fx.Channel.TrySendMessageText("1", "6012", "Teks", "", "text", 0, 0);
            await Fx.Channel.TrySendMessageText("1", "6012", "http://img.example/t.png", "Keterangan", "image", 0, 0);
            // Any tipe other than text or image sends nothing. That is why the check below expects
            // exactly three frames for 6012.
            await Fx.Channel.TrySendMessageText("1", "6012", "video.mp4", "", "video", 0, 0);
            await Fx.Channel.TrySendMessageText("1", "6012", "Terakhir", "", "text", 0, 0);
            // Waiting for the last frame before taking the snapshot assumes that frames are
            // recorded in the order they were sent.
            Fx.Frame(f => (string)f["data"]["message"] == "Terakhir");
            var sent = Fx.Frames().Where(f => (long)f["data"]["message_id"] == 6012).ToList();
            Assert.Equal(new[] { "Teks", "Keterangan", "Terakhir" }, sent.Select(f => (string)f["data"]["message"]));
            // An image goes out as one frame: the caption is in message and the URL is in
            // file_path.
            Assert.Equal("http://img.example/t.png", (string)sent[1]["data"]["file_path"]);
        }

        [Fact]
        public async Task RabbitAccount_TypeCodes_NoAgent_CreatedFromAlias()
        {
            var account = Fx.Channel.Account;
            await Fx.Channel.RabbitAccount("1001", "3013", "6013|1700000000000000000", "{}", account, "00", "produk", 5, false);
            await Fx.Channel.RabbitAccount("1001", "3013", "6113|1700000000000000000", "s.png", account, "", "sticker", 5, false);
            await Fx.Channel.RabbitAccount("1001", "3013", "6213|1700000000000000000", "Teks", account, "9", "lain", 5, false);

            var product = Fx.Inbox(m => m.CvrId == "6013");
            // For a product, the agent "00" is turned into a null Note, and the body is copied
            // into BodyHtml.
            Assert.Equal((11, null, "{}"), (product.Detail.BodyType, product.Detail.Note, product.Data.BodyHtml));
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), product.Created);
            var sticker = Fx.Inbox(m => m.CvrId == "6113");
            Assert.Equal((7, null, ""), (sticker.Detail.BodyType, sticker.Detail.Note, sticker.Data.BodyHtml));
            var other = Fx.Inbox(m => m.CvrId == "6213");
            // An unknown tipe such as "lain" is published as text with BodyType 1, and its agent
            // "9" is kept.
            Assert.Equal((1, "9"), (other.Detail.BodyType, other.Detail.Note));
        }

        [Fact]
        public async Task MessageThatFailsToBuild_IsNotPublished()
        {
            // An alias with no "|" fails inside RabbitContact, and one whose second part is not a
            // number fails inside RabbitAccount; neither message may reach the inbox.
            await Fx.Channel.RabbitContact("3016", "1001", "6016", "Tanpa alias", Fx.Channel.Account, "Buyer", "", "text");
            await Fx.Channel.RabbitAccount("1001", "3016", "6116|bukan-angka", "Teks", Fx.Channel.Account, "9", "text", 5, false);
            await Fx.Channel.RabbitContact("3016", "1001", "6216|1", "Dengan alias", Fx.Channel.Account, "Buyer", "", "text");
            // Message 6216 is valid and is sent last, so once it arrives the two bad messages
            // before it have already been handled.
            Fx.Inbox(m => m.CvrId == "6216");
            // The contact message fails before any of its own fields is set.
            Assert.Equal(0, Fx.InboxCount(m => m.Cmd == null || m.CvrId == "6116"));
            Assert.Contains("RabbitContact step 6", Fx.Logged());
            Assert.Contains("RabbitAccount step 9", Fx.Logged());
        }

        [Fact]
        public void PesanMasuk_IgnoresOtherCodes_AndGoesOnAfterAFrameThatThrows()
        {
            // Frames with code 104 are ignored. Message 6014 must therefore appear in the inbox
            // only once, from the buyer frame that follows.
            Fx.Post(new { code = 104, data = new { msg_id = 6014, from_uid = 3014, to_uid = ChatFixture.SellerId, message = new { original_reply = "Abaikan" } } });
            // A msg_id that is not a number makes the handler throw at step 5. The test then
            // checks that the next frame is still processed.
            Fx.Post(new { code = 103, data = new { msg_id = "bukan-angka", from_uid = ChatFixture.SellerId, to_uid = ChatFixture.SellerId, from_role = "User", message = new { original_reply = "Rusak" } } });
            Fx.PostBuyer(6014, 3014, "Diproses");
            Assert.Equal("Diproses", Fx.Inbox(m => m.CvrId == "6014").Detail.Body);
            Assert.Equal(1, Fx.InboxCount(m => m.CvrId == "6014"));
            // The error is written to the log by the frame handler, so the test polls the log
            // before it asserts.
            ChatFixture.Wait(() => Fx.Logged().Contains("PesanMasuk step 5"), 5);
            Assert.Contains("PesanMasuk step 5", Fx.Logged());
        }
    }
}
