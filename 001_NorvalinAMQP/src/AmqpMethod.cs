/*
 * Describes one method: name, class and method indexes, return type, sync and content flags,
 * parameters.
 */
using System.Collections.Generic;

namespace Norvalin.AMQP {
    class AmqpMethod {
        internal string name;
        internal short classIndex;
        internal short index;
        internal string returnType;
        internal bool synchronous;
        internal bool hasContent;
        internal  List<Parameter>allParameters;

    }
} 
