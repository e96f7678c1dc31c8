using System.IO;

/// <summary>
/// Base for one record of a receipt journal; nPrefix is the leading type byte written before its
/// fields.
/// </summary>
internal abstract class JournaalMember
{
	public abstract void Write(BinaryWriter bw);
	public abstract byte nPrefix
	{
		get;
	}
}
