/*
 * Collects system comments posted for the same ticket, author and tech-only flag within about two
 * seconds and saves them as one ticket comment. AddSystemComment finds or creates a buffer, whose
 * constructor schedules Send, and Add appends text joined by "<br>" together with attachments and
 * callbacks. A semaphore orders Add against Send, and the _sent flag makes any later note start a
 * fresh buffer. Remove marks a ticket for three seconds so its pending buffers are dropped instead
 * of saved.
 */
using Jitbit.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using System.Web;
using System.Xml.Serialization;

namespace HelpDesk.BusinessLayer
{
    public class CommentBuffer
    {
        /// <summary>
        /// Pending buffers keyed "ticketId:userId:forTechsOnly"; Send removes its own key.
        /// </summary>
        private static LazyConcurrentDictionary<string, CommentBuffer> _commentBuffers = new();
        private TicketBasicInfoWithBody _ticket;
        private int _fromUserID;
        private bool _forTechsOnly;

        public static void AddSystemComment(TicketBasicInfoWithBody ticket, int fromUserId, string comment, bool forTechsOnly = false, bool suppressLastUpdated = false, IEnumerable<FileAttachment> attachments = null, Action<Models.TicketComment> finishCallback = null)
        {
            if (ticket == null)
                return;

            if (ticket.TicketID == 0)
                return;

            _commentBuffers.GetOrAdd($"{ticket.TicketID}:{fromUserId}:{forTechsOnly}", _ => new CommentBuffer(ticket, fromUserId, forTechsOnly)).Add(comment, attachments, finishCallback, suppressLastUpdated);
        }

        private string _comment = "";
        private bool _suppressLastUpdatedWrite = true;
        private List<FileAttachment> _attachments = new();
        private List<Action<Models.TicketComment>> _finishCallbacks = new();
        private SemaphoreSlim _lock = new(1);
        private bool _sent;

        private CommentBuffer(TicketBasicInfoWithBody ticket, int fromUserId, bool forTechsOnly)
        {
            _ticket = ticket;
            _fromUserID = fromUserId;
            _forTechsOnly = forTechsOnly;

            // The grid cache for the ticket's instance is reset when the first note arrives,
            // before anything is saved.
            Controllers.TicketsController.ResetGridCache(_ticket.InstanceID);

            // ContinueWith runs after cancellation too, so on shutdown Send runs early instead of
            // being skipped.
            Task.Delay(2100, BackgroundLauncherService.AppIsStoppingToken).ContinueWith(t => Send());
        }

        private static FastCache<int, byte> _cancelFlags = new(10000);
        /// <summary>
        /// Any buffer of this ticket that reaches Send within three seconds is dropped unsaved.
        /// </summary>
        public static void Remove(int ticketId)
        {
            _cancelFlags.TryAdd(ticketId, (byte)1, TimeSpan.FromSeconds(3));
        }

        private void Add(string comment, IEnumerable<FileAttachment> attachments, Action<Models.TicketComment> finishCallback, bool suppressLastUpdatedWrite)
        {
            try
            {
                _lock.Wait();

                // A buffer that has already been sent hands the note on to a fresh buffer.
                if (_sent)
                {
                    AddSystemComment(_ticket, _fromUserID, comment, _forTechsOnly, suppressLastUpdatedWrite, attachments, finishCallback);
                    return;
                }

                if (!string.IsNullOrEmpty(_comment))
                    _comment += "<br>";
                _comment += comment;

                if (!suppressLastUpdatedWrite) // if at least one of the comments triggered LastUpdatedWrite - write it
                    _suppressLastUpdatedWrite = false;

                if (attachments != null)
                    _attachments.AddRange(attachments);

                if (finishCallback != null)
                    _finishCallbacks.Add(finishCallback);
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task Send()
        {
            try
            {
                await _lock.WaitAsync();
                // Set before the key is removed, all under the lock, so an Add waiting on the lock
                // forwards its note and AddSystemComment then creates a new buffer.
                _sent = true;

                if (_commentBuffers.TryRemove($"{_ticket.TicketID}:{_fromUserID}:{_forTechsOnly}", out var _))
                {
                    if (_cancelFlags.TryGet(_ticket.TicketID, out var _))
                        return;

                    // One save with the joined text and all attachments; _suppressLastUpdatedWrite
                    // is still true only if every note asked to suppress.
                    var comment = await TicketComments.AddCommentToTicketAsync(_ticket, _fromUserID, _comment, _forTechsOnly, true, null, _suppressLastUpdatedWrite, true, _attachments).ConfigureAwait(false);
                    foreach(var callback in _finishCallbacks)
                        callback(comment);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.SendErrorReport($"Error in CpmmentBuffer: {_ticket?.TicketID} {_comment} ", ex);
            }
            finally
            {
                _lock.Release();
            }
        }
    }
}
