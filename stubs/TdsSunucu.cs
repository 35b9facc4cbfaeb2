// STAND-IN for SQL Server's network side: speaks TDS 7.4 ([MS-TDS]) on a loopback TCP port so that
// Microsoft.Data.SqlClient can connect as it would to a real server. No encryption (PRELOGIN answers
// ENCRYPT_NOT_SUP), SQL logins only: one user name and password given from a setting. Supported:
// PRELOGIN, LOGIN7 (errors 18456 for a wrong login, 4060 for an unknown database), SQL batches,
// RPC sp_executesql with parameters of the common types (int, bigint, smallint, tinyint, bit,
// decimal, float, datetime, datetime2, uniqueidentifier, nvarchar incl. max, varbinary incl. max),
// result sets, transactions through transaction manager requests, reset of pooled connections and
// attention. Every query runs through SqlMotoru (one Oturum per client connection).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace Sahte;

/// <summary>SQL Server yerine geçen TDS sunucusu: 127.0.0.1 üzerinde dinler, sorguları SqlMotoru'na yürütür.</summary>
public sealed class TdsSunucu : IDisposable
{
    private readonly SqlMotoru _motor;
    private readonly string _kullanici, _sifre;
    private readonly TcpListener _dinleyici;
    private readonly ConcurrentDictionary<TcpClient, byte> _istemciler = new();
    private long _islemNo;

    public int Port { get; }

    public TdsSunucu(SqlMotoru motor, string kullanici, string sifre, int port = 0)
    {
        (_motor, _kullanici, _sifre) = (motor, kullanici, sifre);
        _dinleyici = new TcpListener(IPAddress.Loopback, port);
        _dinleyici.Start();
        Port = ((IPEndPoint)_dinleyici.LocalEndpoint).Port;
        _ = Task.Run(Dinle);
    }

    private async Task Dinle()
    {
        while (true)
        {
            TcpClient istemci;
            try { istemci = await _dinleyici.AcceptTcpClientAsync(); }
            catch { return; }
            istemci.NoDelay = true;
            _istemciler[istemci] = 0;
            _ = Task.Factory.StartNew(() =>
            {
                try { new Baglanti(this, istemci.GetStream()).Calis(); }
                catch { /* bozuk istemci yalnız kendi bağlantısını kapatır */ }
                finally { _istemciler.TryRemove(istemci, out _); istemci.Dispose(); }
            }, TaskCreationOptions.LongRunning);
        }
    }

    public void Dispose()
    {
        _dinleyici.Stop();
        foreach (var istemci in _istemciler.Keys) istemci.Dispose();
    }

    /// <summary>Bir istemci bağlantısı: paketleri okur, jetonları yazar.</summary>
    private sealed class Baglanti(TdsSunucu sunucu, NetworkStream akis)
    {
        /// <summary>
        /// This one collation is reported at login and for every nvarchar column, whatever the
        /// database, whereas SQL Server reports each database's and each column's own collation.
        /// </summary>
        private static readonly byte[] Harmanlama = [0x09, 0x04, 0xD0, 0x00, 0x34]; // Latin1_General_CI_AS
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private const string SunucuAdi = "SAHTE";
        private readonly BinaryWriter Y = new(new MemoryStream());
        private Oturum? _oturum;
        private int _paket = 4096;
        private byte[] _islem = [];

        private MemoryStream Ms => (MemoryStream)Y.BaseStream;

        public void Calis()
        {
            try
            {
                while (Oku() is { } m)
                {
                    if (m.Tip == 0x12) Y.Write(OncedenYaniti);
                    else if (m.Tip == 0x10) { if (!Giris(m.Veri)) return; }
                    else if (_oturum == null) return;
                    else
                    {
                        // On a reset of a pooled connection, this stub only rolls back an open
                        // transaction and keeps the rest of the session as it was. SQL Server also
                        // resets other session state, such as temporary tables and SET options.
                        if ((m.Durum & 0x08) != 0 && _oturum.IslemVar) _oturum.GeriAl();
                        switch (m.Tip)
                        {
                            case 0x01:
                                var p = Basliklar(m.Veri);
                                var sql = Encoding.Unicode.GetString(m.Veri, p, m.Veri.Length - p);
                                Yanit(() => _oturum.Calistir(sql), false);
                                break;
                            case 0x03: Yanit(() => Rpc(m.Veri), true); break;
                            case 0x0E: Islem(m.Veri); break;
                            case 0x06: Done(0xFD, 0x20, 0, 0); break;
                            // Message types that SQL Server handles beyond these, such as bulk
                            // load, are refused here with error 50000.
                            default: Hata(50000, 16, $"Unsupported TDS message type {m.Tip}."); Done(0xFD, 2, 0, 0); break;
                        }
                    }
                    Gonder();
                }
            }
            finally { _oturum?.Dispose(); }
        }

        // ---- paketler ----

        private (byte Tip, byte Durum, byte[] Veri)? Oku()
        {
            using var veri = new MemoryStream();
            byte tip = 0, durum = 0;
            var baslik = new byte[8];
            for (var ilk = true; ; ilk = false)
            {
                if (akis.ReadAtLeast(baslik, 8, false) < 8) return null;
                if (ilk) (tip, durum) = (baslik[0], baslik[1]);
                var govde = new byte[(baslik[2] << 8 | baslik[3]) - 8];
                if (akis.ReadAtLeast(govde, govde.Length, false) < govde.Length) return null;
                veri.Write(govde);
                if ((baslik[1] & 0x01) != 0) return (tip, durum, veri.ToArray());
            }
        }

        /// <summary>Biriken jetonları anlaşılan boyda paketlere bölüp gönderir (tip 4, son pakette EOM).</summary>
        private void Gonder()
        {
            if (Ms.Length == 0) return;
            var veri = Ms.ToArray();
            Ms.SetLength(0);
            var yuk = _paket - 8;
            var cikti = new MemoryStream();
            for (int i = 0, no = 1; ; i += yuk, no++)
            {
                var n = Math.Min(yuk, veri.Length - i);
                var son = i + n >= veri.Length;
                cikti.Write([0x04, (byte)(son ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)no, 0]);
                cikti.Write(veri, i, n);
                if (son) break;
            }
            akis.Write(cikti.GetBuffer(), 0, (int)cikti.Length);
        }

        /// <summary>ALL_HEADERS'ın boyu (yoksa 0).</summary>
        private static int Basliklar(byte[] v) => v.Length >= 4 && BitConverter.ToInt32(v, 0) is var n && n >= 4 && n <= v.Length ? n : 0;

        // ---- oturum açma ----

        /// <summary>PRELOGIN yanıtı: VERSION 16.0.2000, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT "", THREADID boş, MARS kapalı.</summary>
        private static readonly byte[] OncedenYaniti =
            [0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 16, 0, 0x07, 0xD0, 0, 0, 0x02, 0, 0];

        private bool Giris(byte[] v)
        {
            string Alan(int o) => Encoding.Unicode.GetString(v, BitConverter.ToUInt16(v, o), BitConverter.ToUInt16(v, o + 2) * 2);
            var kullanici = Alan(40);
            // Parola: her bayt 0xA5 ile XOR, sonra yarım baytları yer değiştirir.
            var sifre = Encoding.Unicode.GetString(v.Skip(BitConverter.ToUInt16(v, 44)).Take(BitConverter.ToUInt16(v, 46) * 2)
                .Select(b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4)).ToArray());
            var veritabani = Alan(68) is { Length: > 0 } d ? d : "master";
            var istenen = BitConverter.ToInt32(v, 8);
            if (!string.Equals(kullanici, sunucu._kullanici, StringComparison.OrdinalIgnoreCase) || sifre != sunucu._sifre)
                return GirisHatasi(18456, 14, $"Login failed for user '{kullanici}'.");
            if (!sunucu._motor.Var(veritabani))
                return GirisHatasi(4060, 11, $"Cannot open database \"{veritabani}\" requested by the login. The login failed.");
            try { _oturum = sunucu._motor.Ac(veritabani); }
            catch (SqlHatasi e) { return GirisHatasi(e.Numara, 11, e.Message); }

            var paket = istenen == 0 ? 4096 : Math.Clamp(istenen, 512, 32767);
            EnvChange(1, BVarChar(_oturum.Veritabani), BVarChar("master"));
            EnvChange(7, [5, .. Harmanlama], [0]);
            EnvChange(4, BVarChar(paket.ToString(Inv)), BVarChar("4096"));
            // LOGINACK: arayüz 1 (SQL), TDS 7.4, program adı, sürüm 16.0.2000.
            Uzunluklu(0xAD, () => { Y.Write([1, 0x74, 0x00, 0x00, 0x04]); Y.Write(BVarChar("Microsoft SQL Server")); Y.Write([16, 0, 0x07, 0xD0]); });
            // A client that asks for feature extensions gets an acknowledgement listing no
            // features, so none is turned on, unlike SQL Server, which acknowledges the ones it
            // supports.
            if ((v[27] & 0x10) != 0) Y.Write([0xAE, 0xFF]);
            Done(0xFD, 0, 0, 0);
            Gonder();
            _paket = paket;
            return true;
        }

        private bool GirisHatasi(int no, byte sinif, string mesaj)
        {
            Hata(no, sinif, mesaj);
            Done(0xFD, 2, 0, 0);
            Gonder();
            return false;
        }

        // ---- istekler ----

        /// <summary>Sonuçları jeton olarak yazar; yordam içindeyse DONEINPROC, RETURNSTATUS ve DONEPROC ile.</summary>
        private void Yanit(Func<List<Sonuc>> calistir, bool yordam)
        {
            try
            {
                var sonuclar = calistir();
                for (var i = 0; i < sonuclar.Count; i++)
                {
                    var s = sonuclar[i];
                    var durum = (ushort)(yordam || i < sonuclar.Count - 1 ? 0x01 : 0);
                    if (s.Kolonlar != null)
                    {
                        // Motor uzunluk sınırı koymaz: bildirilen boya sığmayan metin kolonu max olarak gider.
                        var tipler = s.Kolonlar.Select((k, n) => Cozumle(k.Tip) is var t && t.Tur == 's' && s.Satirlar.Any(r => r[n] is string x && x.Length > t.Boy) ? ('S', 0) : t).ToList();
                        Y.Write((byte)0x81);
                        Y.Write((ushort)s.Kolonlar.Count);
                        for (var k = 0; k < tipler.Count; k++)
                        {
                            // Every column is announced as nullable with user type 0, whatever the
                            // engine knows of it, while SQL Server sends each column's own
                            // nullability.
                            Y.Write(0); Y.Write((ushort)0x0001); // UserType, bayraklar: boş geçilebilir
                            TipYaz(tipler[k]);
                            Y.Write(BVarChar(s.Kolonlar[k].Ad));
                        }
                        foreach (var satir in s.Satirlar)
                        {
                            Y.Write((byte)0xD1);
                            for (var k = 0; k < tipler.Count; k++) DegerYaz(tipler[k], satir[k]);
                        }
                        Done(yordam ? (byte)0xFF : (byte)0xFD, (ushort)(durum | 0x10), 0xC1, s.Satirlar.Count);
                    }
                    else Done(yordam ? (byte)0xFF : (byte)0xFD, (ushort)(durum | (s.Etkilenen >= 0 ? 0x10 : 0)), 0xC3, Math.Max(0, s.Etkilenen));
                }
                if (yordam) { Y.Write((byte)0x79); Y.Write(0); Done(0xFE, 0, 0xE0, 0); } // RETURNSTATUS 0, DONEPROC
                else if (sonuclar.Count == 0) Done(0xFD, 0, 0, 0);
            }
            catch (Exception e) { HataYanit(e, yordam ? (byte)0xFE : (byte)0xFD); }
        }

        /// <summary>sp_executesql: ilk parametre ifade, ikincisi bildirimler, gerisi adlı değerler.</summary>
        private List<Sonuc> Rpc(byte[] v)
        {
            var p = Basliklar(v);
            var adBoyu = BitConverter.ToUInt16(v, p);
            p += 2;
            string ad;
            if (adBoyu == 0xFFFF) { ad = BitConverter.ToUInt16(v, p) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(v, p); p += 2; }
            else { ad = Encoding.Unicode.GetString(v, p, adBoyu * 2); p += adBoyu * 2; }
            // Only sp_executesql runs here. Any other procedure name, or any procedure id other
            // than 10, ends in error 2812, although SQL Server also runs its other built-in and
            // user procedures.
            if (!ad.Replace("[", "").Replace("]", "").Split('.')[^1].Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new SqlHatasi(2812, $"Could not find stored procedure '{ad}'.");
            p += 2;
            var parametreler = new List<(string Ad, object? Deger)>();
            while (p < v.Length && v[p] != 0xFF)
            {
                var boy = v[p++];
                var pad = Encoding.Unicode.GetString(v, p, boy * 2);
                p += boy * 2 + 1;
                parametreler.Add((pad, ParametreOku(v, ref p)));
            }
            if (parametreler.Count == 0 || parametreler[0].Deger is not string ifade)
                throw new SqlHatasi(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
            var sozluk = parametreler.Skip(2).ToDictionary(x => x.Ad.StartsWith('@') ? x.Ad : "@" + x.Ad, x => x.Deger);
            return _oturum!.Calistir(ifade, sozluk);
        }

        /// <summary>TYPE_INFO ve değeri okur; .NET değeri ya da null döner.</summary>
        private static object? ParametreOku(byte[] v, ref int p)
        {
            var tip = v[p++];
            switch (tip)
            {
                case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD:
                    var enCok = BitConverter.ToUInt16(v, p);
                    p += tip is 0xA5 or 0xAD ? 2 : 7;
                    byte[]? baytlar;
                    if (enCok == 0xFFFF)
                    {
                        var toplam = BitConverter.ToUInt64(v, p);
                        p += 8;
                        if (toplam == ulong.MaxValue) baytlar = null;
                        else
                        {
                            using var parca = new MemoryStream();
                            for (int n; (n = BitConverter.ToInt32(v, p)) != 0; p += n) { p += 4; parca.Write(v, p, n); }
                            p += 4;
                            baytlar = parca.ToArray();
                        }
                    }
                    else
                    {
                        var n = BitConverter.ToUInt16(v, p);
                        p += 2;
                        baytlar = n == 0xFFFF ? null : v[p..(p += n)];
                    }
                    return baytlar == null ? null
                        : tip is 0xA5 or 0xAD ? baytlar
                        : tip is 0xE7 or 0xEF ? Encoding.Unicode.GetString(baytlar) : Encoding.Latin1.GetString(baytlar);
                case 0x6A or 0x6C:
                    {
                        var olcek = v[p + 2];
                        var n = v[p += 3];
                        p += 1 + n;
                        if (n == 0) return null;
                        var m = new BigInteger(v.AsSpan(p - n + 1, n - 1), isUnsigned: true);
                        var isaret = v[p - n] == 0;
                        if (olcek <= 28 && m.GetBitLength() <= 96)
                        {
                            var b = new byte[12];
                            m.TryWriteBytes(b, out _, isUnsigned: true);
                            return new decimal(BitConverter.ToInt32(b, 0), BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8), isaret, olcek);
                        }
                        return (decimal)((isaret ? -1 : 1) * (double)m / Math.Pow(10, olcek));
                    }
                case 0x2A:
                    {
                        var olcek = v[p++];
                        var n = v[p++];
                        p += n;
                        if (n == 0) return null;
                        var zaman = 0L;
                        for (var i = n - 4; i >= 0; i--) zaman = zaman << 8 | v[p - n + i];
                        var gun = v[p - 3] | v[p - 2] << 8 | v[p - 1] << 16;
                        return new DateTime(gun * TimeSpan.TicksPerDay + zaman * (long)Math.Pow(10, 7 - olcek));
                    }
                case 0x26 or 0x68 or 0x6D or 0x6F or 0x24:
                    {
                        var n = v[++p];
                        p += 1 + n;
                        var s = v.AsSpan(p - n, n);
                        return n == 0 ? null : tip switch
                        {
                            0x26 => n switch { 1 => s[0], 2 => BitConverter.ToInt16(s), 4 => BitConverter.ToInt32(s), _ => (object)BitConverter.ToInt64(s) },
                            0x68 => s[0] != 0,
                            0x6D => n == 4 ? (double)BitConverter.ToSingle(s) : BitConverter.ToDouble(s),
                            0x6F => n == 4
                                ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(s)).AddMinutes(BitConverter.ToUInt16(s[2..]))
                                : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(s)).AddMilliseconds((int)(BitConverter.ToUInt32(s[4..]) / 0.3 + 0.5)),
                            _ => new Guid(s),
                        };
                    }
                default:
                    // Types such as date, time, datetimeoffset and money end in error 8016 here,
                    // while SQL Server accepts them as RPC parameters.
                    throw new SqlHatasi(8016, $"The incoming RPC has an unsupported parameter type 0x{tip:X2}.");
            }
        }

        /// <summary>İşlem yöneticisi isteği: başlat (5), onayla (7), geri al (8).</summary>
        private void Islem(byte[] v)
        {
            try
            {
                var tur = BitConverter.ToUInt16(v, Basliklar(v));
                var eski = _islem;
                switch (tur)
                {
                    case 5:
                        _oturum!.Baslat();
                        _islem = BitConverter.GetBytes(Interlocked.Increment(ref sunucu._islemNo));
                        EnvChange(8, [8, .. _islem], [0]);
                        break;
                    case 7 or 8:
                        if (tur == 7) _oturum!.Onayla(); else _oturum!.GeriAl();
                        _islem = [];
                        EnvChange((byte)(tur + 2), [0], [(byte)eski.Length, .. eski]);
                        break;
                    default: throw new SqlHatasi(50000, $"Unsupported transaction manager request {tur}.");
                }
                Done(0xFD, 0, 0, 0);
            }
            catch (Exception e) { HataYanit(e, 0xFD); }
        }

        // ---- sonuç tipleri ----

        /// <summary>Kolon tipi: tür harfi ve boyu (i: tamsayı, b: bit, f: float, d: decimal ölçeği, t: datetime, g: guid, s/S: nvarchar n/max, B: varbinary max).</summary>
        private static (char Tur, int Boy) Cozumle(string tip) => tip.ToLowerInvariant() switch
        {
            "int" => ('i', 4), "smallint" => ('i', 2), "tinyint" => ('i', 1), "bigint" => ('i', 8),
            "bit" => ('b', 1), "float" => ('f', 8), "datetime" => ('t', 8), "uniqueidentifier" => ('g', 16), "varbinary(max)" => ('B', 0),
            var t when t.StartsWith("decimal(") => ('d', int.Parse(t[(t.IndexOf(',') + 1)..^1], Inv)),
            var t when t.StartsWith("nvarchar(") && int.TryParse(t[9..^1], Inv, out var n) && n <= 4000 => ('s', n),
            _ => ('S', 0),
        };

        private void TipYaz((char Tur, int Boy) t)
        {
            switch (t.Tur)
            {
                case 'i': Y.Write([0x26, (byte)t.Boy]); break;
                case 'b': Y.Write([0x68, 1]); break;
                case 'f': Y.Write([0x6D, 8]); break;
                case 't': Y.Write([0x6F, 8]); break;
                case 'g': Y.Write([0x24, 16]); break;
                case 'd': Y.Write([0x6A, 17, 38, (byte)t.Boy]); break;
                case 'B': Y.Write([0xA5, 0xFF, 0xFF]); break;
                default:
                    Y.Write((byte)0xE7);
                    Y.Write((ushort)(t.Tur == 's' ? Math.Max(2, t.Boy * 2) : 0xFFFF));
                    Y.Write(Harmanlama);
                    break;
            }
        }

        private void DegerYaz((char Tur, int Boy) t, object? d)
        {
            if (d == null)
            {
                if (t.Tur is 'S' or 'B') Y.Write(ulong.MaxValue);
                else if (t.Tur == 's') Y.Write((ushort)0xFFFF);
                else Y.Write((byte)0);
                return;
            }
            switch (t.Tur)
            {
                case 'i': Y.Write((byte)t.Boy); Y.Write(BitConverter.GetBytes(Convert.ToInt64(d, Inv)), 0, t.Boy); break;
                case 'b': Y.Write([1, (byte)(Convert.ToBoolean(d, Inv) ? 1 : 0)]); break;
                case 'f': Y.Write((byte)8); Y.Write(Convert.ToDouble(d, Inv)); break;
                case 'g': Y.Write((byte)16); Y.Write((d is Guid g ? g : Guid.Parse(d.ToString()!)).ToByteArray()); break;
                case 't':
                    var z = Convert.ToDateTime(d, Inv);
                    var gun = (z.Date - new DateTime(1900, 1, 1)).Days;
                    var tik = (int)(z.TimeOfDay.Ticks / (double)TimeSpan.TicksPerMillisecond * 0.3 + 0.5);
                    if (tik >= 25_920_000) (gun, tik) = (gun + 1, 0);
                    Y.Write((byte)8); Y.Write(gun); Y.Write(tik);
                    break;
                case 'd':
                    var o = Math.Round(Convert.ToDecimal(d, Inv), Math.Min(t.Boy, 28), MidpointRounding.AwayFromZero);
                    var bit = decimal.GetBits(o);
                    var m = (new BigInteger((uint)bit[2]) << 64 | new BigInteger((uint)bit[1]) << 32 | (uint)bit[0]) * BigInteger.Pow(10, t.Boy - (bit[3] >> 16 & 0xFF));
                    var b = new byte[16];
                    m.TryWriteBytes(b, out _, isUnsigned: true);
                    Y.Write([17, (byte)(o < 0 ? 0 : 1)]); Y.Write(b);
                    break;
                default:
                    var veri = d as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(d, Inv)!);
                    if (t.Tur == 's') { Y.Write((ushort)veri.Length); Y.Write(veri); break; }
                    // PLP: SqlClient okurken parça verisinin paket sınırını aşmamasını bekler (SQL Server'ın yaptığı gibi).
                    Y.Write((ulong)veri.Length);
                    for (int i = 0, yuk = _paket - 8, n; i < veri.Length; i += n)
                    {
                        n = Math.Min(veri.Length - i, yuk - (int)((Ms.Position + 4) % yuk));
                        Y.Write(n);
                        Y.Write(veri, i, n);
                    }
                    Y.Write(0);
                    break;
            }
        }

        // ---- jetonlar ----

        private static byte[] BVarChar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

        /// <summary>Jeton, USHORT boy, içerik; boy içerik yazıldıktan sonra doldurulur.</summary>
        private void Uzunluklu(byte jeton, Action icerik)
        {
            Y.Write(jeton);
            var yer = Ms.Position;
            Y.Write((ushort)0);
            icerik();
            var son = Ms.Position;
            Ms.Position = yer;
            Y.Write((ushort)(son - yer - 2));
            Ms.Position = son;
        }

        private void EnvChange(byte tur, byte[] yeni, byte[] eski) => Uzunluklu(0xE3, () => { Y.Write(tur); Y.Write(yeni); Y.Write(eski); });

        private void Hata(int no, byte sinif, string mesaj) => Uzunluklu(0xAA, () =>
        {
            Y.Write(no); Y.Write([1, sinif]); // durum 1, sınıf
            Y.Write((ushort)mesaj.Length); Y.Write(Encoding.Unicode.GetBytes(mesaj));
            Y.Write(BVarChar(SunucuAdi)); Y.Write((byte)0); Y.Write(1); // yordam adı boş, satır 1
        });

        /// <summary>Yarım kalan yanıt atılır; yerine ERROR ve DONE_ERROR'lı bitiş jetonu gider.</summary>
        private void HataYanit(Exception e, byte jeton)
        {
            Ms.SetLength(0);
            Hata(e is SqlHatasi h ? h.Numara : 50000, 16, e.Message);
            Done(jeton, 2, 0, 0);
        }

        private void Done(byte jeton, ushort durum, ushort komut, long sayi) { Y.Write(jeton); Y.Write(durum); Y.Write(komut); Y.Write(sayi); }
    }
}
