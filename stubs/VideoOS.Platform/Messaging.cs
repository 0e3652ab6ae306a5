// Stand-in of the client SDK's message bus: a posted or sent message reaches the receivers
// registered for its id.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VideoOS.Platform.Messaging
{
    public delegate object MessageReceiver(Message message, FQID destination, FQID sender);

    public class Message
    {
        public Message(string messageId) { MessageId = messageId; }
        public Message(string messageId, object data) : this(messageId) { Data = data; }
        public Message(string messageId, FQID relatedFQID, object data) : this(messageId, data) { RelatedFQID = relatedFQID; }

        public string MessageId { get; }
        public object Data { get; set; }
        public FQID RelatedFQID { get; set; }
    }

    public class MessageIdFilter
    {
        public MessageIdFilter(string messageId) { MessageId = messageId; }
        public string MessageId { get; }
    }

    public class DriverCommandData
    {
        public string Command { get; set; }
        public string Parameter { get; set; }
    }

    public class PlaybackCommandData
    {
        public string Command { get; set; }
        public DateTime DateTime { get; set; }
    }

    public class PlaybackTimeInformationData
    {
        public FQID Item { get; set; }
        public DateTime PreviousTime { get; set; }
        public DateTime CurrentTime { get; set; }
        public DateTime NextTime { get; set; }
    }

    public static class MessageId
    {
        public static class System
        {
            public const string ModeChangedIndication = "System.ModeChangedIndication";
        }

        public static class SmartClient
        {
            public const string ThemeChangedIndication = "SmartClient.ThemeChangedIndication";
            public const string PlaybackIndication = "SmartClient.PlaybackIndication";
            public const string PlaybackCurrentTimeIndication = "SmartClient.PlaybackCurrentTimeIndication";
            public const string WindowStateChangedIndication = "SmartClient.WindowStateChangedIndication";
            public const string PlaybackDeviceInformation = "SmartClient.PlaybackDeviceInformation";
            public const string GetCurrentPlaybackTimeRequest = "SmartClient.GetCurrentPlaybackTimeRequest";
            public const string PlaybackCommand = "SmartClient.PlaybackCommand";
        }

        public static class Control
        {
            public const string DriverCommand = "Control.DriverCommand";
        }
    }

    /// <summary>
    /// The registrations, keyed by message id. Delivery is synchronous, in the caller's thread;
    /// a receiver's exception is written to standard error and does not reach the sender.
    /// </summary>
    internal class MessageBus
    {
        private readonly List<Tuple<object, string, MessageReceiver>> _receivers = new List<Tuple<object, string, MessageReceiver>>();

        public object Register(MessageReceiver receiver, MessageIdFilter filter)
        {
            var token = new object();
            lock (_receivers) _receivers.Add(Tuple.Create(token, filter.MessageId, receiver));
            return token;
        }

        public void Unregister(object token)
        {
            lock (_receivers) _receivers.RemoveAll(r => r.Item1 == token);
        }

        /// <summary>
        /// Every receiver registered for the id runs here, in the caller's thread, before Deliver
        /// returns, and PostMessage goes through this path too. In the SDK, PostMessage queues the
        /// message and returns at once, and only SendMessage waits for the receivers.
        /// </summary>
        public List<object> Deliver(Message message, FQID destination, FQID sender)
        {
            List<MessageReceiver> receivers;
            lock (_receivers) receivers = _receivers.Where(r => r.Item2 == message.MessageId).Select(r => r.Item3).ToList();
            var answers = new List<object>();
            foreach (var receiver in receivers)
            {
                try
                {
                    var answer = receiver(message, destination, sender);
                    if (answer != null) answers.Add(answer);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(message.MessageId + ": " + e);
                }
            }
            return answers;
        }
    }
}
