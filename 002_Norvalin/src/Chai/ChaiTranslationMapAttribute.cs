using System;

namespace Norvalin.Chai
{
    /// <summary>
    /// Marks a class that covers a Java type; it carries the mapping kind only.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal class ChaiTranslationMapAttribute : Attribute
    {
        public ChaiTranslationMapAttribute(string kind)
        {
        }
    }
}
