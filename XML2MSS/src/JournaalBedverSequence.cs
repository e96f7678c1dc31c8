/*
 * Writes journal members into separate BEDVER files, starting a new file at each JournaalHeader
 * and sending every following member to it until the next header. The list must begin with a
 * header: with no open stream, the BinaryWriter constructor throws ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal class JournaalBedverSequence
{
	private List<JournaalMember> jm = new List<JournaalMember>();

	public void Write(string sPath)
	{
		if (sPath == null)
		{
			throw new System.ArgumentNullException();
		}
		FileStream fileStream = null;
		try
		{
			foreach (JournaalMember current in this.jm)
			{
				if (current is JournaalHeader)
				{
					JournaalHeader journaalHeader = (JournaalHeader)current;
					// The path comes from the header: nBon 12345, nFil 7, nKassa 2 give
					// K120070200\MENODAT\BEDVER.0345 under the root.
					string path = string.Format("{0}\\K{1:D2}{2:D3}{3:D2}00\\MENODAT\\BEDVER.{4:D2}{5:D2}", new object[]
					{
						sPath,
						journaalHeader.nBon / 1000,
						journaalHeader.nFil,
						journaalHeader.nKassa,
						journaalHeader.nBon / 100 % 10,
						journaalHeader.nBon % 100
					});
					if (fileStream != null)
					{
						fileStream.Close();
					}
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					// Create truncates, so a later header with the same path replaces the earlier
					// file.
					fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
				}
				current.Write(new BinaryWriter(fileStream));
			}
		}
		finally
		{
			if (fileStream != null)
			{
				fileStream.Close();
			}
		}
	}

	public void Add(JournaalMember p)
	{
		if (this.jm == null)
		{
			throw new System.ArgumentNullException();
		}
		this.jm.Add(p);
	}
}
