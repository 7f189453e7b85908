/*
 * Turns chat socket frames for one account into calls to RabbitAccount or RabbitContact.
 * PesanMasuk parses each JSON frame and keeps only those with code "103". It sorts the data block
 * into text, image, product, sticker or order by the keys it carries. Images on the chat host are
 * downloaded with the shared Cookie container and passed to ApiHelper, whose result becomes the
 * payload; other media are wrapped as a small Filename JSON. Frames sent by currentUserId go to
 * RabbitAccount after a ListPsnRbt lookup adds agent data, frames addressed to currentUserId go to
 * RabbitContact, and a Step counter tells the single catch block where a frame failed.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Websocket.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using ChatManagerShared;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Reactive.Linq;
using System;
using static ChatManagerShared.ChatM;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Net.Http.Headers;
using System.Text.Json;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using static ChatManagerShared.ListenSokets;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using PriorityQueues;
using System.Linq;

namespace ChatTokopediaCom
{
    public partial class TokopediaCom
    {
        /// <summary>
        /// Being async void, callers cannot await this handler or see its failures. Every exception
        /// inside the try, including those from awaited calls, stops at the catch at the end and is
        /// only logged, so a frame that fails is dropped with nothing sent.
        /// </summary>
        private async void PesanMasuk(ResponseMessage message, ChatManagerShared.Account account)
        {
            // Step is read only by the catch log: 1 before logging, 2 once text is present, 3
            // while fields and attachments are read, 5 in the outgoing branch and 6 in the
            // incoming branch. Step 4 is overwritten by 5 with no call in between, so a log never
            // shows it.
            int Step = 0;
            try
            {
                Step = 1;
                Logger.Verbose("Message received: {message}", message);
                String Msg = message.Text;
                // Null or empty text ends the call with nothing sent.
                if (!String.IsNullOrEmpty(Msg))
                {
                    Step = 2;
                    // Text that is not JSON throws here and is logged as step 2. For a JSON
                    // object, dynamic member access on the result gives null for a missing
                    // property instead of throwing.
                    var JsonMsg = JsonConvert.DeserializeObject<dynamic>(Msg);
                    string code = JsonMsg.code;
                    // Only code "103" is handled; any other code, or a frame without one, is
                    // passed over silently.
                    if (code == "103")
                    {
                        Step = 3;
                        dynamic JsonMsgData = JsonMsg.data;

                        string msg_id = JsonMsgData.msg_id;
                        // from_uid is compared as text against currentUserId below to decide the
                        // direction of the frame.
                        string Sender = JsonMsgData.from_uid;

                        string senderName = JsonMsgData.from;
                        string thumbnail = JsonMsgData.thumbnail;

                        string source = JsonMsgData.source;

                        // For "gambar" and "sticker" this ends up holding the payload: either the
                        // string returned by the upload API or a JSON object with Filename,
                        // OriginalName and FileSize. The log lines below parse it as JSON to read
                        // Filename.
                        string image_url_secure = "";
                        Produk produk = new Produk();
                        // Each attachment check below may overwrite tipe, so the last matching key
                        // wins, in this order: image_url_secure, image_url, product_profile,
                        // sticker_profile, invoice_link on the data, invoice_link in attributes.
                        string tipe = "text";

                        string mimetype = "";
                        // Stays empty unless an invoice_link is found; it is the payload sent for
                        // tipe "order".
                        string invoiceMsg = "";

                        // GetDirectoryName on a path ending in a separator returns it without that
                        // separator, so a PathRoot of root\ gives root\downloads.
                        string FolderTujuan = Path.GetDirectoryName(ChatManagerShared.ChatM.PathRoot + @"downloads\");

                        // Serialising the data and parsing it again gives a separate JObject copy,
                        // used only to test for the optional keys attachment and parent_reply.
                        var objekJson = JObject.Parse(JsonConvert.SerializeObject(JsonMsg.data));

                        var kunciAda = objekJson.ContainsKey("attachment");
                        if (kunciAda)
                        {
                            var attachment = JsonMsgData.attachment;
                            var attributes = attachment.attributes;

                            // The attributes value is converted to JObject for key tests. If an
                            // attachment has no attributes object, the ContainsKey calls below
                            // throw and the frame is logged at step 3.
                            JObject Jattributes = attachment.attributes;

                            var tipeGambar = Jattributes.ContainsKey("image_url_secure");

                            var tipeGambar1 = Jattributes.ContainsKey("image_url");
                            // The two image keys are checked independently. When both exist, the
                            // image_url block below replaces whatever this block produced,
                            // including an uploaded file reference.
                            if (tipeGambar)
                            {
                                image_url_secure = attributes.image_url_secure;

                                const string chatHost = "chat.tokopedia.com";
                                // The image is fetched only for an absolute http or https URL on
                                // the chat host. Any other URL is kept as it is, in the same
                                // Filename JSON as image_url, and tipe still becomes "gambar".
                                if (Uri.TryCreate(image_url_secure, UriKind.Absolute, out Uri imageUri)
                                    && (imageUri.Scheme == Uri.UriSchemeHttps || imageUri.Scheme == Uri.UriSchemeHttp)
                                    && string.Equals(imageUri.Host, chatHost, StringComparison.OrdinalIgnoreCase))
                                {
                                    // GetResponse is synchronous, so the thread running this
                                    // handler waits for the download. An error status throws
                                    // WebException, which ends the frame at step 3 with nothing
                                    // sent.
                                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(imageUri);
                                    request.Method = "GET";
                                    request.CookieContainer = Cookie;
                                    request.Referer = "https://seller.tokopedia.com/chat";
                                    request.Headers.Add("Accept-Encoding", "gzip, deflate, br");
                                    request.Host = chatHost;
                                    // The using blocks close the response and its stream even when
                                    // reading or the upload throws.
                                    using (HttpWebResponse lxResponse = (HttpWebResponse)request.GetResponse())
                                    {
                                        using (BinaryReader reader = new BinaryReader(lxResponse.GetResponseStream()))
                                        {
                                            mimetype = lxResponse.ContentType;
                                            if (!Directory.Exists(FolderTujuan))
                                                Directory.CreateDirectory(FolderTujuan);

                                            // ReadBytes returns fewer bytes when the stream ends
                                            // first. An image up to 10 * 1024 * 1024 = 10,485,760
                                            // bytes arrives whole, and a larger one is cut at that
                                            // length.
                                            Byte[] lnByte = reader.ReadBytes(10 * 1024 * 1024);

                                            string base64String = Convert.ToBase64String(lnByte);

                                            // The whole image goes as base64, four characters per
                                            // three bytes: a 3,000-byte image becomes a
                                            // 4,000-character string. It is sent with the
                                            // response's content type, and the returned string
                                            // replaces the URL as the payload.
                                            var api = new ApiHelper();
                                            // Convert Base64 to Files
                                            image_url_secure = await api.Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", mimetype, base64String, "", true);
                                            tipe = "gambar";
                                        }
                                    }
                                }
                                else
                                {
                                    var ImgContact = new Dictionary<string, dynamic>();
                                    ImgContact.Add("Filename", image_url_secure);
                                    ImgContact.Add("OriginalName", "");
                                    ImgContact.Add("FileSize", "");
                                    image_url_secure = JsonConvert.SerializeObject(ImgContact);
                                }

                                tipe = "gambar";
                            }

                            // image_url is wrapped as it stands, with no download and no host
                            // check.
                            if (tipeGambar1)
                            {
                                tipe = "gambar";

                                var ImgContact = new Dictionary<string, dynamic>();
                                ImgContact.Add("Filename", attributes.image_url);
                                ImgContact.Add("OriginalName", "");
                                ImgContact.Add("FileSize", "");
                                image_url_secure = JsonConvert.SerializeObject(ImgContact);
                            }



                            // A product attachment overrides any image type, and the whole Produk
                            // built here is serialised as the payload. A field missing from
                            // product_profile is read as null.
                            var tipeProduk = Jattributes.ContainsKey("product_profile");
                            if (tipeProduk)
                            {
                                produk = new Produk();
                                produk.Id = attributes.product_id;
                                produk.Name = attributes.product_profile.name;
                                produk.Image = attributes.product_profile.image_url;
                                produk.Url = attributes.product_profile.url;
                                produk.Price = attributes.product_profile.price;
                                produk.Stock = attributes.product_profile.remaining_stock;
                                produk.Notes = null;
                                tipe = "produk";
                            }

                            // A sticker overrides image and product types and sets only the
                            // Filename JSON from its image_url. If product_profile was also
                            // present, produk stays filled but is not sent, because tipe is no
                            // longer "produk".
                            var tipeSticker = Jattributes.ContainsKey("sticker_profile");
                            if (tipeSticker)
                            {
                                tipe = "sticker";
                                var ImgContact = new Dictionary<string, dynamic>();
                                ImgContact.Add("Filename", attributes.sticker_profile.image_url);
                                ImgContact.Add("OriginalName", "");
                                ImgContact.Add("FileSize", "");
                                image_url_secure = JsonConvert.SerializeObject(ImgContact);
                            }

                            // This check reads invoice_link on the message data itself, yet it
                            // runs only when the data also has an attachment. The attributes-level
                            // check after it runs too, and when both exist its invoiceMsg is the
                            // one kept.
                            var tipeOrder = JsonMsgData.ContainsKey("invoice_link");
                            if (tipeOrder)
                            {
                                tipe = "order";
                                var invoiceObj = JsonMsgData.invoice_link.attributes;
                                // The invoice is described as one item with quantity 1. Its name
                                // joins title and description with a single space.
                                var ProductList = new List<Dictionary<string, dynamic>>();
                                var obj = new Dictionary<string, dynamic>();
                                obj.Add("Jumlah", 1);
                                obj.Add("Nama", invoiceObj.title + $" {invoiceObj.description}");
                                obj.Add("img", $"{invoiceObj.image_url}");
                                // "Rp" and the thousands dots are removed to leave a plain number
                                // string; for example "Rp1.250.000" becomes "1250000".
                                obj.Add("harga", $"{invoiceObj.total_amount}".Replace("Rp", "").Replace(".", ""));
                                ProductList.Add(obj);

                                var ImgContact = new Dictionary<string, dynamic>();
                                ImgContact.Add("Filename", $"{invoiceObj.image_url}");
                                ImgContact.Add("OriginalName", "");
                                ImgContact.Add("FileSize", "");

                                // foto and items are nested as JSON strings inside the outer JSON,
                                // so a reader must parse them a second time. diskon is the number
                                // 0 while pajak is the string "0".
                                var OrderObjObsalin = new Dictionary<string, dynamic>();
                                OrderObjObsalin.Add("foto", JsonConvert.SerializeObject(ImgContact));
                                OrderObjObsalin.Add("items", JsonConvert.SerializeObject(ProductList));
                                OrderObjObsalin.Add("nama_produk", invoiceObj.title + $" {invoiceObj.description}");
                                OrderObjObsalin.Add("id_pesanan", invoiceObj.code);
                                OrderObjObsalin.Add("total_harga", $"{invoiceObj.total_amount}".Replace("Rp", "").Replace(".", ""));
                                OrderObjObsalin.Add("diskon", 0);
                                OrderObjObsalin.Add("url_invoice", $" {invoiceObj.href_url}");
                                OrderObjObsalin.Add("jumlah_produk", 1);
                                OrderObjObsalin.Add("pajak", "0");
                                OrderObjObsalin.Add("status_order", invoiceObj.status);

                                OrderObjObsalin.Add("mata_uang", "Rp ");
                                invoiceMsg = JsonConvert.SerializeObject(OrderObjObsalin);
                            }

                            // Same construction as the block above, taken from
                            // attachment.attributes.invoice_link; the only other difference is
                            // where pajak sits in the key order.
                            var tipeOrder1 = Jattributes.ContainsKey("invoice_link");
                            if (tipeOrder1)
                            {
                                tipe = "order";
                                var invoiceObj = attributes.invoice_link.attributes;
                                var ProductList = new List<Dictionary<string, dynamic>>();
                                var obj = new Dictionary<string, dynamic>();
                                obj.Add("Jumlah", 1);
                                obj.Add("Nama", invoiceObj.title + $" {invoiceObj.description}");
                                obj.Add("img", $"{invoiceObj.image_url}");
                                obj.Add("harga", $"{invoiceObj.total_amount}".Replace("Rp", "").Replace(".", ""));
                                ProductList.Add(obj);

                                var ImgContact = new Dictionary<string, dynamic>();
                                ImgContact.Add("Filename", $"{invoiceObj.image_url}");
                                ImgContact.Add("OriginalName", "");
                                ImgContact.Add("FileSize", "");

                                var OrderObjObsalin = new Dictionary<string, dynamic>();
                                OrderObjObsalin.Add("foto", JsonConvert.SerializeObject(ImgContact));
                                OrderObjObsalin.Add("items", JsonConvert.SerializeObject(ProductList));
                                OrderObjObsalin.Add("nama_produk", invoiceObj.title + $" {invoiceObj.description}");
                                OrderObjObsalin.Add("id_pesanan", invoiceObj.code);
                                OrderObjObsalin.Add("total_harga", $"{invoiceObj.total_amount}".Replace("Rp", "").Replace(".", ""));
                                OrderObjObsalin.Add("diskon", 0);
                                OrderObjObsalin.Add("pajak", "0");
                                OrderObjObsalin.Add("url_invoice", $" {invoiceObj.href_url}");
                                OrderObjObsalin.Add("jumlah_produk", 1);
                                OrderObjObsalin.Add("status_order", invoiceObj.status);
                                OrderObjObsalin.Add("mata_uang", "Rp ");
                                invoiceMsg = JsonConvert.SerializeObject(OrderObjObsalin);
                            }
                        }

                        // Stays empty for a normal message. For a reply it holds the parent's
                        // reply_time_string, which every send below appends to tipe as
                        // "tipe|idReply", e.g. "text|X" when reply_time_string is X.
                        string idReply = "";
                        var isReply = objekJson.ContainsKey("parent_reply");
                        if (isReply)
                        {
                            idReply = JsonMsgData.parent_reply.reply_time_string;
                        }

                        // Receiver becomes "0" when to_uid equals the sender, e.g. from_uid 501
                        // and to_uid 501; in the outgoing branch such frames get the real receiver
                        // from GetExtIdAsync. to_uid is compared through its interpolated text, so
                        // a numeric value still matches its string form.
                        string Receiver = "";
                        if (($"{JsonMsgData.to_uid}") != Sender)
                        {
                            Receiver = $"{JsonMsgData.to_uid}";
                        }
                        else
                        {
                            Receiver = "0";
                        }

                        // message is read without a check, so a frame lacking it throws when
                        // original_reply is read and is logged at step 3.
                        var message1 = JsonMsgData.message;
                        // The reply text is the payload only when no attachment changed tipe from
                        // "text"; otherwise the media, product or order payload is sent instead.
                        string pesan = message1.original_reply;
                        string timestamp_unix = message1.timestamp_unix;
                        // Only the nanosecond timestamp is forwarded, joined to msg_id as
                        // "msg_id|nano", e.g. "42|987654321".
                        string timestamp_unix_nano = message1.timestamp_unix_nano;

                        // Entities in the reply are decoded before forwarding. For example,
                        // "&amp;" becomes "&".
                        pesan = HttpUtility.HtmlDecode(pesan);

                        Step = 4;
                        string pesanAda = null;
                        string toName = null;

                        Step = 5;
                        // Frames from the account's own user go to RabbitAccount, and frames
                        // addressed to that user go to RabbitContact. A frame matching neither is
                        // dropped.
                        if (pesanAda == null && Sender == currentUserId)
                        {
                            // With no usable to_uid, the receiver's id, name and avatar come from
                            // GetExtIdAsync, keyed by msg_id. Its flag is false when from_role is
                            // "User" and true for any other role. A null result leaves Receiver
                            // "0" and toName null, and Int64.Parse throws on a non-numeric msg_id,
                            // ending the frame at step 5.
                            if (Receiver == "0")
                            {
                                if (JsonMsgData.from_role == "User")
                                {
                                    var objext = await GetExtIdAsync(Int64.Parse($"{msg_id}"), false, account);
                                    if (objext != null)
                                    {
                                        Receiver = objext["Id"];
                                        toName = objext["Name"];
                                        thumbnail = objext["Image"];
                                    }
                                }
                                else
                                {
                                    var objext = await GetExtIdAsync(Int64.Parse($"{msg_id}"), true, account);
                                    if (objext != null)
                                    {
                                        Receiver = objext["Id"];
                                        toName = objext["Name"];
                                        thumbnail = objext["Image"];
                                    }
                                }
                            }
                            // In a custom date format ":" is the culture's time separator, while
                            // "*", "T" and "Z" are copied literally. Writing "*" and replacing it
                            // afterwards gives colons under any culture when start_time holds a
                            // date.
                            string tglStart = JsonMsgData.start_time.ToString("yyyy-MM-ddTHH*mm*ss.fffZ").Replace("*", ":");

                            // An entry matches only when IdTo equals msg_id, IdFrom equals the
                            // Account member's Id (not the account parameter) and Pesan equals
                            // tglStart. The format above must therefore produce exactly the text
                            // stored in Pesan.
                            var rbts = ListPsnRbt.FirstOrDefault(x => x.IdTo == $"{msg_id}" && x.IdFrom == $"{Account.Id}" && x.Pesan == $"{tglStart}");

                            // A match supplies IdAgent, IdPesan and dariCRM to RabbitAccount; with
                            // no match the calls pass "0", 0 and false instead.
                            if (rbts != null)
                            {
                                // Payload by type: the Filename or upload JSON for gambar and
                                // sticker, the serialised Produk for produk, invoiceMsg for order,
                                // and the decoded text otherwise. Within each type the two calls
                                // differ only in the "|" plus idReply suffix on tipe.
                                if (tipe == "gambar")
                                {
                                    // image_url_secure is parsed here only for the log line, so it
                                    // must be JSON text for the send below to run.
                                    dynamic url = JsonConvert.DeserializeObject(image_url_secure);
                                    Logger.Debug($"Send to : {toName} - Image [{url.Filename}]");

                                    if (idReply != "")
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", $"{image_url_secure}", Account, $"{rbts.IdAgent}", $"{tipe}" + "|" + idReply, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", $"{image_url_secure}", Account, $"{rbts.IdAgent}", $"{tipe}", rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else if (tipe == "produk")
                                {
                                    Logger.Debug($"Send to : {toName} - Product [{produk.Name}]");
                                    if (idReply != "")
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", JsonConvert.SerializeObject(produk), Account, $"{rbts.IdAgent}", $"{tipe}" + "|" + idReply, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", JsonConvert.SerializeObject(produk), Account, $"{rbts.IdAgent}", $"{tipe}", rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else if (tipe == "sticker")
                                {
                                    dynamic url = JsonConvert.DeserializeObject(image_url_secure);
                                    Logger.Debug($"Send to : {toName} - Sticker [{url.Filename}]");
                                    if (idReply != "")
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", $"{image_url_secure}", Account, $"{rbts.IdAgent}", $"{tipe}" + "|" + idReply, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", $"{image_url_secure}", Account, $"{rbts.IdAgent}", $"{tipe}", rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else if (tipe == "order")
                                {
                                    Logger.Debug($"Send to : {toName} - Invoice from [{Receiver}]");
                                    if (idReply != "")
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", invoiceMsg, Account, $"{rbts.IdAgent}", $"{tipe}" + "|" + idReply, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", invoiceMsg, Account, $"{rbts.IdAgent}", $"{tipe}", rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else
                                {
                                    Logger.Debug("Send to : " + toName + " - " + pesan);
                                    if (idReply != "")
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", pesan, Account, $"{rbts.IdAgent}", $"{tipe}" + "|" + idReply, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", pesan, Account, $"{rbts.IdAgent}", $"{tipe}", rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                // Removing the matched entry means a later frame with the same
                                // msg_id and start_time takes the no-match path below.
                                ListPsnRbt.Remove(rbts);
                            }
                            else
                            {
                                // Unmatched outgoing frames are still forwarded, with agent id
                                // "0", message id 0 and dariCRM false.
                                if (tipe == "gambar")
                                {
                                    dynamic url = JsonConvert.DeserializeObject(image_url_secure);
                                    Logger.Debug($"Send to : {toName} - Image [{url.Filename}]");
                                    if (idReply != "")
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", $"{image_url_secure}", Account, "0", $"{tipe}" + "|" + idReply, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", $"{image_url_secure}", Account, "0", $"{tipe}", 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else if (tipe == "sticker")
                                {
                                    dynamic url = JsonConvert.DeserializeObject(image_url_secure);
                                    Logger.Debug($"Send to : {toName} - Sticker [{url.Filename}]");
                                    if (idReply != "")
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", $"{image_url_secure}", Account, "0", $"{tipe}" + "|" + idReply, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", $"{image_url_secure}", Account, "0", $"{tipe}", 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else if (tipe == "produk")
                                {
                                    Logger.Debug($"Send to : {toName} - Product [{produk.Name}]");
                                    if (idReply != "")
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", JsonConvert.SerializeObject(produk), Account, "0", $"{tipe}" + "|" + idReply, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", JsonConvert.SerializeObject(produk), Account, "0", $"{tipe}", 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else if (tipe == "order")
                                {
                                    Logger.Debug($"Send to : {toName} - Invoice from [{Receiver}]");
                                    if (idReply != "")
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", invoiceMsg, Account, "0", $"{tipe}" + "|" + idReply, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", invoiceMsg, Account, "0", $"{tipe}", 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else
                                {
                                    Logger.Debug("Send to : " + toName + " - " + pesan);
                                    if (idReply != "")
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", pesan, Account, "0", $"{tipe}" + "|" + idReply, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", pesan, Account, "0", $"{tipe}", 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                            }
                        }
                        else if (pesanAda == null && Receiver == currentUserId)
                        {
                            Step = 6;
                            if (tipe == "gambar")
                            {
                                dynamic url = JsonConvert.DeserializeObject(image_url_secure);
                                Logger.Debug($"From : {senderName} - Image [{url.Filename}]");
                                if (idReply != "")
                                {
                                    await RabbitContact($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", $"{image_url_secure}", Account, $"{senderName}", $"{thumbnail}", $"{tipe}" + "|" + idReply);
                                }
                                else
                                {
                                    await RabbitContact($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", $"{image_url_secure}", Account, $"{senderName}", $"{thumbnail}", $"{tipe}");
                                }
                            }
                            else if (tipe == "sticker")
                            {
                                dynamic url = JsonConvert.DeserializeObject(image_url_secure);
                                Logger.Debug($"From : {senderName} - Sticker [{url.Filename}]");
                                if (idReply != "")
                                {
                                    await RabbitContact($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", $"{image_url_secure}", Account, $"{senderName}", $"{thumbnail}", $"{tipe}" + "|" + idReply);
                                }
                                else
                                {
                                    await RabbitContact($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", $"{image_url_secure}", Account, $"{senderName}", $"{thumbnail}", $"{tipe}");
                                }
                            }
                            else if (tipe == "produk")
                            {
                                Logger.Debug($"From : {senderName} - Product [{produk.Name}]");
                                if (idReply != "")
                                {
                                    await RabbitContact($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", JsonConvert.SerializeObject(produk), Account, $"{senderName}", $"{thumbnail}", $"{tipe}" + "|" + idReply);
                                }
                                else
                                {
                                    await RabbitContact($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", JsonConvert.SerializeObject(produk), Account, $"{senderName}", $"{thumbnail}", $"{tipe}");
                                }
                            }
                            else if (tipe == "order")
                            {
                                Logger.Debug($"From : {senderName} - Product [{produk.Name}]");
                                if (idReply != "")
                                {
                                    await RabbitContact($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", invoiceMsg, Account, $"{senderName}", $"{thumbnail}", $"{tipe}" + "|" + idReply);
                                }
                                else
                                {
                                    await RabbitContact($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", invoiceMsg, Account, $"{senderName}", $"{thumbnail}", $"{tipe}");
                                }
                            }
                            else
                            {
                                Logger.Debug("From : " + senderName + " - " + pesan);
                                if (idReply != "")
                                {
                                    await RabbitContact($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", $"{pesan}", Account, $"{senderName}", $"{thumbnail}", $"{tipe}" + "|" + idReply);
                                }
                                else
                                {
                                    await RabbitContact($"{Sender}", $"{Receiver}", $"{msg_id}" + "|" + $"{timestamp_unix_nano}", $"{pesan}", Account, $"{senderName}", $"{thumbnail}", $"{tipe}");
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Only the step and ex.Message are logged, with no stack trace or frame text, so
                // the step number is the main clue to where processing stopped.
                Logger.Error($"PesanMasuk step {Step}: {ex.Message}");
            }


        }
    }
}
