/*
 * End-of-journal marker whose whole record is the single byte 'X'.
 */
using System;
using System.IO;

internal class JournaalEinde : JournaalMember
{
	public override void Write(BinaryWriter bw)
	{
		if (bw == null)
		{
			throw new System.ArgumentNullException();
		}
		bw.Write(this.nPrefix);
	}

	public override byte nPrefix
	{
		get
		{
			return (byte)'X';
		}
	}
}
