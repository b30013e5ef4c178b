/*
 * Declares the public messaging API in JMS style. A connection factory makes connections, a
 * connection makes sessions, and a session makes messages, destinations, producers and consumers,
 * with commit, rollback and recover for its work. Acknowledge modes and delivery modes are plain
 * int constants in the _Fields classes. Each exception class here derives from JMSException and
 * carries only a reason string.
 */
using System;
using System.Collections.Generic;

namespace Norvalin.JMS
{
    public interface IConnectionFactory
    {
        IConnection CreateConnection();
        IConnection CreateConnection(string userName, string password);
    }

    public interface IConnection
    {
        string ClientID { get; set; }
        IExceptionListener ExceptionListener { get; set; }
        IConnectionMetaData MetaData { get; }
        void Start();
        void Stop();
        void Close();
        ISession CreateSession(bool transacted, int acknowledgeMode);
        IConnectionConsumer CreateConnectionConsumer(IDestination destination, string messageSelector, IServerSessionPool sessionPool, int maxMessages);
        IConnectionConsumer CreateDurableConnectionConsumer(ITopic topic, string subscriptionName, string messageSelector, IServerSessionPool sessionPool, int maxMessages);
    }

    public interface IConnectionMetaData
    {
        string JMSVersion { get; }
        int JMSMajorVersion { get; }
        int JMSMinorVersion { get; }
        string JMSProviderName { get; }
        string ProviderVersion { get; }
    }

    public interface IConnectionConsumer
    {
    }

    public interface IServerSessionPool
    {
    }

    public interface ISession
    {
        bool Transacted { get; }
        int AcknowledgeMode { get; }
        ITextMessage CreateTextMessage();
        ITextMessage CreateTextMessage(string text);
        IBytesMessage CreateBytesMessage();
        IMapMessage CreateMapMessage();
        IMessageProducer CreateProducer(IDestination destination);
        IMessageConsumer CreateConsumer(IDestination destination);
        IMessageConsumer CreateConsumer(IDestination destination, string messageSelector);
        IMessageConsumer CreateConsumer(IDestination destination, string messageSelector, bool noLocal);
        ITopicSubscriber CreateDurableSubscriber(ITopic topic, string name);
        ITopicSubscriber CreateDurableSubscriber(ITopic topic, string name, string messageSelector, bool noLocal);
        IQueue CreateQueue(string queueName);
        ITopic CreateTopic(string topicName);
        ITemporaryQueue CreateTemporaryQueue();
        ITemporaryTopic CreateTemporaryTopic();
        void Unsubscribe(string name);
        void Commit();
        void Rollback();
        void Recover();
        void Close();
    }

    public static class ISession_Fields
    {
        /// <summary>
        /// SESSION_TRANSACTED is 0 and the acknowledge modes run from 1 to 3. Whichever is chosen,
        /// a subscription that StompHandlerImpl sends asks for client acknowledgement.
        /// </summary>
        public const int SESSION_TRANSACTED = 0;
        public const int AUTO_ACKNOWLEDGE = 1;
        public const int CLIENT_ACKNOWLEDGE = 2;
        public const int DUPS_OK_ACKNOWLEDGE = 3;
    }

    public static class IDeliveryMode_Fields
    {
        /// <summary>
        /// MessageSent writes persistent as true only for PERSISTENT (2); NON_PERSISTENT or any
        /// other value goes out as false. On receipt, only an exact persistent header of "false"
        /// gives NON_PERSISTENT, so a missing header reads as PERSISTENT.
        /// </summary>
        public const int NON_PERSISTENT = 1;
        public const int PERSISTENT = 2;
    }

    public interface IDestination
    {
    }

    public interface IQueue : IDestination
    {
        string QueueName { get; }
    }

    public interface ITopic : IDestination
    {
        string TopicName { get; }
    }

    public interface ITemporaryQueue : IQueue
    {
        void Delete();
    }

    public interface ITemporaryTopic : ITopic
    {
        void Delete();
    }

    public interface IMessage
    {
        /// <summary>
        /// Sent as message-id unless DisableMessageID is set, and returned as the message-id of the
        /// ACK frame.
        /// </summary>
        string JMSMessageID { get; set; }
        /// <summary>
        /// Zero means unset: MessageSent writes no timestamp header for it, and a received frame
        /// without one reads as 0.
        /// </summary>
        long JMSTimestamp { get; set; }
        /// <summary>
        /// Goes out as the correlation-id header only when it is not null.
        /// </summary>
        string JMSCorrelationID { get; set; }
        byte[] JMSCorrelationIDAsBytes { get; set; }
        /// <summary>
        /// Sent as reply-to when it is not null, with its name converted by
        /// GenericDestinationImpl.WireName.
        /// </summary>
        IDestination JMSReplyTo { get; set; }
        IDestination JMSDestination { get; set; }
        int JMSDeliveryMode { get; set; }
        /// <summary>
        /// True only when the received redelivered header is exactly "true".
        /// </summary>
        bool JMSRedelivered { get; set; }
        /// <summary>
        /// Goes out as the type header when it is not null.
        /// </summary>
        string JMSType { get; set; }
        /// <summary>
        /// As with the timestamp, 0 means no expires header is sent, and a received frame without
        /// one reads as 0.
        /// </summary>
        long JMSExpiration { get; set; }
        /// <summary>
        /// Always sent as the priority header; a received frame without one gets 4.
        /// </summary>
        int JMSPriority { get; set; }
        /// <summary>
        /// Properties travel as the frame's PropertiesContent. A received message is built with its
        /// properties marked not writable.
        /// </summary>
        void ClearProperties();
        bool PropertyExists(string name);
        bool GetBooleanProperty(string name);
        byte GetByteProperty(string name);
        short GetShortProperty(string name);
        int GetIntProperty(string name);
        long GetLongProperty(string name);
        float GetFloatProperty(string name);
        double GetDoubleProperty(string name);
        string GetStringProperty(string name);
        object GetObjectProperty(string name);
        IEnumerator<string> PropertyNames { get; }
        void SetBooleanProperty(string name, bool value);
        void SetByteProperty(string name, byte value);
        void SetShortProperty(string name, short value);
        void SetIntProperty(string name, int value);
        void SetLongProperty(string name, long value);
        void SetFloatProperty(string name, float value);
        void SetDoubleProperty(string name, double value);
        void SetStringProperty(string name, string value);
        void SetObjectProperty(string name, object value);
        void Acknowledge();
        /// <summary>
        /// For a text message this also resets Text to null, and the message then sends an empty
        /// body.
        /// </summary>
        void ClearBody();
    }

    public interface ITextMessage : IMessage
    {
        /// <summary>
        /// Setting it checks first that the message is writable. On a received text frame, the
        /// value is the body decoded as UTF-8.
        /// </summary>
        string Text { get; set; }
    }

    /// <summary>
    /// Any received frame that is neither text nor map becomes a bytes message, including one with
    /// no content-type.
    /// </summary>
    public interface IBytesMessage : IMessage
    {
        long BodyLength { get; }
        bool ReadBoolean();
        byte ReadByte();
        int ReadUnsignedByte();
        short ReadShort();
        int ReadUnsignedShort();
        char ReadChar();
        int ReadInt();
        long ReadLong();
        float ReadFloat();
        double ReadDouble();
        string ReadUTF();
        int ReadBytes(byte[] value);
        int ReadBytes(byte[] value, int length);
        void WriteBoolean(bool value);
        void WriteByte(byte value);
        void WriteShort(short value);
        void WriteChar(char value);
        void WriteInt(int value);
        void WriteLong(long value);
        void WriteFloat(float value);
        void WriteDouble(double value);
        void WriteUTF(string value);
        void WriteBytes(byte[] value);
        void WriteBytes(byte[] value, int offset, int length);
        void WriteObject(object value);
        void Reset();
    }

    /// <summary>
    /// A received frame becomes a map message only when its content-type equals
    /// StompFrame.CONTENT_TYPE_MAP exactly.
    /// </summary>
    public interface IMapMessage : IMessage
    {
        bool GetBoolean(string name);
        byte GetByte(string name);
        short GetShort(string name);
        char GetChar(string name);
        int GetInt(string name);
        long GetLong(string name);
        float GetFloat(string name);
        double GetDouble(string name);
        string GetString(string name);
        byte[] GetBytes(string name);
        object GetObject(string name);
        IEnumerator<string> MapNames { get; }
        void SetBoolean(string name, bool value);
        void SetByte(string name, byte value);
        void SetShort(string name, short value);
        void SetChar(string name, char value);
        void SetInt(string name, int value);
        void SetLong(string name, long value);
        void SetFloat(string name, float value);
        void SetDouble(string name, double value);
        void SetString(string name, string value);
        void SetBytes(string name, byte[] value);
        void SetBytes(string name, byte[] value, int offset, int length);
        void SetObject(string name, object value);
        bool ItemExists(string name);
    }

    public interface IMessageListener
    {
        void OnMessage(IMessage message);
    }

    public interface IExceptionListener
    {
        /// <summary>
        /// StompHandlerImpl reports three things here: an ERROR frame that answers no request, an
        /// ERROR frame that answers an ACK, and any exception thrown while its delivery thread
        /// hands a message on.
        /// </summary>
        void OnException(JMSException exception);
    }

    public interface IMessageProducer
    {
        int DeliveryMode { get; set; }
        IDestination Destination { get; }
        bool DisableMessageID { get; set; }
        bool DisableMessageTimestamp { get; set; }
        int Priority { get; set; }
        long TimeToLive { get; set; }
        void Send(IMessage message);
        void Send(IDestination destination, IMessage message);
        void Send(IMessage message, int deliveryMode, int priority, long timeToLive);
        void Send(IDestination destination, IMessage message, int deliveryMode, int priority, long timeToLive);
        void Close();
    }

    public interface IMessageConsumer
    {
        IMessageListener MessageListener { get; set; }
        /// <summary>
        /// Sent as the selector header of the SUBSCRIBE frame when it is not null.
        /// </summary>
        string MessageSelector { get; }
        IMessage Receive();
        IMessage Receive(long timeout);
        IMessage ReceiveNoWait();
        void Close();
    }

    public interface ITopicSubscriber : IMessageConsumer
    {
    }

    public class IllegalStateException : JMSException
    {
        /// <summary>
        /// Each exception here only passes its reason on to JMSException.
        /// </summary>
        public IllegalStateException(string reason) : base(reason) { }
    }

    public class InvalidDestinationException : JMSException
    {
        public InvalidDestinationException(string reason) : base(reason) { }
    }

    public class JMSSecurityException : JMSException
    {
        public JMSSecurityException(string reason) : base(reason) { }
    }

    public class MessageEOFException : JMSException
    {
        public MessageEOFException(string reason) : base(reason) { }
    }

    public class MessageFormatException : JMSException
    {
        public MessageFormatException(string reason) : base(reason) { }
    }

    public class MessageNotReadableException : JMSException
    {
        public MessageNotReadableException(string reason) : base(reason) { }
    }

    public class MessageNotWriteableException : JMSException
    {
        public MessageNotWriteableException(string reason) : base(reason) { }
    }
}
