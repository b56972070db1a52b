/*
 * Pushes queued database messages for one recipient over a WebSocket session and tracks their
 * delivery state in memory. Run is a long-lived loop that works in steps: it pulls pending rows
 * into the Messages dictionary, drops or finalizes entries marked processed, and sends the ones
 * that are due while capping how many await acknowledgement. It also emits a STATUS keep-alive
 * when nothing has gone out for a while. MarkMessageRecieved and RemoveMessage update both the
 * database and the dictionary, and Run calls RemoveMessage itself as well. Stop sets a flag that
 * Run checks between steps, and IsStopped turns true once Run has exited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF;
using log4net;

namespace SOLDEVO.Briefcase.Service
{
    public class MessageCollector : IServerProcess
    {
        /// <summary>
        /// Recipient identifier used in every repository query that loads this collector's
        /// messages.
        /// </summary>
        public string ChiefId;
        private SuperSocket.WebSocket.WebSocketSession _context;
        private string _key;
        /// <summary>
        /// Stop request flag read by Run; IsStopped instead reports that Run has actually exited.
        /// </summary>
        private bool _stopped;
        /// <summary>
        /// Guards Messages while entries are added, removed or sent; it is public, so code outside
        /// the class can lock on it too.
        /// </summary>
        public object _lock;
        /// <summary>
        /// When true, every command is sent as a binary frame; file parts are sent as binary frames
        /// either way.
        /// </summary>
        private bool _binary = false;
        /// <summary>
        /// Cap on messages awaiting acknowledgement at once; the database fetch asks for ten times
        /// this, 100 rows.
        /// </summary>
        private static readonly int _messagesCount = 10;
        /// <summary>
        /// Minutes after sending before an unacknowledged message is due to be sent again.
        /// </summary>
        public static readonly int _sentMessageWait = 2;
        /// <summary>
        /// Minutes after Sent during which a received but unprocessed message is left alone; after
        /// that it becomes eligible to be sent again.
        /// </summary>
        private static readonly int _receivedMessageWait = 10;
        public bool IsStopped { get; private set; }
        /// <summary>
        /// In-memory queue keyed by the message Id as a string; its Command entries carry the Sent,
        /// Received, Processed and Confirmed flags that drive Run.
        /// </summary>
        public readonly Dictionary<string, Command> Messages = new Dictionary<string, Command>();
        /// <summary>
        /// Maps a file path to how many file-part messages sharing that path are still left; the
        /// file and its directory are deleted when the count reaches zero.
        /// </summary>
        private readonly Dictionary<string, int> FileParts = new Dictionary<string, int>();
        private static readonly ILog Logger = LogManager.GetLogger(typeof (MessageCollector));

        public MessageCollector(string chiefId, SuperSocket.WebSocket.WebSocketSession context, string key, bool binary)
        {
            ChiefId = chiefId;
            _context = context;
            _key = key;
            _lock = new object();
            _binary = binary;
        }

        /// <summary>
        /// Runs on the caller's thread until Stop is called. An exception inside one iteration is
        /// logged and followed by a one-minute pause, while anything escaping the loop ends Run.
        /// </summary>
        public void Run()
        {
            _stopped = false;
            IsStopped = false;
            // lastRequest times the five-minute reset of old messages and lastSent the
            // three-minute keep-alive; both start at now, so neither fires in the first pass.
            var lastRequest = DateTime.Now;
            var lastSent = DateTime.Now;

            // The session is first acknowledged with an OK carrying the key given to the
            // constructor.
            var responseCommand = new Command { Type = "OK", Key = _key };
            if (_binary)
            {
                WebSocketHelper.SendBinaryCommand(_context, responseCommand);
            }
            else
            {
                WebSocketHelper.SendCommand(_context, responseCommand);
            }
            try
            {
                while (!_stopped)
                {
                    try
                    {
                            int unsentCount;

                            var repository = new UserRepository();
                            IEnumerable<SocketMessage> newMessages = null;

                            DateTime curDate = DateTime.Now;
                            // Counts messages not yet received or processed whose last send is
                            // more than two minutes old; entries never sent have Sent at
                            // DateTime.MinValue and so count here too.
                            var sentMessages = Messages.Where(m => !m.Value.Received && !m.Value.Processed &&
                                                                   m.Value.Sent.AddMinutes(_sentMessageWait) <
                                                                   curDate).Select(m => m.Key).ToList();
                            int sentCount = sentMessages.Count;

                            // Free room in the batch: with 3 such messages this is 7 and the fetch
                            // runs; at 10 or more it is zero or negative and no new rows are
                            // loaded.
                            int messageCount = (_messagesCount - sentCount);

                            bool haveCache = false;
                            using (var session = NHibernateHelper.OpenSession())
                            {
                                // Every five minutes, the messages returned by GetOldMessages are
                                // saved with Received set to false, so they no longer pass the
                                // received-window skip and can be sent again.
                                if (lastRequest.AddMinutes(5) < DateTime.Now)
                                {
                                    try
                                    {
                                        IEnumerable<SocketMessage> messages = repository.GetOldMessages(ChiefId, session);
                                        foreach (SocketMessage message in messages)
                                        {
                                            message.Received = false;
                                            repository.SaveObject(message);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error(ex.Message, ex);
                                    }
                                    // Advanced even when the reset failed, so a failing query is
                                    // retried only after another five minutes.
                                    lastRequest = DateTime.Now;
                                }
                                if (messageCount > 0)
                                {
                                    try
                                    {
                                        // Loads available messages for the recipient, passing 10 ×
                                        // 10 = 100 as the size argument; haveCache records whether
                                        // anything came back and later shortens the pause.
                                        newMessages = repository.GetAvailableMessages(ChiefId, false, true,
                                            _messagesCount*10, session);
                                        haveCache = newMessages.Any();
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error(ex.Message, ex);
                                    }
                                }
                            }
                            if (newMessages != null)
                            {
                                foreach (var newMessage in newMessages)
                                {
                                    if (_stopped)
                                    {
                                        break;
                                    }
                                    lock (_lock)
                                    {
                                        // Messages already queued keep their in-memory state; only
                                        // new ids are added.
                                        if (!Messages.ContainsKey(newMessage.Id.ToString()))
                                        {
                                            // Type defaults to MSG, and the text gets a
                                            // FROM:sender: prefix unless the sender is empty or
                                            // the type is GEO; sender "a" with text "hi" gives
                                            // "FROM:a:hi".
                                            AddMessage(newMessage.Id.ToString(),
                                                string.IsNullOrEmpty(newMessage.Type) ? "MSG" : newMessage.Type,
                                                (string.IsNullOrEmpty(newMessage.Sender) || newMessage.Type == "GEO" ? "" : "FROM:" + newMessage.Sender + ":") +
                                                newMessage.Text, null, newMessage.Id.ToString(), newMessage.Received, newMessage.FilePart, newMessage.Sent);
                                        }
                                    }
                                    Thread.Sleep(10);
                                }
                            }

                            if (_stopped)
                            {
                                break;
                            }
                            // The pause is 2 ms when new rows arrived or some message is overdue
                            // (messageCount below 10), 50 ms when the queue is non-empty, and
                            // otherwise 3 s.
                            int waitTime = ((haveCache || messageCount < _messagesCount) ? 2 : 
                                                    (Messages.Count > 0 ? 50 : 3000));

                            Thread.Sleep(waitTime);
                            using (var session = NHibernateHelper.OpenSession())
                            {
                                // Processed entries are finalized: unconfirmed ones are only
                                // dropped from memory, and confirmed ones go through
                                // RemoveMessage, which also finalizes the database row. ToList
                                // snapshots the entries, so the dictionary can change inside the
                                // loop.
                                foreach (var processedMessage in Messages.Where(m => m.Value.Processed).ToList())
                                {
                                    lock (_lock)
                                    {
                                        if (!processedMessage.Value.Confirmed)
                                        {
                                            Messages.Remove(processedMessage.Key);
                                        }
                                        else
                                        {
                                            RemoveMessage(processedMessage.Key, null, session);
                                        }
                                    }
                                }
                            }

                            if (_stopped)
                            {
                                break;
                            }

                            // Now sentCount means messages in flight: not received or processed,
                            // and sent within the last two minutes.
                            sentCount = Messages.Count == 0 ? 0 : 
                                Messages.Count(m => !m.Value.Received && !m.Value.Processed &&
                                                    m.Value.Sent.AddMinutes(_sentMessageWait) >
                                                    DateTime.Now);
                            // Received messages inside their ten-minute window, plus all processed
                            // ones; this set and the in-flight set never overlap, because the
                            // in-flight test requires both flags to be false.
                            int receivedCount = Messages.Count == 0 ? 0 :
                                Messages.Count(
                                    m => (m.Value.Received &&
                                          m.Value.Sent.AddMinutes(_receivedMessageWait) >
                                          DateTime.Now) || m.Value.Processed);

                            // What remains is due for sending: never sent, overdue, or received
                            // with the window expired. For example, 12 queued, 4 in flight and 5
                            // received leaves 3 due.
                            unsentCount = Messages.Count - sentCount - receivedCount;
                            // With nothing due, the loop backs off one more second.
                            if (unsentCount <= 0)
                            {
                                Thread.Sleep(1000);
                            }
                            // Sends only while fewer than 10 are in flight and something is due.
                            if (Messages.Count > 0 && sentCount < _messagesCount && unsentCount > 0)
                            {
                                using (var session = NHibernateHelper.OpenSession())
                                {
                                    lock (_lock)
                                    {
                                        foreach (var message in Messages.ToList())
                                        {
                                            // sentCount keeps counting as messages go out, so at
                                            // most 10 are in flight after this pass.
                                            if (sentCount == _messagesCount || _stopped)
                                            {
                                                break;
                                            }
                                            // Same skip rule as the counts above: recently
                                            // received, sent within two minutes, or processed.
                                            if (
                                                (message.Value.Received &&
                                                 message.Value.Sent.AddMinutes(_receivedMessageWait) >
                                                 DateTime.Now) ||
                                                (message.Value.Sent.AddMinutes(_sentMessageWait) >
                                                 DateTime.Now) || message.Value.Processed)
                                            {
                                                continue;
                                            }

                                            var messageValue = string.IsNullOrEmpty(message.Value.Value)
                                                ? ""
                                                : message.Value.Value;
                                            try
                                            {
                                                // File parts take their own path: a missing file
                                                // marks the entry processed and confirmed, so the
                                                // next pass finalizes it through RemoveMessage
                                                // without sending anything.
                                                if (message.Value.Type == "SD" && message.Value.FilePart != null)
                                                {
                                                    string path = message.Value.FilePart.Path;
                                                    if (!File.Exists(path))
                                                    {
                                                        message.Value.Processed = true;
                                                        message.Value.Confirmed = true;
                                                        continue;
                                                    }
                                                    // The part is described in a query-style string such
                                                    // as id=K&tid=S&part=2&parts=5&size=N. That string
                                                    // serves as the key, and as the value when the
                                                    // message has no text. It always goes out as a
                                                    // binary frame with the FilePart attached.
                                                    var cmdStr = "id=" + message.Value.Key +
                                                        "&tid=" + message.Value.FilePart.SourceId +
                                                        "&part=" + message.Value.FilePart.FilePartId.Index +
                                                        "&parts=" + message.Value.FilePart.FilePartId.Count +
                                                        "&size=" + message.Value.FilePart.Length;
                                                    var cmd = new Command
                                                    {
                                                        Type = message.Value.Type,
                                                        Key = cmdStr,
                                                        Value = string.IsNullOrEmpty(messageValue) ? cmdStr : messageValue,
                                                        Sent = message.Value.Sent,
                                                        FilePart = message.Value.FilePart
                                                    };
                                                    WebSocketHelper.SendBinaryCommand(_context, cmd);
                                                }
                                                else
                                                {
                                                    // Other messages are sent under their dictionary
                                                    // key, with text or binary framing chosen by
                                                    // _binary.
                                                    var cmd = new Command
                                                    {
                                                        Type = message.Value.Type,
                                                        Key = message.Key,
                                                        Value = messageValue,
                                                        Sent = message.Value.Sent
                                                    };
                                                    if (_binary)
                                                    {
                                                        WebSocketHelper.SendBinaryCommand(
                                                            _context, cmd);
                                                    }
                                                    else
                                                    {
                                                        WebSocketHelper.SendCommand(_context, cmd);
                                                    }
                                                }
                                                lastSent = DateTime.Now;
                                                // Sent is reset on every send, which restarts the
                                                // two-minute resend window and the ten-minute
                                                // received window for this message.
                                                message.Value.Sent = DateTime.Now;
                                                sentCount++;
                                                try
                                                {
                                                    // The database send date is written in its own try,
                                                    // so a failure there does not stop the entry from
                                                    // counting as sent.
                                                    repository.SetMessageSentDate(message.Key, DateTime.Now, session);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Logger.Error(ex.Message, ex);
                                                }
                                                // STATUS messages are finalized right after sending
                                                // rather than waiting for an acknowledgement.
                                                if (message.Value.Type == "STATUS")
                                                {
                                                    RemoveMessage(message.Key, null, session);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger.Error(ex.Message, ex);
                                            }
                                        }
                                    }
                                }
                            }
                            if (_stopped)
                            {
                                break;
                            }

                            // Keep-alive: after three minutes without any send, a STATUS command
                            // with a fresh Guid key goes out; it is not stored in Messages.
                            if (lastSent.AddMinutes(3) < DateTime.Now)
                            {
                                var cmd = new Command { Type = "STATUS", Key = Guid.NewGuid().ToString() };
                                if (_binary)
                                {
                                    WebSocketHelper.SendBinaryCommand(_context, cmd);
                                }
                                else
                                {
                                    WebSocketHelper.SendCommand(_context, cmd);
                                }
                                lastSent = DateTime.Now;
                            }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message, ex);
                        // A failed iteration pauses a minute before the loop tries again.
                        Thread.Sleep(60000);
                    }
                   
                    if (_stopped)
                    {
                        break;
                    }
                }
            }
            catch(Exception ex)
            {
                WriteErrorLog(ex);
            }
            finally
            {
                // Set however Run exits, so a caller that has called Stop can poll this flag.
                IsStopped = true;
            }
        }

        /// <summary>
        /// Only requests the stop; Run sees the flag at its next check, which may come after a
        /// pause of up to a minute.
        /// </summary>
        public void Stop()
        {
            _stopped = true;
        }

        /// <summary>
        /// Logs the exception, then each inner exception in turn through recursion.
        /// </summary>
        private static void WriteErrorLog(Exception ex)
        {
            Logger.Error(ex.Message, ex);
            if (ex.InnerException != null)
            {
                WriteErrorLog(ex.InnerException);
            }
        }

        /// <summary>
        /// Replaces any entry with the same key, so the old entry's state flags are lost; a null
        /// sent becomes DateTime.MinValue, which makes the message due at once.
        /// </summary>
        public void AddMessage(string key, string type, string value, string parcelKey, string messageId, bool received,
            FilePart filePart, DateTime? sent)
        {
            if (Messages.ContainsKey(key))
            {
                Messages.Remove(key);
            }
            Messages.Add(key, new Command
                                  {
                                      Key = key,
                                      Type = type,
                                      Value = value,
                                      ParcelKey = parcelKey,
                                      MessageId = messageId,
                                      Received = received,
                                      FilePart = filePart,
                                      Sent = !sent.HasValue ? DateTime.MinValue : sent.Value
                                  });
        }

        /// <summary>
        /// Records receipt in the database first, with failures only logged, then sets Received on
        /// the queued entry if there is one; the entry stays queued until it is processed.
        /// </summary>
        public void MarkMessageRecieved(string key)
        {
            var repository = new UserRepository();
            try
            {
                using (var session = NHibernateHelper.OpenSession())
                {
                    repository.MarkMessageReceived(key, session);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
            }
            if (Messages.ContainsKey(key))
            {
                Messages[key].Received = true;
            }
        }

        /// <summary>
        /// Finalizes one message by its type and always drops it from the in-memory queue; message
        /// may be null, and session is the caller's open NHibernate session.
        /// </summary>
        public void RemoveMessage(string key, SocketMessage message, NHibernate.ISession session)
        {
            if (String.IsNullOrEmpty(key))
            {
                return;
            }
            var repository = new UserRepository();
            var parcelRepository = new ParcelRepository();

            // The type comes from the queued command first, then from the message passed in, and
            // only then from the database via the key parsed as a Guid. If that lookup fails, the
            // error is logged and the type stays empty, so only the in-memory removal happens.
            Command cmd = Messages.ContainsKey(key) ? Messages[key] : null;
            SocketMessage msg = message;
            string type = "";
            if (cmd != null)
            {
                type = cmd.Type;
            }
            if (msg != null && String.IsNullOrEmpty(type))
            {
                type = msg.Type;
            }
            if (String.IsNullOrEmpty(type))
            {
                try
                {
                    msg = repository.GetMessage(Guid.Parse(key), session);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
            }
            if (msg != null && String.IsNullOrEmpty(type))
            {
                type = msg.Type;
            }
            if (!String.IsNullOrEmpty(type))
            {
                switch (type)
                {
                    // A TITLE message raises its parcel to Accepted if the parcel's state is
                    // lower, and marks the message received and processed.
                    case "TITLE":
                        {
                            if (msg == null)
                            {
                                msg = repository.GetMessage(Guid.Parse(key), session);
                            }
                            if (msg != null)
                            {
                                var parcel = parcelRepository.GetParcel(msg.ParcelId, msg.Receiver, session);
                                if (parcel != null)
                                {
                                    // Compares numeric enum values, so a state already at or past
                                    // Accepted is left unchanged.
                                    if ((int)parcel.State < (int)ParcelState.Accepted)
                                    {
                                        parcel.State = ParcelState.Accepted;
                                        parcelRepository.SaveParcel(parcel, session);
                                    }
                                }
                                msg.Received = true;
                                msg.Processed = true;
                                repository.SaveMessage(msg, session);
                            }
                            break;
                        }
                    case "SD":
                        {
                            // The file part is looked up in the same order: queued command, passed
                            // message, then the database.
                            FilePart filePart = null;
                            if (cmd != null)
                            {
                                filePart = cmd.FilePart;
                            }
                            if (filePart == null && msg != null)
                            {
                                filePart = msg.FilePart;
                            }
                            if (filePart == null && msg == null)
                            {
                                msg = repository.GetMessage(Guid.Parse(key), session);
                                if (msg != null)
                                {
                                    filePart = msg.FilePart;
                                }
                            }
                            if (filePart != null && !String.IsNullOrEmpty(filePart.Path))
                            {
                                // The first time a path is seen, the count of file parts from the
                                // same source and addressee stored at that path is cached; each
                                // removal then decrements it. With 3 parts at one path, the third
                                // removal brings the count to 0.
                                if (!FileParts.ContainsKey(filePart.Path))
                                {
                                    IEnumerable<FilePart> parts =
                                        repository.GetFilePartsBySourceId(filePart.SourceId, filePart.FilePartId.Addressee,
                                                                          session).Where(
                                                                              p => p.Path == filePart.Path);
                                    FileParts.Add(filePart.Path, parts.Count());
                                }
                                int count = FileParts[filePart.Path] - 1;
                                FileParts[filePart.Path] = count;
                                // On the last part, the file is deleted, then its whole directory
                                // recursively, including anything else in it, and the cache entry
                                // is dropped.
                                if (count == 0)
                                {
                                    string filepath = filePart.Path;
                                    var fileObj = new FileInfo(filepath);
                                    if (File.Exists(filepath))
                                    {
                                        File.Delete(filepath);
                                    }
                                    string directoryName = fileObj.DirectoryName;
                                    if (!String.IsNullOrEmpty(directoryName) && Directory.Exists(directoryName))
                                    {
                                        Directory.Delete(directoryName, true);
                                    }
                                    FileParts.Remove(filePart.Path);
                                }
                            }
                            // The message row and the file-part record are removed from the
                            // database whatever the count.
                            repository.RemoveMessage(key, session);
                            if (filePart != null)
                            {
                                repository.RemoveFilePart(filePart, session);
                            }
                            break;
                        }
                    default:
                        {
                            // Messages of other types stay in the database, marked received and
                            // processed.
                            if (msg == null)
                            {
                                msg = repository.GetMessage(Guid.Parse(key), session);
                            }
                            if (msg != null)
                            {
                                msg.Received = true;
                                msg.Processed = true;
                                repository.SaveMessage(msg, session);
                            }
                            break;
                        }
                }
            }
            if (Messages.ContainsKey(key))
            {
                Messages.Remove(key);
            }
        }
    }
}
