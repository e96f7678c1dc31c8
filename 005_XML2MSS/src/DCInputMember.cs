using System.IO;

/// <summary>
/// Base for records written to a store's DCINPUT.TXT; nFil selects the store folder and checksum
/// slot.
/// </summary>
internal abstract class DCInputMember
{
	public abstract void Write(BinaryWriter bw);
	public abstract void UpdateChecksum(ref uint? u);
	public abstract byte nFil
	{
		get;
	}
	public abstract byte nSortOrder
	{
		get;
	}
}
