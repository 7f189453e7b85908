/*
 * Drains a shared message queue on each tick for this channel (ToolId) and this account, and
 * delivers each matching message through the Tokopedia chat. Each message needs a conversation id:
 * a non-empty CvrId is used as is, and a numeric ToId is looked up instead. "Campaign" messages go
 * to Outbox.AddMessage. "BotpressCloud" messages have their body parsed as a bot webhook and
 * rendered as text or image sends. Any other source sends the body text and then each attachment
 * as an image. Messages with no usable recipient are reported as failed, and the timer is
 * restarted when the batch ends.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Timers;
using RabbitMQ.Client;
using System.Net;
using System.Net.Http.Headers;
using Websocket.Client;
using System.Threading.Tasks;
using HttpClient = System.Net.Http.HttpClient;
using HttpResponseMessage = System.Net.Http.HttpResponseMessage;
using HttpMethod = System.Net.Http.HttpMethod;
using HttpRequestMessage = System.Net.Http.HttpRequestMessage;
using System.Runtime;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Jpeg;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;
using HttpStatusCode = System.Net.HttpStatusCode;
using System.Net.WebSockets;
using System.Net.Http;
using PriorityQueues;
using HttpUtility = System.Web.HttpUtility;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mime;
using ChatManagerShared;

namespace ChatTokopediaCom
{
	public partial class TokopediaCom
	{
		/// <summary>
		/// Step records how far processing got, so the catch log can name a stage. The try block
		/// wraps the whole loop, so an exception on one message abandons the messages after it
		/// until the next tick.
		/// </summary>
		public async System.Threading.Tasks.Task OnTimerAntrian(object sender, EventArgs e)
		{
			int Step = 0;
			try
			{
				Step = 1;
				// Stopping the timer keeps another tick from starting while this one awaits
				// lookups; the finally block starts it again on both success and exception.
				TimerAntrian.Stop();
				Step = 2;
				// Null entries are filtered out before .Data is read. The ToList copy lets the
				// loop remove entries from MsgQueues while it iterates the copy rather than the
				// live collection.
				List<RabbitMsg> Msgs = ChatM.MsgQueues.Where(x => x != null).Where(x => x.Data.ChannelId == ToolId && x.Detail.ProcessBy == Account.Id).ToList();
				foreach (RabbitMsg msg in Msgs)
				{
					// The message is removed before any send, so one that fails later in this pass
					// is not picked up again by a later tick.
					ChatM.MsgQueues.Remove(msg);
					Step = 3;
					var campaign = msg.Data;
					var campaignResult = msg.Detail;
					Step = 5;
					// For bot replies, ToId already holds the conversation id, so it becomes CvrId
					// and skips the lookup below.
					if (msg.Source == "BotpressCloud") {
						msg.CvrId = msg.ToId;
					}
					List<string> Messages = new List<string>() { campaignResult.Body };
					List<ObsalinFile> LstFiles = new List<ObsalinFile>();
					bool IsSendAble = false;
					// objKontak starts with CvrId; it is replaced only when the lookup below finds
					// a conversation.
					IdNama objKontak = new IdNama(msg.CvrId, msg.ToName);
					if (msg.CvrId != null && msg.CvrId != "")
					{
						IsSendAble = true;
					}
					else if (long.TryParse(msg.ToId, out long idTujuan))
					{
						// The id is tried first in the first lookup position, then in the second.
						// The failure text treats them as a user id and a shop id; a ToId that is
						// not a number is reported with the same text.
						var cvrId = await GetConversationIdAsync(idTujuan, 0);
						if (cvrId == null)
						{
							cvrId = await GetConversationIdAsync(0, idTujuan);
						}
						if (cvrId != null)
						{
							objKontak = new IdNama(cvrId, msg.ToName);
							IsSendAble = true;
						}
						else
						{
							IsSendAble = false;
						}
					}
					// The single-contact list is consumed only by the Outbox call for campaigns.
					List<IdNama> Kontak = new List<IdNama>() { objKontak };
					if (IsSendAble)
					{
						Step = 6;
						List<string> oriName = new List<string>();
						if (!String.IsNullOrEmpty(campaign.Attachment))
						{
							Step = 7;
							// Attachment is a JSON array of uploads. Each one becomes a URL under
							// the configured base: a BaseUrl of "B" and a Filename of "a.jpg" give
							// "Bfile/a.jpg".
							var LstUpload = Newtonsoft.Json.JsonConvert.DeserializeObject<UploadFile[]>(campaign.Attachment);
							foreach (var upload in LstUpload)
							{
								LstFiles.Add(new ObsalinFile { Filename = ChatM.Cfg.BaseUrl + "file/" + upload.Filename, Caption = "" });
								oriName.Add("[-|<=Tokopedia=>|-]");
							}
						}
						Step = 8;
						if (msg.Source == "Campaign")
						{
							// ToId must parse as a long here even when CvrId was supplied; a
							// non-numeric ToId throws and ends the batch through the catch block.
							Outbox.AddMessage(Kontak, Messages, LstFiles, false, long.Parse(msg.ToId), campaign.Id, campaignResult.Id, campaignResult.ProcessBy);
						}
						else if (msg.Source == "BotpressCloud") { 
							// A null parse result or a null payload sends nothing. A type not
							// listed in the switch also sends nothing.
							var resBot = Newtonsoft.Json.JsonConvert.DeserializeObject<ChatM.BotCloudWebhook> (msg.Data.Body);
							if (resBot != null) {
								if (resBot.payload != null) {
									// The bot account is matched by ProcessBy, and its BotName
									// prefixes every text reply below.
									Account akunBot = ChatM.Accounts.Where(x => x.Id == campaignResult.ProcessBy).FirstOrDefault();
									switch (resBot.type) {
										case "text":
											if (resBot.payload.text != null) {
												// Note defaults to "0" when it is null. The last
												// argument is true only when DataLookupBy is "1".
												// Bot text sends pass 0 for the campaign ids, while
												// image sends pass the campaign ids.
												SendMessageText(long.Parse (objKontak.Id), akunBot.BotName + ": " + resBot.payload.text.ToString (), 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1");
											}
											break;
										case "image":
											if (resBot.payload.imageUrl != null) {
												SendMessageImage (long.Parse (objKontak.Id), resBot.payload.imageUrl.ToString (), "", campaign.Id, campaignResult.Id, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, campaign.Id);
											}
											break;
										case "audio":
											if (resBot.payload.audioUrl != null) {
												SendMessageText (long.Parse (objKontak.Id), akunBot.BotName + ": Audio \n" + resBot.payload.audioUrl.ToString (), 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1");
											}
											break;
										case "video":
											if (resBot.payload.videoUrl != null) {
												SendMessageText(long.Parse(objKontak.Id), akunBot.BotName + ": Video \n" + resBot.payload.videoUrl.ToString(), 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1");
											}
											break;
										case "file":
											if (resBot.payload.fileUrl != null && resBot.payload.title != null)
											{
												SendMessageText(long.Parse(objKontak.Id), akunBot.BotName + ": File \n" + resBot.payload.fileUrl.ToString(), 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1");
											}
											break;
										case "carousel":
											if (resBot.payload.items != null) {
												string CarouselStr = "";
												string DetailCarouselStr = "";
												foreach (var item in resBot.payload.items) {
													// title is read without a null check, but subtitle
													// and imageUrl may be null and then add empty lines.
													DetailCarouselStr = "- " + item.title.ToString() + "\n" + item.subtitle?.ToString() + "\n" + item.imageUrl?.ToString() + "\n";
													// Entries are joined with an extra newline. Items
													// (A, sa, ia) and (B, null, null) give "-
													// A\nsa\nia\n" followed by "\n- B\n\n\n".
													CarouselStr += CarouselStr == "" ? DetailCarouselStr : "\n" + DetailCarouselStr;
												}
												if (CarouselStr != "") {
													SendMessageText(long.Parse(objKontak.Id), akunBot.BotName + ": " + "\n" + CarouselStr, 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1");
												}
											}
											break;
										case "card":
											if (resBot.payload.imageUrl != null) {
												SendMessageImage (long.Parse (objKontak.Id), resBot.payload.imageUrl.ToString (), "", campaign.Id, campaignResult.Id, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, campaign.Id);
											}
											break;
										case "location":
											if (resBot.payload.address != null && resBot.payload.latitude != null && resBot.payload.longitude != null) {
												// The coordinates are filled into a map query with
												// zoom 20. The address is only required to be
												// present and is not included in the text.
												string geoLink = "https://maps.google.com/maps?q={0},{1}&z=20";
												string latitude = resBot.payload.latitude.ToString();
												string longitude = resBot.payload.longitude.ToString();
												string loc = String.Format(geoLink, latitude, longitude);
												SendMessageText(long.Parse(objKontak.Id), akunBot.BotName + ": " + loc, 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1");
											}
											break;
										case "choice":
											if (resBot.payload.options != null) {
												string ChoiceStr = "";
												string DetailChoiceStr = "";
												foreach (var item in resBot.payload.options) {
													// Each option is shown as its label, then an
													// indented line telling the buyer to type its value.
													DetailChoiceStr = ("- " + item.label.ToString() + "\n" + string.Format("    ketik \"{0}\"", item.value.ToString()));
													// Options (Ya, 1) and (Tidak, 2) join to "- Ya\n
													// ketik \"1\"\n- Tidak\n    ketik \"2\"".
													ChoiceStr += ChoiceStr == "" ? DetailChoiceStr : "\n" + DetailChoiceStr;
												}
												if (ChoiceStr != "") {
													// A null payload text adds nothing, so the reply
													// starts with the bot name followed by a newline.
													SendMessageText(long.Parse(objKontak.Id), akunBot.BotName + ": " + resBot.payload.text?.ToString() + "\n" + ChoiceStr, 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1");
												}
											}
											break; 
									}
								}
							}
						}
						else
						{
							if (oriName.Count > 0) {
								oriName.Remove(oriName.FirstOrDefault());
							}
							if (campaignResult.Body != "")
							{
								// The body text goes first, as its own message, ahead of any
								// attachments.
								SendMessageText(long.Parse (objKontak.Id), campaignResult.Body, campaign.Id, campaignResult.Id, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, campaign.Id, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1");
								// Clearing Body makes the next check pass, so attachments follow
								// the text as separate image sends.
								campaignResult.Body = "";
							}
							if(LstFiles.Count() > 0 && campaignResult.Body==""){
								Step = 13;
								foreach (var file in LstFiles)
								{
									Step = 16;
									SendMessageImage (long.Parse (objKontak.Id), file.Filename, "", campaign.Id, campaignResult.Id, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, campaign.Id);
								}
							}
						}
					}
					else
					{
						// Campaign failures go to the broadcast report; every other source goes
						// through RabbitAccountFailed with the same reason text.
						if (msg.Source == "Campaign")
						{
							new ChatManagerShared.Api().ReportBroadcastCampaign(campaign.Id, campaignResult.Id, campaignResult.ProcessBy, "Failed", "User Id or Shop Id not valid");
						}
						else
						{
							RabbitAccountFailed(msg.ToId, null, campaignResult.Body, campaignResult.ProcessBy, true, campaign.Id, "User Id or Shop Id not valid");
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Only the step number and the exception message are written to the console and
				// the logger, not the stack trace.
				Console.WriteLine("OnTimerSendMessage step " + Step.ToString() + " : " + ex.Message);
				Logger.Error("OnTimerSendMessage step " + Step.ToString() + " : " + ex.Message);
			}
			finally
			{
				TimerAntrian.Start();
			}
		}
	}
}
