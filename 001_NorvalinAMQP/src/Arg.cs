/*
 * Pairs an argument's name and type name with its untyped value.
 */
namespace Norvalin.AMQP {
    class Arg {
        internal  string name;
        internal string type;
        internal object value;
    }
} 
