// Stand-in for SQL Server: the TDS protocol (MS-TDS 7.4, no encryption) as Microsoft.Data.SqlClient speaks it.
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

sealed class TdsStream(Stream s)
{
	public int PacketSize = 4096;
	public byte LastStatus;

	/// <summary>Reads one message (all packets up to end-of-message); null when the client has gone.</summary>
	public (byte type, byte[] data)? Read()
	{
		var ms = new MemoryStream();
		var hdr = new byte[8];
		byte type = 0;
		bool first = true;
		while (true)
		{
			if (!Fill(hdr)) return null;
			if (first) { type = hdr[0]; LastStatus = hdr[1]; first = false; }
			var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(hdr.AsSpan(2)) - 8];
			if (!Fill(body)) return null;
			ms.Write(body);
			if ((hdr[1] & 1) != 0) return (type, ms.ToArray());
		}
	}

	bool Fill(byte[] b)
	{
		for (int n = 0; n < b.Length;) { int r = s.Read(b, n, b.Length - n); if (r <= 0) return false; n += r; }
		return true;
	}

	public void Write(byte type, byte[] data)
	{
		int max = PacketSize - 8, off = 0;
		byte id = 1;
		do
		{
			int n = Math.Min(max, data.Length - off);
			var p = new byte[n + 8];
			p[0] = type; p[1] = (byte)(off + n >= data.Length ? 1 : 0);
			BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)(n + 8));
			// The SPID in every packet header is always 1, whereas SQL Server puts the session's
			// own SPID there.
			p[5] = 1; p[6] = id++;
			Array.Copy(data, off, p, 8, n);
			s.Write(p);
			off += n;
		} while (off < data.Length);
		s.Flush();
	}
}

/// <summary>Builds the token stream of one response.</summary>
sealed class TokenWriter
{
	public readonly MemoryStream Ms = new();
	readonly BinaryWriter w;
	/// <summary>
	/// Every nvarchar column is sent with this one fixed collation, whereas SQL Server sends each
	/// column's own collation.
	/// </summary>
	public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
	public TokenWriter() { w = new BinaryWriter(Ms, Encoding.Unicode); }

	public void B(byte b) => w.Write(b);
	public void U16(int v) => w.Write((ushort)v);
	public void I32(int v) => w.Write(v);
	public void I64(long v) => w.Write(v);
	public void BVarChar(string t) { B((byte)t.Length); w.Write(Encoding.Unicode.GetBytes(t)); }
	public void UsVarChar(string t) { U16(t.Length); w.Write(Encoding.Unicode.GetBytes(t)); }

	public void EnvChange(byte type, string nv, string ov)
	{
		B(0xE3); U16(3 + 2 * (nv.Length + ov.Length)); B(type); BVarChar(nv); BVarChar(ov);
	}

	public void EnvChangeBytes(byte type, byte[] nv, byte[] ov)
	{
		B(0xE3); U16(3 + nv.Length + ov.Length); B(type); B((byte)nv.Length); w.Write(nv); B((byte)ov.Length); w.Write(ov);
	}

	public void LoginAck()
	{
		const string prog = "Microsoft SQL Server";
		B(0xAD); U16(1 + 4 + 1 + 2 * prog.Length + 4); B(1);
		w.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(prog); w.Write(new byte[] { 16, 0, 0x10, 0 });
	}

	public void Done(byte token, ushort status, ushort cmd, long count)
	{
		B(token); U16(status); U16(cmd); I64(count);
	}

	public void Error(int number, string msg, byte cls = 16)
	{
		var body = new TokenWriter();
		// State, server name, procedure and line number are fixed here, whereas SQL Server reports
		// the real state, procedure and line.
		body.I32(number); body.B(1); body.B(cls); body.UsVarChar(msg); body.BVarChar("sqlserver-standin"); body.BVarChar(""); body.I32(1);
		B(0xAA); U16((int)body.Ms.Length); w.Write(body.Ms.ToArray());
	}

	public void Raw(byte[] b) => w.Write(b);
	public byte[] ToArray() { w.Flush(); return Ms.ToArray(); }
}

/// <summary>Column types the stand-in sends: each .NET value is written in one of these TDS types.</summary>
enum Col { Int1, Int2, Int4, Int8, Bit, Float, DateTime, Decimal, Guid, NVarChar, VarBinary }

static class TdsValues
{
	public static void WriteColumn(TokenWriter t, Col c, string name, byte scale)
	{
		// Every column is flagged nullable whatever its source, whereas SQL Server reports each
		// column's real nullability.
		t.I32(0); t.U16(0x0001 | 0x0008);
		switch (c)
		{
			case Col.Int1: t.B(0x26); t.B(1); break;
			case Col.Int2: t.B(0x26); t.B(2); break;
			case Col.Int4: t.B(0x26); t.B(4); break;
			case Col.Int8: t.B(0x26); t.B(8); break;
			case Col.Bit: t.B(0x68); t.B(1); break;
			case Col.Float: t.B(0x6D); t.B(8); break;
			case Col.DateTime: t.B(0x6F); t.B(8); break;
			case Col.Decimal: t.B(0x6A); t.B(17); t.B(38); t.B(scale); break;
			case Col.Guid: t.B(0x24); t.B(16); break;
			case Col.NVarChar: t.B(0xE7); t.U16(0xFFFF); t.Raw(TokenWriter.Collation); break;
			case Col.VarBinary: t.B(0xA5); t.U16(0xFFFF); break;
		}
		t.BVarChar(name);
	}

	public static void WriteValue(TokenWriter t, Col c, object v, byte scale)
	{
		bool plp = c is Col.NVarChar or Col.VarBinary;
		if (v == null || v is DBNull)
		{
			if (plp) t.I64(-1); else t.B(0);
			return;
		}
		switch (c)
		{
			case Col.Int1: t.B(1); t.B(Convert.ToByte(v)); break;
			case Col.Int2: t.B(2); t.U16((ushort)Convert.ToInt16(v)); break;
			case Col.Int4: t.B(4); t.I32(Convert.ToInt32(v)); break;
			case Col.Int8: t.B(8); t.I64(Convert.ToInt64(v)); break;
			case Col.Bit: t.B(1); t.B((byte)(Convert.ToBoolean(v) ? 1 : 0)); break;
			case Col.Float: t.B(8); t.Raw(BitConverter.GetBytes(Convert.ToDouble(v))); break;
			case Col.DateTime:
				var d = v is DateTimeOffset dto ? dto.DateTime : v is DateOnly dd ? dd.ToDateTime(TimeOnly.MinValue) : Convert.ToDateTime(v);
				var days = (d.Date - new DateTime(1900, 1, 1)).Days;
				var ticks = (long)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
				if (ticks >= 300L * 86400) { days++; ticks = 0; }
				t.B(8); t.I32(days); t.I32((int)ticks); break;
			case Col.Decimal:
				var m = Convert.ToDecimal(v);
				var big = new BigInteger(Math.Round(Math.Abs(m) * Pow10(scale)));
				var bytes = new byte[16];
				big.TryWriteBytes(bytes, out _, isUnsigned: true);
				t.B(17); t.B((byte)(m < 0 ? 0 : 1)); t.Raw(bytes); break;
			case Col.Guid: t.B(16); t.Raw(((Guid)v).ToByteArray()); break;
			default:
				var data = v is byte[] b ? b : Encoding.Unicode.GetBytes(v is string s ? s : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
				t.I64(data.Length);
				if (data.Length > 0) { t.I32(data.Length); t.Raw(data); }
				t.I32(0); break;
		}
	}

	static decimal Pow10(int n) { decimal r = 1; while (n-- > 0) r *= 10; return r; }

	/// <summary>Reads one RPC parameter value given its TYPE_INFO; returns the value and the SQL type name.</summary>
	public static object ReadParam(BinaryReader r, out string typeName)
	{
		byte type = r.ReadByte();
		switch (type)
		{
			case 0x26: { int len = r.ReadByte(); typeName = len switch { 1 => "tinyint", 2 => "smallint", 8 => "bigint", _ => "int" }; int n = r.ReadByte();
				return n switch { 0 => null, 1 => r.ReadByte(), 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() }; }
			case 0x30: typeName = "tinyint"; return r.ReadByte();
			case 0x34: typeName = "smallint"; return r.ReadInt16();
			case 0x38: typeName = "int"; return r.ReadInt32();
			case 0x7F: typeName = "bigint"; return r.ReadInt64();
			case 0x32: typeName = "bit"; return r.ReadByte() != 0;
			case 0x68: { r.ReadByte(); typeName = "bit"; int n = r.ReadByte(); return n == 0 ? null : r.ReadByte() != 0; }
			case 0x6D: { r.ReadByte(); typeName = "float"; int n = r.ReadByte(); return n switch { 0 => null, 4 => (double)r.ReadSingle(), _ => r.ReadDouble() }; }
			case 0x6E: { r.ReadByte(); typeName = "money"; int n = r.ReadByte(); if (n == 0) return null;
				long mv = n == 4 ? r.ReadInt32() : ((long)r.ReadInt32() << 32) | r.ReadUInt32(); return mv / 10000m; }
			case 0x6F: { r.ReadByte(); typeName = "datetime"; int n = r.ReadByte(); if (n == 0) return null;
				if (n == 4) { int dd = r.ReadUInt16(); int mins = r.ReadUInt16(); return new DateTime(1900, 1, 1).AddDays(dd).AddMinutes(mins); }
				int days = r.ReadInt32(); uint ticks = r.ReadUInt32();
				return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0) / 10000) * 10000); }
			case 0x6A: case 0x6C: { r.ReadByte(); r.ReadByte(); int scale = r.ReadByte(); typeName = "decimal"; int n = r.ReadByte(); if (n == 0) return null;
				bool pos = r.ReadByte() == 1; var mag = new BigInteger(r.ReadBytes(n - 1), isUnsigned: true);
				var dv = (decimal)mag / Pow10(scale); return pos ? dv : -dv; }
			case 0x24: { r.ReadByte(); typeName = "uniqueidentifier"; int n = r.ReadByte(); return n == 0 ? null : new Guid(r.ReadBytes(16)); }
			case 0x28: { typeName = "date"; int n = r.ReadByte(); return n == 0 ? null : new DateTime(1, 1, 1).AddDays(ReadUInt(r, 3)); }
			case 0x29: case 0x2A: case 0x2B: {
				int scale = r.ReadByte(); int n = r.ReadByte(); typeName = type == 0x29 ? "time" : "datetime2";
				if (n == 0) return null;
				int tl = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
				long t = (long)ReadUInt(r, tl); for (int i = scale; i < 7; i++) t *= 10;
				if (type == 0x29) return new TimeSpan(t);
				var dt = new DateTime(1, 1, 1).AddDays(ReadUInt(r, 3)).AddTicks(t);
				if (type == 0x2B) dt = dt.AddMinutes(r.ReadInt16());
				return dt; }
			case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD: {
				bool chars = type is 0xE7 or 0xA7 or 0xEF or 0xAF; bool uni = type is 0xE7 or 0xEF;
				int max = r.ReadUInt16(); if (chars) r.ReadBytes(5);
				typeName = chars ? "nvarchar" : "varbinary";
				byte[] data;
				if (max == 0xFFFF) data = ReadPlp(r);
				else { int n = r.ReadUInt16(); data = n == 0xFFFF ? null : r.ReadBytes(n); }
				if (data == null) return null;
				return chars ? (uni ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data)) : data; }
			case 0x63: case 0x23: case 0x22: {
				r.ReadInt32(); if (type != 0x22) r.ReadBytes(5);
				typeName = type == 0x22 ? "varbinary" : "nvarchar";
				int n = r.ReadInt32(); if (n == -1) return null; var data = r.ReadBytes(n);
				return type == 0x63 ? Encoding.Unicode.GetString(data) : type == 0x23 ? Encoding.Latin1.GetString(data) : data; }
			default: throw new NotSupportedException($"parameter type 0x{type:X2}");
		}
	}

	static ulong ReadUInt(BinaryReader r, int n) { ulong v = 0; for (int i = 0; i < n; i++) v |= (ulong)r.ReadByte() << (8 * i); return v; }

	static byte[] ReadPlp(BinaryReader r)
	{
		ulong total = r.ReadUInt64();
		if (total == ulong.MaxValue) return null;
		var ms = new MemoryStream();
		for (int n; (n = r.ReadInt32()) != 0;) ms.Write(r.ReadBytes(n));
		return ms.ToArray();
	}
}
