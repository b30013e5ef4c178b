/*
 * A TextWriter that forwards each write to whatever Console.Out is at the moment of the call. The
 * base class's other Write overloads end up in these overrides.
 */
using System;
using System.IO;
using System.Text;

namespace Norvalin.Chai
{
    internal class ConsoleTextWriter : TextWriter
    {
        public override Encoding Encoding
        {
            get { return Console.OutputEncoding; }
        }

        public override void Write(char value)
        {
            Console.Out.Write(value);
        }

        public override void Write(string value)
        {
            Console.Out.Write(value);
        }

        public override void WriteLine(string value)
        {
            Console.Out.WriteLine(value);
        }
    }
}
