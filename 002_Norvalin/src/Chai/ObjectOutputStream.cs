/*
 * Keeps the OutputStream given to its constructor behind Java-style write methods for bytes,
 * primitives and characters, plus Flush. Calling any of these methods throws System.Exception, and
 * none of them writes to the stream.
 */
namespace Norvalin.Chai
{
	public class ObjectOutputStream
	{
		private OutputStream _stream;
		
		public ObjectOutputStream(OutputStream stream)
		{
			_stream = stream;
		}


		public void Flush()
		{
			throw new System.Exception("Not yet implemented");
		}


		public void Write(byte[] bytes)
		{
			throw new System.Exception("Not yet implemented");
		}


		public void Write(byte[] bytes, int offset, int length)
		{
			throw new System.Exception("Not yet implemented");
		}


		public void WriteBoolean(bool b)
		{
			throw new System.Exception("Not yet implemented");
		}


		public void WriteByte(byte b)
		{
			throw new System.Exception("Not yet implemented");
		}


		public void WriteChar(char c)
		{
			throw new System.Exception("Not yet implemented");
		}


		public void WriteChars(string s)
		{
			throw new System.Exception("Not yet implemented");
		}


		public void WriteDouble(double d)
		{
			throw new System.Exception("Not yet implemented");
		}


		public void WriteFloat(float f)
		{
			throw new System.Exception("Not yet implemented");
		}


		public void WriteInt(int i)
		{
			throw new System.Exception("Not yet implemented");
		}


		public void WriteLong(long l)
		{
			throw new System.Exception("Not yet implemented");
		}


		public void WriteShort(short s)
		{
			throw new System.Exception("Not yet implemented");
		}

	}

}
