// Part of the SQL Server stand-in (see Program.cs): TDS tokens, RPC parameters and the NTLM challenge.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SqlServerStandIn
{
    public class TdsWriter
    {
        /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream ms = new MemoryStream();

        public byte[] ToArray()
        {
            return ms.ToArray();
        }

        public void Byte(byte b)
        {
            ms.WriteByte(b);
        }

        public void Bytes(byte[] ab)
        {
            ms.Write(ab, 0, ab.Length);
        }

        public void UShort(ushort u)
        {
            Bytes(BitConverter.GetBytes(u));
        }

        public void UShortBigEndian(ushort u)
        {
            Byte((byte)(u >> 8));
            Byte((byte)u);
        }

        public void Int(int i)
        {
            Bytes(BitConverter.GetBytes(i));
        }

        public void BVarChar(string s)
        {
            Byte((byte)s.Length);
            Bytes(Encoding.Unicode.GetBytes(s));
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Byte(0xE3);
            UShort((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void Done(byte token, ushort status, long rows)
        {
            Byte(token);
            UShort(status);
            UShort(0);
            Bytes(BitConverter.GetBytes(rows));
        }

        public void Error(string message)
        {
            const string server = "STANDIN";
            Byte(0xAA);
            UShort((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            Int(50000);
            Byte(1);
            Byte(16);
            UShort((ushort)message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            BVarChar(server);
            BVarChar("");
            Int(1);
        }

        /// <summary>COLMETADATA and ROW tokens; nothing for a statement without columns.</summary>
        public void Result(Result result)
        {
            if (result.Names == null)
            {
                return;
            }
            byte[] scales = new byte[result.Names.Length];
            foreach (object[] row in result.Rows)
            {
                for (int i = 0; i < row.Length; i++)
                {
                    if (row[i] is decimal)
                    {
                        // The scale is the largest one found among a column's decimal values,
                        // capped at 10. For example, values 1.5 and 2.25 give scale 2. SQL Server
                        // instead sends the column's declared scale.
                        scales[i] = Math.Max(scales[i], Math.Min((byte)10, (byte)((decimal.GetBits((decimal)row[i])[3] >> 16) & 0xFF)));
                    }
                }
            }
            Byte(0x81);
            UShort((ushort)result.Names.Length);
            for (int i = 0; i < result.Names.Length; i++)
            {
                Int(0);
                UShort(0x0001);
                TypeInfo(result.Types[i], scales[i]);
                BVarChar(result.Names[i]);
            }
            foreach (object[] row in result.Rows)
            {
                Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    Value(result.Types[i], scales[i], row[i]);
                }
            }
        }

        private static int IntSize(Type type)
        {
            return type == typeof(long) ? 8 : type == typeof(int) ? 4 : type == typeof(short) ? 2 : type == typeof(byte) ? 1 : 0;
        }

        private void TypeInfo(Type type, byte scale)
        {
            if (IntSize(type) > 0)
            {
                Bytes(new byte[] { 0x26, (byte)IntSize(type) });
            }
            else if (type == typeof(bool))
            {
                Bytes(new byte[] { 0x68, 1 });
            }
            else if (type == typeof(double) || type == typeof(float))
            {
                Bytes(new byte[] { 0x6D, 8 });
            }
            else if (type == typeof(decimal))
            {
                // Precision is always 38, whereas SQL Server sends the column's declared
                // precision.
                Bytes(new byte[] { 0x6A, 17, 38, scale });
            }
            else if (type == typeof(DateTime))
            {
                Bytes(new byte[] { 0x6F, 8 });
            }
            else
            {
                // Every column type not listed above goes out as nvarchar(max) in PLP form,
                // whatever length SQL Server would have declared for it.
                Byte(0xE7);
                UShort(0xFFFF);
                Bytes(Collation);
            }
        }

        private void Value(Type type, byte scale, object value)
        {
            int size = IntSize(type);
            if (size > 0 || type == typeof(bool) || type == typeof(double) || type == typeof(float) || type == typeof(decimal) || type == typeof(DateTime))
            {
                if (value == null)
                {
                    Byte(0);
                }
                else if (size > 0)
                {
                    Byte((byte)size);
                    byte[] ab = BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    ms.Write(ab, 0, size);
                }
                else if (type == typeof(bool))
                {
                    Bytes(new byte[] { 1, (byte)(Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 1 : 0) });
                }
                else if (type == typeof(decimal))
                {
                    decimal d = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    int[] bits = decimal.GetBits(decimal.Round(Math.Abs(d) * (decimal)Math.Pow(10, scale)));
                    Bytes(new byte[] { 17, (byte)(d < 0 ? 0 : 1) });
                    Int(bits[0]);
                    Int(bits[1]);
                    Int(bits[2]);
                    Int(0);
                }
                else if (type == typeof(DateTime))
                {
                    DateTime dt = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    Byte(8);
                    Int((dt.Date - new DateTime(1900, 1, 1)).Days);
                    Int((int)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3));
                }
                else
                {
                    Byte(8);
                    Bytes(BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                }
                return;
            }
            if (value == null)
            {
                Bytes(BitConverter.GetBytes(ulong.MaxValue));
                return;
            }
            // Byte arrays are sent as Base64 text in an nvarchar column, not as varbinary, so the
            // client reads them as strings.
            byte[] text = Encoding.Unicode.GetBytes(value is byte[] ? Convert.ToBase64String((byte[])value) : Convert.ToString(value, CultureInfo.InvariantCulture));
            Bytes(BitConverter.GetBytes((ulong)text.Length));
            if (text.Length > 0)
            {
                Int(text.Length);
                Bytes(text);
            }
            Int(0);
        }
    }

    /// <summary>Reads an RPC request's parameters.</summary>
    public class TdsReader
    {
        private readonly byte[] ab;
        private int at;

        public TdsReader(byte[] ab, int at)
        {
            this.ab = ab;
            this.at = at;
        }

        public bool AtEnd
        {
            get { return at >= ab.Length; }
        }

        public byte Byte()
        {
            return ab[at++];
        }

        public ushort UShort()
        {
            at += 2;
            return BitConverter.ToUInt16(ab, at - 2);
        }

        private byte[] Take(int count)
        {
            byte[] taken = new byte[count];
            Array.Copy(ab, at, taken, 0, count);
            at += count;
            return taken;
        }

        public string Chars(int count)
        {
            return Encoding.Unicode.GetString(Take(count * 2));
        }

        private byte[] Plp()
        {
            ulong length = BitConverter.ToUInt64(Take(8), 0);
            if (length == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream chunks = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(Take(4), 0)) > 0)
            {
                chunks.Write(Take(chunk), 0, chunk);
            }
            return chunks.ToArray();
        }

        /// <summary>A parameter's TYPE_INFO and value, as the value SQLite is given.</summary>
        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
            case 0x26:
            case 0x68:
            case 0x6D:
            case 0x6F:
            case 0x24:
                {
                    Byte();
                    byte length = Byte();
                    if (length == 0)
                    {
                        return null;
                    }
                    byte[] v = Take(length);
                    if (type == 0x6D)
                    {
                        return length == 4 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
                    }
                    if (type == 0x6F)
                    {
                        DateTime dt = length == 4
                            ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2))
                            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) / 0.3));
                        return dt.ToString(dt.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    }
                    if (type == 0x24)
                    {
                        return new Guid(v).ToString();
                    }
                    byte[] eight = new byte[8];
                    v.CopyTo(eight, 0);
                    return BitConverter.ToInt64(eight, 0);
                }
            case 0x6A:
            case 0x6C:
                {
                    Byte();
                    Byte();
                    byte scale = Byte();
                    byte length = Byte();
                    if (length == 0)
                    {
                        return null;
                    }
                    bool negative = Byte() == 0;
                    byte[] v = new byte[16];
                    Array.Copy(Take(length - 1), v, length - 1);
                    decimal d = new decimal(BitConverter.ToInt32(v, 0), BitConverter.ToInt32(v, 4), BitConverter.ToInt32(v, 8), negative, scale);
                    // A whole-number decimal reaches SQLite as a long. Any other decimal becomes a
                    // double, so digits beyond double precision are lost, unlike SQL Server's
                    // exact decimals.
                    return d == decimal.Truncate(d) ? (object)(long)d : (double)d;
                }
            case 0xE7:
            case 0xEF:
            case 0xA7:
            case 0xAF:
            case 0xA5:
            case 0xAD:
                {
                    ushort max = UShort();
                    if (type != 0xA5 && type != 0xAD)
                    {
                        Take(5);
                    }
                    byte[] v;
                    if (max == 0xFFFF)
                    {
                        v = Plp();
                    }
                    else
                    {
                        ushort length = UShort();
                        v = length == 0xFFFF ? null : Take(length);
                    }
                    if (v == null)
                    {
                        return null;
                    }
                    // Binary parameters are passed through as byte arrays. Nvarchar parameters are
                    // decoded as UTF-16, and the other character types as code page 1252.
                    return type == 0xA5 || type == 0xAD ? (object)v : (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(v);
                }
            case 0x63:
            case 0x23:
                {
                    at += 4 + 5;
                    int length = BitConverter.ToInt32(Take(4), 0);
                    return length < 0 ? null : (type == 0x63 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(Take(length));
                }
            default:
                throw new SqlError("Parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in");
            }
        }
    }

    /// <summary>
    /// Answers an NTLM NEGOTIATE (raw or inside SPNEGO) with a CHALLENGE. The AUTHENTICATE that
    /// follows is accepted as it is: the stand-in does not check credentials.
    /// </summary>
    public static class Ntlm
    {
        public static byte[] Challenge(byte[] negotiate)
        {
            int at = IndexOf(negotiate, Encoding.ASCII.GetBytes("NTLMSSP\0"));
            uint requested = at >= 0 && negotiate.Length >= at + 16 ? BitConverter.ToUInt32(negotiate, at + 12) : 0x1u;
            uint flags = (requested & 0xE2088035u) | 0x00810201u;
            byte[] target = Encoding.Unicode.GetBytes("STANDIN");
            MemoryStream info = new MemoryStream();
            AvPair(info, 2, "STANDIN");
            AvPair(info, 1, "SQLSERVER");
            AvPair(info, 4, "standin.local");
            AvPair(info, 3, "sqlserver.standin.local");
            info.Write(new byte[4], 0, 4);
            byte[] targetInfo = info.ToArray();

            TdsWriter w = new TdsWriter();
            w.Bytes(Encoding.ASCII.GetBytes("NTLMSSP\0"));
            w.Int(2);
            w.UShort((ushort)target.Length);
            w.UShort((ushort)target.Length);
            w.Int(56);
            w.Int((int)flags);
            byte[] serverChallenge = new byte[8];
            RandomNumberGenerator.Create().GetBytes(serverChallenge);
            w.Bytes(serverChallenge);
            w.Bytes(new byte[8]);
            w.UShort((ushort)targetInfo.Length);
            w.UShort((ushort)targetInfo.Length);
            w.Int(56 + target.Length);
            w.Bytes(new byte[] { 6, 1, 0xB1, 0x1D, 0, 0, 0, 0x0F });
            w.Bytes(target);
            w.Bytes(targetInfo);
            byte[] challenge = w.ToArray();
            if (at == 0)
            {
                return challenge;
            }
            // SPNEGO NegTokenResp: accept-incomplete, mechanism NTLMSSP, the challenge as response token.
            byte[] ntlmOid = { 0x06, 0x0A, 0x2B, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0A };
            return Der(0xA1, Der(0x30, Concat(Der(0xA0, new byte[] { 0x0A, 0x01, 0x01 }), Der(0xA1, ntlmOid), Der(0xA2, Der(0x04, challenge)))));
        }

        private static void AvPair(MemoryStream ms, ushort id, string value)
        {
            byte[] v = Encoding.Unicode.GetBytes(value);
            ms.Write(BitConverter.GetBytes(id), 0, 2);
            ms.Write(BitConverter.GetBytes((ushort)v.Length), 0, 2);
            ms.Write(v, 0, v.Length);
        }

        private static byte[] Der(byte tag, byte[] content)
        {
            List<byte> der = new List<byte> { tag };
            if (content.Length < 0x80)
            {
                der.Add((byte)content.Length);
            }
            else if (content.Length < 0x100)
            {
                der.AddRange(new byte[] { 0x81, (byte)content.Length });
            }
            else
            {
                der.AddRange(new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length });
            }
            der.AddRange(content);
            return der.ToArray();
        }

        private static byte[] Concat(params byte[][] parts)
        {
            List<byte> all = new List<byte>();
            foreach (byte[] part in parts)
            {
                all.AddRange(part);
            }
            return all.ToArray();
        }

        private static int IndexOf(byte[] haystack, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= haystack.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j])
                {
                    j++;
                }
                if (j == needle.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
