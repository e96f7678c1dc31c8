/*
 * Holds one journal header and writes it as a fixed 21-byte record: the byte 'H', then the fields
 * in declaration order, little-endian as BinaryWriter writes them. The date, time and three-byte
 * text are kept in their stored form and converted only in the properties.
 */
using System;
using System.Text;
using System.IO;

internal class JournaalHeader : JournaalMember
{
	/// <summary>
	/// Day zero for jh_datum; a stored 0 reads back as this date.
	/// </summary>
	private static readonly DateTime dtMin = new DateTime(1899, 12, 30);

	private static readonly DateTime dtMax = new DateTime(2078, 12, 31);

	private static readonly Encoding encMSS = Encoding.GetEncoding(850);

	private static readonly Encoding encUnicode = Encoding.Unicode;

	private ushort jh_bon;

	private ushort jh_verk;

	private uint jh_klant;

	/// <summary>
	/// Whole days after dtMin; a ushort holds 0 to 65535.
	/// </summary>
	private ushort jh_datum;

	private ushort jh_tijd;

	private byte jh_kassa;

	private byte jh_fil;

	private ushort jh_kassier;

	private byte[] jh_instval = new byte[3];

	private byte jh_status;

	public ushort nBon
	{
		get
		{
			return this.jh_bon;
		}
		set
		{
			this.jh_bon = value;
		}
	}

	public ushort nVerk
	{
		get
		{
			return this.jh_verk;
		}
		set
		{
			this.jh_verk = value;
		}
	}

	public uint nKlant
	{
		get
		{
			return this.jh_klant;
		}
		set
		{
			this.jh_klant = value;
		}
	}

	public DateTime dtDatum
	{
		get
		{
			return JournaalHeader.dtMin + new System.TimeSpan(this.jh_datum, 0, 0, 0);
		}
		set
		{
			// Only whole days count; any time of day in value is dropped by Days.
			this.jh_datum = (ushort)(value - JournaalHeader.dtMin).Days;
		}
	}

	public DateTime dtTijd
	{
		get
		{
			// Reads back as the stored date plus jh_tijd minutes, so the date part comes from
			// dtDatum.
			return this.dtDatum + new System.TimeSpan(0, this.jh_tijd, 0);
		}
		set
		{
			// Minutes since midnight with seconds dropped, so 13:45 becomes 825; the date part of
			// value is ignored.
			this.jh_tijd = (ushort)(60 * value.Hour + value.Minute);
		}
	}

	public byte nKassa
	{
		get
		{
			return this.jh_kassa;
		}
		set
		{
			this.jh_kassa = value;
		}
	}

	public byte nFil
	{
		get
		{
			return this.jh_fil;
		}
		set
		{
			this.jh_fil = value;
		}
	}

	public ushort nKassier
	{
		get
		{
			return this.jh_kassier;
		}
		set
		{
			this.jh_kassier = value;
		}
	}

	public string sInstVal
	{
		get
		{
			// The bytes are read as code page 850 and the trailing zero padding is trimmed, so an
			// unused tail never shows up as characters.
			string text = JournaalHeader.encUnicode.GetString(Encoding.Convert(JournaalHeader.encMSS, JournaalHeader.encUnicode, this.jh_instval));
			return text.TrimEnd('\0');
		}
		set
		{
			// Input longer than three code page 850 bytes is cut to three bytes; the array is
			// cleared first, so a shorter value leaves no earlier bytes behind it.
			Array.Clear(this.jh_instval, 0, this.jh_instval.Length);
			int byteCount = JournaalHeader.encMSS.GetByteCount(value);
			if (byteCount > this.jh_instval.GetLength(0))
			{
				byteCount = this.jh_instval.GetLength(0);
			}
			JournaalHeader.encMSS.GetBytes(value, 0, byteCount, this.jh_instval, 0);
		}
	}

	public override void Write(BinaryWriter bw)
	{
		if (bw == null)
		{
			throw new System.ArgumentNullException();
		}
		bw.Write(this.nPrefix);
		bw.Write(this.jh_bon);
		bw.Write(this.jh_verk);
		bw.Write(this.jh_klant);
		bw.Write(this.jh_datum);
		bw.Write(this.jh_tijd);
		bw.Write(this.jh_kassa);
		bw.Write(this.jh_fil);
		bw.Write(this.jh_kassier);
		// All three bytes are written whatever the text length, which keeps the record size fixed.
		bw.Write(this.jh_instval);
		bw.Write(this.jh_status);
	}

	public override byte nPrefix
	{
		get
		{
			return (byte)'H';
		}
	}
}
