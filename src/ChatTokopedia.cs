/*
 * Defines the data shapes exchanged with a chat service: a websocket login payload, session and
 * user records, an incoming websocket envelope and the structured message it can describe,
 * outgoing text and image send requests, and the responses to sending and uploading. The classes
 * hold no logic. Each is a set of public auto-properties, so any serializer that matches property
 * names can fill or write them. Several shapes nest: incoming messages hold a content object, bot
 * info and label info, and send requests hold content, send options and a policy object.
 */
using ChatManagerShared;
using PriorityQueues;
using RabbitMQ.Client;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using Websocket.Client;


namespace ChatTokopediaCom
{
    public partial class TokopediaCom
    {
    }


    //TokopediaChatLogin for websocket login

    public class TokopediaChatLogin
    {
        /// <summary>
        /// The three login fields are all strings, including account_id, so an identifier travels
        /// as text here even though session and user records store ids as long.
        /// </summary>
        public string token { get; set; }
        public string account_id { get; set; }
        public string app_id { get; set; }
    }

    public class TokopediaSession
    {
        /// <summary>
        /// UserId pairs a numeric user id with the cookie string held alongside it.
        /// </summary>
        public long UserId { get; set; }
        public string Cookie { get; set; }
    }

    public class TokopediaSessionUser
    {
        /// <summary>
        /// The user carries a numeric id, a string uid and a numeric shop_Id; is_seller stays false
        /// unless set.
        /// </summary>
        public long id { get; set; }
        public string uid { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string avatar { get; set; }
        public string avatar_Hash { get; set; }
        public string locale { get; set; }
        public long shop_Id { get; set; }
        public string country { get; set; }
        public string status { get; set; }
        public bool is_seller { get; set; }
    }

    public class TokopediaWsMessage
    {
        public bool ack { get; set; }
        /// <summary>
        /// message_content is a plain string rather than a typed object, so the envelope can be
        /// read whatever the content holds; any structured reading of it is a separate step.
        /// </summary>
        public string message_content { get; set; }
        public string message_id { get; set; }
        public string message_type { get; set; }
        public string request_id { get; set; }
    }

    public class TokopediaWsMessageContent
    {
        public string id { get; set; }
        public long shop_id { get; set; }
        public string request_id { get; set; }
        public long from_id { get; set; }
        public long to_id { get; set; }
        public long from_shop_id { get; set; }
        public long to_shop_id { get; set; }
        public string from_user_name { get; set; }
        public string to_user_name { get; set; }
        public long seller_uid { get; set; }
        public string type { get; set; }
        public int chat_type_int { get; set; }
        public TokopediaWsMsgContent content { get; set; }
        public string conversation_id { get; set; }
        public string source_type { get; set; }
        /// <summary>
        /// Creation time appears twice, as created_timestamp (long) and created_at (string), and
        /// stored_time is a separate long.
        /// </summary>
        public long created_timestamp { get; set; }
        public string country { get; set; }
        public string created_at { get; set; }
        public int message_option { get; set; }
        public string crm_activity_id { get; set; }
        public long stored_time { get; set; }
        public bool send_by_yourself { get; set; }
        public bool warning { get; set; }
        public string business_tag { get; set; }
        public int entry_point { get; set; }
        public string faq_session_id { get; set; }
        /// <summary>
        /// quoted_msg has the same type as its container, so a quoted message can itself hold a
        /// quote; it is null when no quote is set, and code walking the chain must stop at null.
        /// </summary>
        public TokopediaWsMessageContent quoted_msg { get; set; }
        public int biz_id { get; set; }
        public TokopediaWsMessageBotInfo chat_bot_info { get; set; }
        public string raw_content { get; set; }
        public TokopediaWsMessageLabelInfo label_info { get; set; }

    }

    public class TokopediaWsMsgContent
    {
        /// <summary>
        /// One class covers the fields of text, image, video, product and sticker content; a field
        /// left unset keeps its default, null for strings and zero or false for numbers and flags.
        /// </summary>
        public string text { get; set; }
        public string url { get; set; }
        public string thumb_url { get; set; }
        public long thumb_height { get; set; }
        public long thumb_width { get; set; }
        public long file_server_id { get; set; }
        public bool unknown_qr_code { get; set; }
        public string vid { get; set; }
        public string video_url { get; set; }
        public long duration_seconds { get; set; }
        public long product_id { get; set; }
        public long shop_id { get; set; }
        public string product_name { get; set; }
        public string sticker_id { get; set; }
        public string sticker_name { get; set; }
        public string sticker_package_id { get; set; }
    }

    public class TokopediaWsMessageBotInfo
    {
        public bool triggerd_by_server { get; set; }
    }

    public class TokopediaWsMessageLabelInfo
    {
        public int label_type { get; set; }
    }

    //send message
    public class TokopediaMsgText
    {
        /// <summary>
        /// Text and image send requests carry the same fields and differ only in the type of their
        /// content.
        /// </summary>
        public string request_id { get; set; }
        public long to_id { get; set; }
        public string type { get; set; }
        public TokopediaMsgContentText content { get; set; }
        public long shop_id { get; set; }
        public TokopediaMsgSendOption chat_send_option { get; set; }
        /// <summary>
        /// entry_point is a string here, whereas the incoming message type stores entry_point as
        /// int.
        /// </summary>
        public string entry_point { get; set; }
        public string device_id { get; set; }
        public string source { get; set; }
        public TokopediaMsgPolicy re_policy { get; set; }
    }

    public class TokopediaMsgContentText
    {
        public string text { get; set; }
    }

    public class TokopediaMsgImage
    {
        public string request_id { get; set; }
        public long to_id { get; set; }
        public string type { get; set; }
        public TokopediaMsgContentImage content { get; set; }
        public long shop_id { get; set; }
        public TokopediaMsgSendOption chat_send_option { get; set; }
        public string entry_point { get; set; }
        public string device_id { get; set; }
        public string source { get; set; }
        public TokopediaMsgPolicy re_policy { get; set; }
    }

    public class Produk
    {
        /// <summary>
        /// Every product field is a string, including Price and Stock, so numeric values are held
        /// as text and any arithmetic needs parsing first.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
        public string Url { get; set; }
        public string Price { get; set; }
        public string Stock { get; set; }
        public string Notes { get; set; }
    }
    public class TokopediaMsgContentImage
    {
        /// <summary>
        /// Sizes and file_server_id here are int, while incoming content stores thumbnail sizes and
        /// file_server_id as long; a value copied from there must fit int's range, at most
        /// 2,147,483,647.
        /// </summary>
        public int width { get; set; }
        public int height { get; set; }
        public string url_hash { get; set; }
        public string url { get; set; }
        public string thumb_url { get; set; }
        public int thumb_width { get; set; }
        public int thumb_height { get; set; }
        public int file_server_id { get; set; }
    }

    public class TokopediaMsgSendOption
    {
        public bool force_send_cancel_order_warning { get; set; }
        public bool comply_cancel_order_warning { get; set; }
    }

    public class TokopediaMsgPolicy
    {
        public string dfp_access_f { get; set; }
    }

    //Response API
    public class TokopediaRsSendText
    {
        public string id { get; set; }
        public string request_id { get; set; }
        public long to_id { get; set; }
        public string type { get; set; }
        public TokopediaRsSendTextContent content { get; set; }
        public string conversation_id { get; set; }
        public long created_timestamp { get; set; }
        public string created_at { get; set; }
        /// <summary>
        /// source_content is typed object, so no fixed shape is imposed on it.
        /// </summary>
        public object source_content { get; set; }
        public string source_type { get; set; }
        public int message_option { get; set; }
        public int to_id_status { get; set; }
    }

    public class TokopediaRsSendTextContent
    {
        public string text { get; set; }
        /// <summary>
        /// vid is typed object here, while incoming content keeps vid as a string.
        /// </summary>
        public object vid { get; set; }
    }

    public class TokopediaRsUploadImageData
    {
        public string url_image { get; set; }
    }

    public class TokopediaRsUploadImage
    {
        public TokopediaRsUploadImageData data { get; set; }
        public string server { get; set; }
        /// <summary>
        /// server_process_time is nullable, so a missing value stays null rather than reading as
        /// zero.
        /// </summary>
        public double? server_process_time { get; set; }
        public string status { get; set; }
        /// <summary>
        /// success is an int and status a string, two separate result indicators on the same
        /// response.
        /// </summary>
        public int success { get; set; }
    }

    public class TokopediaRsSendImage
    {
        /// <summary>
        /// Image send responses mirror text send responses field for field except content, which
        /// carries url, thumbnail url and thumbnail size instead of text.
        /// </summary>
        public string id { get; set; }
        public string request_id { get; set; }
        public long to_id { get; set; }
        public string type { get; set; }
        public TokopediaRsSendImageContent content { get; set; }
        public string conversation_id { get; set; }
        public long created_timestamp { get; set; }
        public string created_at { get; set; }
        public object source_content { get; set; }
        public string source_type { get; set; }
        public int message_option { get; set; }
        public int to_id_status { get; set; }
    }

    public class TokopediaRsSendImageContent
    {
        public string url { get; set; }
        public string thumb_url { get; set; }
        public int thumb_width { get; set; }
        public int thumb_height { get; set; }
        public object vid { get; set; }
    }






}
