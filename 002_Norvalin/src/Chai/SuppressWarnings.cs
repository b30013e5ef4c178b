/*
 * Empty marker attribute, allowed only on classes and structs.
 */
using System;

namespace Norvalin.Chai
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class SuppressWarnings : Attribute
    {
    }
}
