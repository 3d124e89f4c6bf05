/*
 * Declares shared contracts used around archive handling: cursor interfaces, static table holders,
 * event and callback delegates, a checksum contract, a path filter, a string codec and compression
 * method codes. The cursor interfaces are layered so that a typed cursor is also a plain cursor
 * and a rewindable one. A typed source also counts as an untyped cursor source. No declaration
 * here carries behaviour; each only fixes the shape that implementing code must match.
 */
using ICSharpCode.SharpZipLib.Zip;

internal interface ICursor
{
	bool Advance();
	object Value();
	void Restart();
}

internal interface ITypedCursor<T> : ICursor, IRewindable
{
	/// <summary>
	/// Hides ICursor.Value with a typed overload, so a caller holding the typed interface gets T
	/// while an ICursor caller still gets object; an implementer must supply both.
	/// </summary>
	new T Value();
}

internal interface ITypedSource<T> : ICursorSource
{
	ITypedCursor<T> GetEnumerator();
}

internal interface ICursorSource
{
	ICursor OpenCursor();
}

internal interface IRewindable
{
	void Rewind();
}

internal sealed class DeflateTables
{
	public static readonly int[] LengthBaseTable;
	public static readonly int LengthExtraBits;
	public static readonly int DistanceBaseTable;
	public static readonly int DistanceExtraBits;
	public static readonly int CodeLengthOrder;
	public static readonly int MaxCodeLength;
	public static readonly int EndOfBlockCode;
	public static readonly int LiteralCodeCount;
	public static readonly int DistanceCodeCount;
	public static readonly int FixedLiteralBits;
	public static readonly int FixedDistanceBits;
}

internal delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

internal delegate void ErrorEventHandler(object sender, ErrorEventArgs e);

internal delegate void WarningEventHandler(object sender, ErrorEventArgs e);

internal class HuffmanTables
{
	public static int BlockCount;
	public static int[] CodeLengths;
	public static int[] CodeCounts;
	public static int[] CodeOffsets;
	public static int[] SymbolTable;
	public static int[] ReverseBits;
}

internal interface IPathFilter
{
	bool Matches(string path);
}

internal interface IChecksum
{
	long GetValue();
	void Reset();
	void Update(int value);
	void Update(byte[] buffer);
	void Update(byte[] buffer, int offset, int count);
}

internal delegate void FileEntryCallback(ZipFile archive, ZipEntry entry, string name);

/// <summary>
/// Explicit values let a raw numeric method code be cast straight to a member; a code not listed
/// casts to an unnamed value instead of failing.
/// </summary>
internal enum CompressionMethod
{
	Stored = 0,
	Deflated = 8,
	Deflate64 = 9,
	BZip2 = 11,
	WinZipAES = 99,
}

internal interface IStringCodec
{
	string Encode(string value);
	string Decode(string value);
}

internal delegate void EntryEventHandler(object sender, EntryEventArgs e);
