/*
 * Keeps one owner's broadcast entries in a thread-safe queue. A 2-second timer takes at most one
 * entry per tick and sends each of the entry's messages, then each of its files, to every contact
 * through the owner's TrySendMessageText. The timer is stopped while a tick runs and restarted
 * afterwards, so ticks never overlap, and a slow entry delays the next one.
 */
using System.Collections.Concurrent;
using ChatManagerShared;

namespace ChatTokopediaCom
{
    /// <summary>
    /// Campaign broadcasts of one TokopediaCom: queued by OnTimerAntrian, sent one entry per tick
    /// through the owner's TrySendMessageText.
    /// </summary>
    public class TokopediaOutbox
    {
        private readonly TokopediaCom Owner;
        private readonly ConcurrentQueue<(List<IdNama> Contacts, List<string> Messages, List<ObsalinFile> Files, long CampaignId, long CampaignResultId, long AccountId)> Antrian = new();
        /// <summary>
        /// The timer starts disabled; the constructor starts it once Elapsed has a handler.
        /// </summary>
        private readonly System.Timers.Timer TimerOutbox = new System.Timers.Timer() { Interval = 2000, Enabled = false };

        public TokopediaOutbox(TokopediaCom owner)
        {
            Owner = owner;
            TimerOutbox.Elapsed += async (sender, e) => await OnTimerOutbox();
            TimerOutbox.Start();
        }

        public void AddMessage(List<IdNama> contacts, List<string> messages, List<ObsalinFile> files, bool flag, long toId, long campaignId, long campaignResultId, long accountId)
        {
            Antrian.Enqueue((contacts, messages, files, campaignId, campaignResultId, accountId));
        }

        private async Task OnTimerOutbox()
        {
            int Step = 0;
            try
            {
                Step = 1;
                // Stopping first keeps Elapsed from firing again while the sends below are
                // awaited. The finally block restarts the timer on every path, including an empty
                // queue.
                TimerOutbox.Stop();
                if (!Antrian.TryDequeue(out var entry))
                    return;
                Step = 2;
                // Sends go contact by contact. For example, 2 contacts, 3 messages and 1 file make
                // 8 sends, and each contact gets its texts before its image.
                foreach (var contact in entry.Contacts)
                {
                    foreach (var message in entry.Messages)
                        await Owner.TrySendMessageText($"{entry.AccountId}", contact.Id, message, "", "text", entry.CampaignId, entry.CampaignResultId);
                    Step = 3;
                    foreach (var file in entry.Files)
                        await Owner.TrySendMessageText($"{entry.AccountId}", contact.Id, file.Filename, file.Caption, "image", entry.CampaignId, entry.CampaignResultId);
                }
            }
            catch (Exception ex)
            {
                // A send that throws ends the whole entry. The entry was already dequeued, so its
                // remaining contacts are not tried again.
                TokopediaCom.Logger.Error($"OnTimerOutbox step {Step}: {ex.Message}");
            }
            finally
            {
                TimerOutbox.Start();
            }
        }
    }
}
