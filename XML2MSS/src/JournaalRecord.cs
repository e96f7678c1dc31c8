/*
 * Builds one journal line record and writes it as 61 bytes: a type byte, then the fields in order
 * with one zero pad after jr_opm and one at the end, integers little-endian. When an
 * identification text is set, a separate 33-byte 'I' record from the nested class follows straight
 * after. Amounts are kept as whole cents, and text fields as fixed-size code page 850 byte arrays
 * padded with zeros.
 */
using System;
using System.IO;
using System.Text;

internal class JournaalRecord : JournaalMember
{
	/// <summary>
	/// Optional trailing record carrying up to 30 bytes of identification text; it exists only
	/// while JournaalRecord.sIdent is non-empty.
	/// </summary>
	private class JournaalIdentificatie : JournaalMember
	{
		private static readonly Encoding encMSS = Encoding.GetEncoding(850);

		private static readonly Encoding encUnicode = Encoding.Unicode;

		private byte[] ji_ident = new byte[30];

		private byte ji_status;

		public string sIdent
		{
			get
			{
				string text = JournaalRecord.JournaalIdentificatie.encUnicode.GetString(Encoding.Convert(JournaalRecord.JournaalIdentificatie.encMSS, JournaalRecord.JournaalIdentificatie.encUnicode, this.ji_ident));
				return text.TrimEnd('\0');
			}
			set
			{
				// A fresh zeroed array each time, so shorter text leaves no earlier bytes behind;
				// longer text is cut to 30 bytes.
				this.ji_ident = new byte[30];
				int byteCount = JournaalRecord.JournaalIdentificatie.encMSS.GetByteCount(value);
				if (byteCount > this.ji_ident.GetLength(0))
				{
					byteCount = this.ji_ident.GetLength(0);
				}
				JournaalRecord.JournaalIdentificatie.encMSS.GetBytes(value, 0, byteCount, this.ji_ident, 0);
			}
		}

		public override void Write(BinaryWriter bw)
		{
			if (bw == null)
			{
				throw new System.ArgumentNullException();
			}
			// Writes nothing when the text is empty, so an empty ident adds no bytes to the
			// stream.
			if (this.sIdent.Length != 0)
			{
				bw.Write(this.nPrefix);
				bw.Write(this.ji_ident);
				bw.Write(this.ji_status);
				// One zero byte pads the record after ji_status.
				bw.Write(new byte[1]);
			}
		}

		public override byte nPrefix
		{
			get
			{
				return (byte)'I';
			}
		}
	}

	public enum DiscountPriority
	{
		None,
		Transaction,
		Group,
		Item,
		Client,
		Employee
	}

	private static readonly Encoding encMSS = Encoding.GetEncoding(850);

	private static readonly Encoding encUnicode = Encoding.Unicode;

	private bool m_bIsReturn;

	private bool m_bIsOnApproval;

	private JournaalRecord.DiscountPriority m_eDiscountPriority;

	private JournaalRecord.JournaalIdentificatie m_JournaalIdentificatie;

	private byte[] jr_plu = new byte[13];

	private byte jr_soort;

	private ushort jr_verk;

	private byte[] jr_opm = new byte[15];

	private short jr_aantal;

	private ushort jr_af_aant;

	private uint jr_instore;

	private int jr_adv;

	private int jr_vrk;

	private int jr_vrk_ex;

	private ushort jr_ozgrp;

	private byte jr_acode;

	private byte jr_btw;

	private byte jr_afw_fil;

	private byte jr_etistat;

	private byte jr_status;

	public bool bIsReturn
	{
		get
		{
			return this.m_bIsReturn;
		}
		set
		{
			this.m_bIsReturn = value;
		}
	}

	public bool bIsOnApproval
	{
		get
		{
			return this.m_bIsOnApproval;
		}
		set
		{
			this.m_bIsOnApproval = value;
		}
	}

	public bool bIsItemVoid
	{
		get
		{
			// Void is bit 0 of jr_status; the setter changes only that bit, and the mask 254
			// clears it while keeping the other bits.
			return (this.jr_status & 1) == 1;
		}
		set
		{
			if (value)
			{
				this.jr_status |= 1;
				return;
			}
			this.jr_status &= 254;
		}
	}

	public JournaalRecord.DiscountPriority eDiscountPriority
	{
		get
		{
			return this.m_eDiscountPriority;
		}
		set
		{
			this.m_eDiscountPriority = value;
		}
	}

	public string sPLU
	{
		get
		{
			string text = JournaalRecord.encUnicode.GetString(Encoding.Convert(JournaalRecord.encMSS, JournaalRecord.encUnicode, this.jr_plu));
			return text.TrimEnd('\0');
		}
		set
		{
			// The setter hands jr_plu, jr_soort and jr_instore to BarCode.PLU2MSS by reference for
			// it to fill; the getter reads back only jr_plu.
			BarCode.PLU2MSS(value, ref this.jr_plu, ref this.jr_soort, ref this.jr_instore);
		}
	}

	public ushort nVerk
	{
		get
		{
			return this.jr_verk;
		}
		set
		{
			this.jr_verk = value;
		}
	}

	public string sOpm
	{
		get
		{
			string text = JournaalRecord.encUnicode.GetString(Encoding.Convert(JournaalRecord.encMSS, JournaalRecord.encUnicode, this.jr_opm));
			return text.TrimEnd('\0');
		}
		set
		{
			// Same fixed-width scheme as the other text fields: a cleared 15-byte array, with the
			// text cut to 15 bytes.
			this.jr_opm = new byte[15];
			int byteCount = JournaalRecord.encMSS.GetByteCount(value);
			if (byteCount > this.jr_opm.GetLength(0))
			{
				byteCount = this.jr_opm.GetLength(0);
			}
			JournaalRecord.encMSS.GetBytes(value, 0, byteCount, this.jr_opm, 0);
		}
	}

	public short nAantal
	{
		get
		{
			return this.jr_aantal;
		}
		set
		{
			this.jr_aantal = value;
		}
	}

	public decimal dAdv
	{
		get
		{
			// Stored in cents, so 12.34 is kept as 1234.
			return this.jr_adv / 100m;
		}
		set
		{
			// decimal.Round uses banker's rounding, so 0.125 becomes 12 cents and 0.135 becomes
			// 14; an amount beyond the int range makes the cast throw OverflowException.
			this.jr_adv = (int)decimal.Round(100m * value);
		}
	}

	public decimal dVrk
	{
		get
		{
			return this.jr_vrk / 100m;
		}
		set
		{
			// Same cents conversion and rounding as dAdv.
			this.jr_vrk = (int)decimal.Round(100m * value);
		}
	}

	public decimal dVrkEx
	{
		get
		{
			return this.jr_vrk_ex / 100m;
		}
		set
		{
			this.jr_vrk_ex = (int)decimal.Round(100m * value);
		}
	}

	public ushort nOzGrp
	{
		get
		{
			return this.jr_ozgrp;
		}
		set
		{
			this.jr_ozgrp = value;
		}
	}

	public byte nACode
	{
		get
		{
			return this.jr_acode;
		}
		set
		{
			this.jr_acode = value;
		}
	}

	public byte nBTW
	{
		get
		{
			return this.jr_btw;
		}
		set
		{
			this.jr_btw = value;
		}
	}

	public string sIdent
	{
		get
		{
			if (this.m_JournaalIdentificatie != null)
			{
				return this.m_JournaalIdentificatie.sIdent;
			}
			return string.Empty;
		}
		set
		{
			// An empty text drops the identification record; a null value throws
			// NullReferenceException here.
			if (value.Length == 0)
			{
				this.m_JournaalIdentificatie = null;
				return;
			}
			// A new nested record is made each time, so its status byte starts at zero.
			this.m_JournaalIdentificatie = new JournaalRecord.JournaalIdentificatie();
			this.m_JournaalIdentificatie.sIdent = value;
		}
	}

	public override void Write(BinaryWriter bw)
	{
		if (bw == null)
		{
			throw new System.ArgumentNullException();
		}
		bw.Write(this.nPrefix);
		bw.Write(this.jr_plu);
		bw.Write(this.jr_soort);
		bw.Write(this.jr_verk);
		bw.Write(this.jr_opm);
		// Zero pad byte after the 15-byte remark.
		bw.Write(new byte[1]);
		bw.Write(this.jr_aantal);
		bw.Write(this.jr_af_aant);
		bw.Write(this.jr_instore);
		bw.Write(this.jr_adv);
		bw.Write(this.jr_vrk);
		bw.Write(this.jr_vrk_ex);
		bw.Write(this.jr_ozgrp);
		bw.Write(this.jr_acode);
		bw.Write(this.jr_btw);
		bw.Write(this.jr_afw_fil);
		bw.Write(this.jr_etistat);
		bw.Write(this.jr_status);
		// Closing pad byte; the main record ends here at 61 bytes.
		bw.Write(new byte[1]);
		// The identification record goes right after, so a reader meets it as the next record in
		// the stream.
		if (this.m_JournaalIdentificatie != null)
		{
			this.m_JournaalIdentificatie.Write(bw);
		}
	}

	/// <summary>
	/// The type byte depends on both flags: normal 'V', on approval 'Z', return 'R', return on
	/// approval 'z'.
	/// </summary>
	public override byte nPrefix
	{
		get
		{
			if (!this.bIsReturn)
			{
				if (!this.bIsOnApproval)
				{
					return (byte)'V';
				}
				return (byte)'Z';
			}
			else
			{
				if (!this.bIsOnApproval)
				{
					return (byte)'R';
				}
				return (byte)'z';
			}
		}
	}
}
