using System;
using System.IO;

// The string table's reader is not in the sources: this lets the part compile and decodes nothing,
// so the Acrobat retriever fails when asked and the host asks the next retriever.
internal static class u
{
	internal static Stream ct(Stream stream)
	{
		throw new NotSupportedException("The Acrobat part's string table is not in the sources.");
	}
}
