/*
 * Collects DCInputMember records and writes them into one DCINPUT.TXT per store folder under the
 * given root. Before writing, it puts a DCInputChecksum record in front for each store number
 * whose checksum slot ends up with a value. Add every member before calling Write, since checksums
 * are computed only inside Write.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal class DCInputSequence
{
	private List<DCInputMember> dm = new List<DCInputMember>();

	public void Write(string sPath)
	{
		if (sPath == null)
		{
			throw new System.ArgumentNullException();
		}
		// One nullable slot per store number; a member whose nFil is 250 or more makes this
		// indexing throw IndexOutOfRangeException.
		uint?[] aChecksum = new uint?[250];
		foreach (DCInputMember current in this.dm)
		{
			current.UpdateChecksum(ref aChecksum[current.nFil]);
		}
		for (byte b = 0; b < aChecksum.Length; b += 1)
		{
			if (aChecksum[b].HasValue)
			{
				// Inserting at index 0 while b rises leaves the checksums in descending store
				// order ahead of all members, e.g. stores 3 and 7 give [7, 3, members...].
				this.dm.Insert(0, new DCInputChecksum
				{
					nFil = b,
					nChecksum = aChecksum[b].Value
				});
			}
		}
		byte? nFil = null;
		FileStream fileStream = null;
		BinaryWriter binaryWriter = null;
		foreach (DCInputMember current in this.dm)
		{
			// The file is reopened whenever nFil changes, in Append mode, so members of one store
			// that are split by another store still land in the same file, after any content
			// already there; nFil 7 gives root\K9100700\DCINPUT.TXT.
			if (nFil != current.nFil)
			{
				nFil = current.nFil;
				string path = string.Format("{0}\\K91{1:D3}00\\DCINPUT.TXT", sPath, nFil);
				if (binaryWriter != null)
				{
					binaryWriter.Close();
				}
				if (fileStream != null)
				{
					fileStream.Close();
				}
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				fileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None);
				binaryWriter = new BinaryWriter(fileStream);
			}
			current.Write(binaryWriter);
		}
		if (binaryWriter != null)
		{
			binaryWriter.Close();
		}
		if (fileStream != null)
		{
			fileStream.Close();
		}
	}

	public void Add(DCInputMember m)
	{
		if (this.dm == null)
		{
			throw new System.ArgumentNullException();
		}
		this.dm.Add(m);
	}
}
