/*
 * Holds one expense journal entry and writes it as a fixed 45-byte record. The record is the byte
 * 'U', a 30-byte code page 850 description, the type and number bytes, ju_bedrag and ju_btw in
 * cents as 32-bit integers, the ushort nVerk and two zero pad bytes.
 */
using System;
using System.Text;
using System.IO;

internal class JournaalUitgave : JournaalMember
{
	private static readonly Encoding encMSS = Encoding.GetEncoding(850);

	private static readonly Encoding encUnicode = Encoding.Unicode;

	private byte[] ju_oms = new byte[30];

	private byte ju_type;

	private byte ju_nr;

	private int ju_bedrag;

	private int ju_btw;

	private ushort ju_verk;

	public string sOms
	{
		get
		{
			string text = JournaalUitgave.encUnicode.GetString(Encoding.Convert(JournaalUitgave.encMSS, JournaalUitgave.encUnicode, this.ju_oms));
			return text.TrimEnd('\0');
		}
		set
		{
			// Fresh zeroed 30-byte array; longer text is cut, and shorter text is padded with
			// zeros.
			this.ju_oms = new byte[30];
			int byteCount = JournaalUitgave.encMSS.GetByteCount(value);
			if (byteCount > this.ju_oms.GetLength(0))
			{
				byteCount = this.ju_oms.GetLength(0);
			}
			JournaalUitgave.encMSS.GetBytes(value, 0, byteCount, this.ju_oms, 0);
		}
	}

	public byte nType
	{
		get
		{
			return this.ju_type;
		}
		set
		{
			this.ju_type = value;
		}
	}

	public byte nNr
	{
		get
		{
			return this.ju_nr;
		}
		set
		{
			this.ju_nr = value;
		}
	}

	public decimal dBedrag
	{
		get
		{
			return this.ju_bedrag / 100m;
		}
		set
		{
			// Cents with banker's rounding: 9.995 gives 999.5, which is stored as 1000.
			this.ju_bedrag = (int)decimal.Round(100m * value);
		}
	}

	public decimal dBTW
	{
		get
		{
			return this.ju_btw / 100m;
		}
		set
		{
			this.ju_btw = (int)decimal.Round(100m * value);
		}
	}

	public ushort nVerk
	{
		get
		{
			return this.ju_verk;
		}
		set
		{
			this.ju_verk = value;
		}
	}

	public override void Write(BinaryWriter bw)
	{
		if (bw == null)
		{
			throw new System.ArgumentNullException();
		}
		bw.Write(this.nPrefix);
		bw.Write(this.ju_oms);
		bw.Write(this.ju_type);
		bw.Write(this.ju_nr);
		bw.Write(this.ju_bedrag);
		bw.Write(this.ju_btw);
		bw.Write(this.ju_verk);
		// Two zero bytes bring the record to 45 bytes.
		bw.Write(new byte[2]);
	}

	public override byte nPrefix
	{
		get
		{
			return (byte)'U';
		}
	}
}
