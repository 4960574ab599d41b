/*
 * Looks up strings by integer id in a table that is built on first use from an embedded resource
 * of the executing assembly. The resource name comes from XOR-ing a fixed character array with a
 * key.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class Strings
{
	public static string GetString(int id)
	{
		return StringTable.Instance.Get(id);
	}

	public static string DecodeString(int key)
	{
		char[] chars = "/0\u0011\u001C".ToCharArray();
		int index = chars.Length;
		// Walks the array from the last index down to 0 and XORs each character with both 125 and
		// the key.
		while ((index = index - 1) >= 0)
		{
			chars[index] = (char)(chars[index] ^ 125 ^ key);
		}

		return new string(chars);
	}

	private sealed class StringTable
	{
		private static readonly StringDecoder decoder = new StringDecoder(DecodeString);

		public static readonly StringTable Instance = new StringTable();

		private readonly Dictionary<int, string> strings;

		private StringTable()
		{
			Stream stream = u.ct(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder(0)));
			BinaryReader reader = new BinaryReader(stream);
			strings = new Dictionary<int, string>();
			long length = stream.Length;
			while (stream.Position < length)
			{
				// Each id is the stream offset before the read, plus 35, XORed with 27687. For
				// example, the entry at offset 0 gets 35 ^ 27687 = 27652. Offsets only grow, so
				// ids never repeat.
				strings.Add(((int)stream.Position + 35) ^ 27687, reader.ReadString());
			}
		}

		public string Get(int id)
		{
			// An id that is not in the table throws KeyNotFoundException.
			return strings[id];
		}
	}

	private delegate string StringDecoder(int key);
}
