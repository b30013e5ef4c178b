/*
 * Declares three plain holders: Parameter pairs a name with a type name, BasicProperties holds
 * name, domain and label, and Properties pairs a named, untyped value with its domain.
 */
using System;

namespace Norvalin.AMQP
{
    class Parameter {
        internal String name;
        internal String type;
        internal Parameter(String name, String type)
        {
            this.name = name;
            this.type = type;
        }
    }
  
    class BasicProperties
    {
        internal String name;
        internal String domain;
        internal String label;

    }
    class Properties
    {
        internal String propertyName;
        internal object propertyValue;
        internal String domain;
        internal Properties(String propertyName, object propertyValue, String domain)
        {
            this.propertyName = propertyName;
            this.propertyValue = propertyValue;
            this.domain = domain;
        }
        /// <summary>
        /// Leaves all three fields null until they are assigned.
        /// </summary>
        internal Properties() {   }
    }
}
