/*
 * Builds, once in a static constructor, a table describing the AMQP 0-9-1 methods, keyed by class
 * and method id. Each Add call turns a space-separated "name:Type" list into ordered Parameter
 * entries. PutMethodFrame and ReadArgs walk those entries to encode and decode arguments, packing
 * runs of Bit parameters into shared octets. LookupMethod is how ReadFrame maps the two ids it
 * reads to a name and a parameter list.
 */
using System.Collections.Generic;

namespace Norvalin.AMQP
{
    /// <summary>
    /// The AMQP 0-9-1 methods, keyed by class id and method id written one after the other in
    /// decimal ("60110" is basic.recover). Names are the method in camel case followed by its
    /// class (open-ok on channel is "openOkChannel"); parameters are listed in wire order.
    /// </summary>
    internal static class MethodLookup
    {
        /// <summary>
        /// Keyed by class id and method id in decimal, joined without a separator; only Add fills
        /// it.
        /// </summary>
        private static Dictionary<string, AmqpMethod> _methods = new Dictionary<string, AmqpMethod>();

        /// <summary>
        /// Runs once before MethodLookup is first used, so the table is complete before any lookup.
        /// </summary>
        static MethodLookup()
        {
            // The arguments are the class id, the method id, the name, whether a reply is
            // expected, whether a header and body frames follow, and the parameters in wire order.
            Add(10, 10, "startConnection", true, false, "versionMajor:Octet versionMinor:Octet serverProperties:Table mechanisms:Longstr locales:Longstr");
            Add(10, 11, "startOkConnection", false, false, "clientProperties:Table mechanism:Shortstr response:Longstr locale:Shortstr");
            Add(10, 20, "secureConnection", true, false, "challenge:Longstr");
            Add(10, 30, "tuneConnection", true, false, "channelMax:Short frameMax:Long heartbeat:Short");
            Add(10, 31, "tuneOkConnection", false, false, "channelMax:Short frameMax:Long heartbeat:Short");
            Add(10, 40, "openConnection", true, false, "virtualHost:Shortstr reserved1:Shortstr reserved2:Bit");
            Add(10, 41, "openOkConnection", false, false, "reserved1:Shortstr");
            Add(10, 50, "closeConnection", true, false, "replyCode:Short replyText:Shortstr classId:Short methodId:Short");
            // An empty list gives a method with no parameters, because RemoveEmptyEntries drops
            // the single empty piece.
            Add(10, 51, "closeOkConnection", false, false, "");
            Add(20, 10, "openChannel", true, false, "reserved1:Shortstr");
            Add(20, 11, "openOkChannel", false, false, "reserved1:Longstr");
            Add(20, 20, "flowChannel", true, false, "active:Bit");
            Add(20, 21, "flowOkChannel", false, false, "active:Bit");
            Add(20, 40, "closeChannel", true, false, "replyCode:Short replyText:Shortstr classId:Short methodId:Short");
            Add(20, 41, "closeOkChannel", false, false, "");
            // The five consecutive Bit parameters from passive to noWait share one octet on the
            // wire, with passive in bit 0.
            Add(40, 10, "declareExchange", true, false, "reserved1:Short exchange:Shortstr type:Shortstr passive:Bit durable:Bit reserved2:Bit reserved3:Bit noWait:Bit arguments:Table");
            Add(40, 11, "declareOkExchange", false, false, "");
            Add(40, 20, "deleteExchange", true, false, "reserved1:Short exchange:Shortstr ifUnused:Bit noWait:Bit");
            Add(40, 21, "deleteOkExchange", false, false, "");
            Add(50, 10, "declareQueue", true, false, "reserved1:Short queue:Shortstr passive:Bit durable:Bit exclusive:Bit autoDelete:Bit noWait:Bit arguments:Table");
            Add(50, 11, "declareOkQueue", false, false, "queue:Shortstr messageCount:Long consumerCount:Long");
            Add(50, 20, "bindQueue", true, false, "reserved1:Short queue:Shortstr exchange:Shortstr routingKey:Shortstr noWait:Bit arguments:Table");
            Add(50, 21, "bindOkQueue", false, false, "");
            Add(50, 30, "purgeQueue", true, false, "reserved1:Short queue:Shortstr noWait:Bit");
            Add(50, 31, "purgeOkQueue", false, false, "messageCount:Long");
            Add(50, 40, "deleteQueue", true, false, "reserved1:Short queue:Shortstr ifUnused:Bit ifEmpty:Bit noWait:Bit");
            Add(50, 41, "deleteOkQueue", false, false, "messageCount:Long");
            Add(50, 50, "unbindQueue", true, false, "reserved1:Short queue:Shortstr exchange:Shortstr routingKey:Shortstr arguments:Table");
            Add(50, 51, "unbindOkQueue", false, false, "");
            Add(60, 10, "qosBasic", true, false, "prefetchSize:Long prefetchCount:Short global:Bit");
            Add(60, 11, "qosOkBasic", false, false, "");
            Add(60, 20, "consumeBasic", true, false, "reserved1:Short queue:Shortstr consumerTag:Shortstr noLocal:Bit noAck:Bit exclusive:Bit noWait:Bit arguments:Table");
            Add(60, 21, "consumeOkBasic", false, false, "consumerTag:Shortstr");
            Add(60, 30, "cancelBasic", true, false, "consumerTag:Shortstr noWait:Bit");
            Add(60, 31, "cancelOkBasic", false, false, "consumerTag:Shortstr");
            // Methods that carry content are followed by a header frame and body frames, and none
            // of them is marked synchronous.
            Add(60, 40, "publishBasic", false, true, "reserved1:Short exchange:Shortstr routingKey:Shortstr mandatory:Bit immediate:Bit");
            Add(60, 50, "returnBasic", false, true, "replyCode:Short replyText:Shortstr exchange:Shortstr routingKey:Shortstr");
            Add(60, 60, "deliverBasic", false, true, "consumerTag:Shortstr deliveryTag:Longlong redelivered:Bit exchange:Shortstr routingKey:Shortstr");
            Add(60, 70, "getBasic", true, false, "reserved1:Short queue:Shortstr noAck:Bit");
            Add(60, 71, "getOkBasic", false, true, "deliveryTag:Longlong redelivered:Bit exchange:Shortstr routingKey:Shortstr messageCount:Long");
            Add(60, 72, "getEmptyBasic", false, false, "reserved1:Shortstr");
            Add(60, 80, "ackBasic", false, false, "deliveryTag:Longlong multiple:Bit");
            Add(60, 90, "rejectBasic", false, false, "deliveryTag:Longlong requeue:Bit");
            Add(60, 110, "recoverBasic", true, false, "requeue:Bit");
            Add(60, 111, "recoverOkBasic", false, false, "");
            Add(90, 10, "selectTx", true, false, "");
            Add(90, 11, "selectOkTx", false, false, "");
            Add(90, 20, "commitTx", true, false, "");
            Add(90, 21, "commitOkTx", false, false, "");
            Add(90, 30, "rollbackTx", true, false, "");
            Add(90, 31, "rollbackOkTx", false, false, "");
        }

        private static void Add(short classIndex, short index, string name, bool synchronous, bool hasContent, string parameters)
        {
            AmqpMethod method = new AmqpMethod();
            method.name = name;
            method.classIndex = classIndex;
            method.index = index;
            method.synchronous = synchronous;
            method.hasContent = hasContent;
            method.allParameters = new List<Parameter>();
            // Entries are split on spaces, so each one must be name:Type with no spaces inside,
            // and Type must be "Bit" or one of the names PutValue and ReadValue handle.
            foreach (string parameter in parameters.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
            {
                // An entry without a colon would leave no second element, and indexing it would
                // throw.
                string[] nameAndType = parameter.Split(':');
                method.allParameters.Add(new Parameter(nameAndType[0], nameAndType[1]));
            }
            // This is the same key form ReadFrame builds: class 60 and method 110 give "60110". A
            // repeated pair replaces the earlier entry.
            _methods[classIndex.ToString() + index.ToString()] = method;
        }

        /// <summary>
        /// Null for an id that names no method.
        /// </summary>
        internal static AmqpMethod LookupMethod(string id)
        {
            // TryGetValue leaves method null for an unknown id, and ReadFrame then names the frame
            // "unknown" plus that id.
            AmqpMethod method;
            _methods.TryGetValue(id, out method);
            return method;
        }
    }
}
