/*
 * Keeps the InputStream given to its constructor behind Java-style read methods for primitives,
 * strings and objects; calling any of them, or Reset, throws System.Exception instead of returning
 * a value.
 */
namespace Norvalin.Chai
{
	public class ObjectInputStream
	{
		private InputStream _stream;
		
		public ObjectInputStream(InputStream stream)
		{
			_stream = stream;
		}


		public bool ReadBoolean()
		{
			throw new System.Exception("Not yet implemented");
		}


		public char ReadChar()
		{
			throw new System.Exception("Not yet implemented");
		}


		public double ReadDouble()
		{
			throw new System.Exception("Not yet implemented");
		}


		public float ReadFloat()
		{
			throw new System.Exception("Not yet implemented");
		}


		public int ReadInt()
		{
			throw new System.Exception("Not yet implemented");
		}


		public long ReadLong()
		{
			throw new System.Exception("Not yet implemented");
		}


		public object ReadObject()
		{
			throw new System.Exception("Not yet implemented");
		}


		public short ReadShort()
		{
			throw new System.Exception("Not yet implemented");
		}


		public string ReadUTF()
		{
			throw new System.Exception("Not yet implemented");
		}


		public void Reset()
		{
			throw new System.Exception("Not yet implemented");
		}

	}

}
