/*
 * Extends OutputStream with two members of its own, ToByteArray and Flush, both taking no
 * arguments.
 */
using System;
using System.Runtime.CompilerServices;

namespace Norvalin.Chai
{
    public class ByteArrayOutputStream : OutputStream
    {
        public byte[] ToByteArray()
        {
            throw new System.Exception("Not yet implemented");
        }

        public void Flush()
        {
            throw new System.Exception("Not yet implemented");
        }
    }
}
