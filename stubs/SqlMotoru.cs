// STAND-IN for SQL Server's query engine, used by the SQL Server stand-in (TdsSunucu) and the Mikro
// Desktop API stand-in (MikroApi). Each database is one SQLite file (Microsoft.Data.Sqlite) in a
// folder, made from a schema script in Sema/. The T-SQL that BrataDor sends is translated to
// SQLite, and no more: TOP n, N'…', [names], dbo. prefixes, fn_VergiYuzde, ISNULL, lock hints,
// '+' joining strings, DATEDIFF/DATEPART, (VALUES …) v(p), sys.tables/columns/databases, OBJECT_ID
// (three-part names too), QUOTENAME, IF cond statement, batches, parameters and transactions.
// Text columns compare case-insensitively, as under SQL Server's usual collation.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Sahte;

/// <summary>Bir SQL hatası; Numara SQL Server'ın hata numarası.</summary>
public sealed class SqlHatasi(int numara, string mesaj) : Exception(mesaj)
{
    public int Numara { get; } = numara;
}

/// <param name="Tip">T-SQL tip adı: int, bigint, bit, decimal(p,s), float, datetime, uniqueidentifier, nvarchar(n|max), varbinary(max).</param>
public sealed record Kolon(string Ad, string Tip);

/// <summary>Bir ifadenin sonucu: sorguysa kolonlar ve satırlar, değilse etkilenen satır sayısı.</summary>
public sealed record Sonuc(List<Kolon>? Kolonlar, List<object?[]> Satirlar, int Etkilenen);

public sealed class SqlMotoru
{
    public string Klasor { get; }

    public SqlMotoru(string klasor)
    {
        Klasor = Path.GetFullPath(klasor);
        Directory.CreateDirectory(Klasor);
    }

    /// <summary>Veritabanı dosyası (adı büyük/küçük harf ayırmadan); yoksa null.</summary>
    public string? Dosya(string ad) => Directory.GetFiles(Klasor, "*.db")
        .FirstOrDefault(d => string.Equals(Path.GetFileNameWithoutExtension(d), ad, StringComparison.OrdinalIgnoreCase));

    public bool Var(string ad) => ad.Equals("master", StringComparison.OrdinalIgnoreCase) || Dosya(ad) != null;

    public List<string> Veritabanlari() => Directory.GetFiles(Klasor, "*.db")
        .Select(d => Path.GetFileNameWithoutExtension(d)).Order(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Sema/{sema}.sql betiğinden yeni bir veritabanı; varsa dokunulmaz.</summary>
    public void Olustur(string ad, string sema)
    {
        if (Var(ad)) return;
        var betik = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sema", sema + ".sql"));
        // Metin kolonları SQL Server'daki gibi büyük/küçük harf ayırmadan karşılaştırılır.
        betik = Regex.Replace(betik, @"(?im)((?:^|,|\()\s*\w+\s+(?:n?(?:var)?char\s*\((?:\d+|max)\)|n?text|uniqueidentifier))(?=\s*(?:,|\)|$|NOT|NULL|DEFAULT))",
            "$1 COLLATE NOCASE");
        // The NOCASE collation added above folds only ASCII letters, so non-ASCII letters such as
        // Turkish ones still compare case-sensitively, unlike SQL Server's case-insensitive
        // collations.
        using var bag = new SqliteConnection($"Data Source={Path.Combine(Klasor, ad + ".db")};Pooling=False");
        bag.Open();
        using var cmd = bag.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL;" + betik;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Bir veritabanına oturum; veritabanı yoksa 4060.</summary>
    public Oturum Ac(string ad)
    {
        if (ad.Equals("master", StringComparison.OrdinalIgnoreCase))
            return new Oturum(this, "master", "Data Source=:memory:");
        var dosya = Dosya(ad) ?? throw new SqlHatasi(4060, $"Cannot open database \"{ad}\" requested by the login. The login failed.");
        return new Oturum(this, Path.GetFileNameWithoutExtension(dosya), $"Data Source={dosya};Pooling=False;Default Timeout=30");
    }

    /// <summary>Başka bir veritabanındaki tablo ya da görünüm (üç parçalı OBJECT_ID için).</summary>
    internal string? NesneBul(string veritabani, string ad)
    {
        var dosya = Dosya(veritabani);
        if (dosya == null) return null;
        using var bag = new SqliteConnection($"Data Source={dosya};Mode=ReadOnly;Pooling=False");
        bag.Open();
        using var cmd = bag.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type IN ('table','view') AND name = @a COLLATE NOCASE";
        cmd.Parameters.AddWithValue("@a", ad);
        return cmd.ExecuteScalar() as string;
    }
}

/// <summary>Bir bağlantının oturumu: kendi SQLite bağlantısı ve açık işlemi.</summary>
public sealed class Oturum : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Çağrı biçiminde yazılan veritabanı işlevleri.</summary>
    private static readonly Dictionary<string, string> Islevler = new(StringComparer.OrdinalIgnoreCase)
    {
        ["fn_VergiYuzde"] = "(SELECT vrg_yuzde FROM VERGI_YUZDELERI WHERE vrg_no = ({0}))",
    };

    private static readonly HashSet<string> Deyimler = new(StringComparer.OrdinalIgnoreCase)
        { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "SET", "EXEC", "EXECUTE" };

    private static readonly HashSet<string> KilitIpuclari = new(StringComparer.OrdinalIgnoreCase)
        { "UPDLOCK", "HOLDLOCK", "NOLOCK", "ROWLOCK", "READPAST", "TABLOCK", "TABLOCKX", "XLOCK", "PAGLOCK", "SERIALIZABLE" };

    private readonly SqlMotoru _motor;
    private readonly SqliteConnection _bag;
    private SqliteTransaction? _islem;
    private HashSet<string> _nesneler = new(StringComparer.OrdinalIgnoreCase);

    public string Veritabani { get; }

    public bool IslemVar => _islem != null;

    internal Oturum(SqlMotoru motor, string veritabani, string baglantiMetni)
    {
        _motor = motor;
        Veritabani = veritabani;
        _bag = new SqliteConnection(baglantiMetni);
        _bag.Open();
        _bag.CreateFunction("OBJECT_ID", (string? ad) => ad == null ? null : NesneKimligi(ad));
        _bag.CreateFunction("QUOTENAME", (string? ad) => ad == null ? null : "[" + ad.Replace("]", "]]") + "]");
        _bag.CreateFunction("DATEDIFF", (string birim, string? a, string? b) => a == null || b == null ? (long?)null : TarihFarki(birim, Tarih(a), Tarih(b)));
        _bag.CreateFunction("DATEPART", (string birim, string? a) => a == null ? (long?)null : TarihParcasi(birim, Tarih(a)));
        _bag.CreateFunction("tip_no", (string tip) => TipNo(tip));
        _bag.CreateFunction("tip_boy", (string tip) => TipBoyu(tip));
        using var cmd = _bag.CreateCommand();
        // Unlike SQL Server, object_id in these views is the table's name rather than an integer,
        // and is_computed and is_identity are always 0.
        cmd.CommandText = """
            CREATE TEMP VIEW sys_tables AS SELECT name, name AS object_id FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%';
            CREATE TEMP VIEW sys_columns AS SELECT m.name AS object_id, p.name AS name, p.cid + 1 AS column_id,
                tip_no(p.type) AS system_type_id, tip_boy(p.type) AS max_length, 0 AS is_computed, 0 AS is_identity, 1 - p."notnull" AS is_nullable
                FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite%';
            """;
        cmd.ExecuteNonQuery();
    }

    public void Baslat() => _islem ??= _bag.BeginTransaction();

    /// <summary>
    /// Without an open transaction, Onayla and GeriAl do nothing, where SQL Server's COMMIT and
    /// ROLLBACK raise an error; a second Baslat also does not nest as BEGIN TRAN does, so one
    /// Onayla ends everything.
    /// </summary>
    public void Onayla()
    {
        _islem?.Commit();
        _islem?.Dispose();
        _islem = null;
    }

    public void GeriAl()
    {
        _islem?.Rollback();
        _islem?.Dispose();
        _islem = null;
    }

    /// <summary>Bir T-SQL yığınını çalıştırır; her ifadenin sonucu sırayla döner.</summary>
    public List<Sonuc> Calistir(string sql, IReadOnlyDictionary<string, object?>? parametreler = null)
    {
        var sonuclar = new List<Sonuc>();
        foreach (var ifade in Bol(Jetonla(sql)))
            IfadeCalistir(ifade, parametreler, sonuclar);
        return sonuclar;
    }

    private void IfadeCalistir(List<string> ifade, IReadOnlyDictionary<string, object?>? parametreler, List<Sonuc> sonuclar)
    {
        if (ifade.Count == 0) return;
        if (ifade[0].Equals("IF", StringComparison.OrdinalIgnoreCase))
        {
            var govde = Ara(ifade, 1, j => Deyimler.Contains(j));
            if (govde < 0) throw new SqlHatasi(156, "Incorrect syntax near 'IF'.");
            var kosul = Yurut(["SELECT", " ", "CASE", " ", "WHEN", " ", .. ifade[1..govde], " ", "THEN", " ", "1", " ", "ELSE", " ", "0", " ", "END"], parametreler);
            if (Convert.ToInt64(kosul.Satirlar[0][0], Inv) == 1)
                IfadeCalistir(ifade[govde..], parametreler, sonuclar);
            return;
        }
        sonuclar.Add(Yurut(ifade, parametreler));
    }

    private Sonuc Yurut(List<string> ifade, IReadOnlyDictionary<string, object?>? parametreler)
    {
        var metin = Cevir(ifade);
        _nesneler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var liste = _bag.CreateCommand())
        {
            liste.Transaction = _islem;
            liste.CommandText = "SELECT name FROM sqlite_master WHERE type IN ('table','view')";
            using var r = liste.ExecuteReader();
            while (r.Read()) _nesneler.Add(r.GetString(0));
        }

        using var cmd = _bag.CreateCommand();
        cmd.Transaction = _islem;
        cmd.CommandText = metin;
        foreach (var (ad, deger) in parametreler ?? new Dictionary<string, object?>())
            cmd.Parameters.AddWithValue(ad.StartsWith('@') ? ad : "@" + ad, Bagla(deger));
        try
        {
            using var r = cmd.ExecuteReader();
            if (r.FieldCount == 0)
                return new Sonuc(null, [], r.RecordsAffected);
            var bildirilen = new string[r.FieldCount];
            var satirlar = new List<object?[]>();
            while (r.Read())
            {
                var satir = new object?[r.FieldCount];
                for (var i = 0; i < r.FieldCount; i++)
                {
                    satir[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                    bildirilen[i] ??= r.GetDataTypeName(i);
                }
                satirlar.Add(satir);
            }
            var kolonlar = new List<Kolon>();
            for (var i = 0; i < r.FieldCount; i++)
            {
                var tip = Tip(bildirilen[i] ?? "", satirlar.Select(s => s[i]));
                kolonlar.Add(new Kolon(r.GetName(i), tip));
                foreach (var s in satirlar) s[i] = Donustur(s[i], tip);
            }
            return new Sonuc(kolonlar, satirlar, satirlar.Count);
        }
        catch (SqliteException e)
        {
            // Only missing tables and columns get SQL Server's numbers 208 and 207; every UNIQUE
            // failure becomes 2627 (SQL Server gives 2601 for a unique index), and any other
            // SQLite error becomes 50000 with SQLite's own message.
            var m = Regex.Match(e.Message, @"no such (table|column): ([\w.]+)");
            throw m.Success
                ? m.Groups[1].Value == "table"
                    ? new SqlHatasi(208, $"Invalid object name '{m.Groups[2].Value}'.")
                    : new SqlHatasi(207, $"Invalid column name '{m.Groups[2].Value}'.")
                : new SqlHatasi(e.Message.Contains("UNIQUE") ? 2627 : 50000, e.Message);
        }
    }

    // ---- T-SQL → SQLite ----

    private static readonly Regex JetonDeseni = new(
        @"\s+|--[^\n]*|/\*.*?\*/|N?'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|""[^""]*""|@@?\w+|[A-Za-z_#][\w#$]*|\d+(?:\.\d+)?(?:[eE][+-]?\d+)?|<>|!=|<=|>=|\|\||.",
        RegexOptions.Singleline);

    private static List<string> Jetonla(string sql)
    {
        var jetonlar = new List<string>();
        foreach (Match m in JetonDeseni.Matches(sql))
        {
            var j = m.Value;
            if (j.StartsWith("--") || j.StartsWith("/*")) j = " ";
            else if (char.IsWhiteSpace(j[0])) j = " ";
            else if (j.StartsWith("N'")) j = j[1..];
            else if (j.StartsWith('[')) j = "\"" + j[1..^1].Replace("]]", "]").Replace("\"", "\"\"") + "\"";
            jetonlar.Add(j);
        }
        return jetonlar;
    }

    /// <summary>Yığını en dış düzeydeki ';' işaretlerinden ifadelere böler; baştaki ve sondaki boşluklar atılır.</summary>
    private static List<List<string>> Bol(List<string> jetonlar)
    {
        var ifadeler = new List<List<string>> { new() };
        var derinlik = 0;
        foreach (var j in jetonlar)
        {
            if (j == "(") derinlik++;
            if (j == ")") derinlik--;
            if (j == ";" && derinlik == 0) ifadeler.Add([]);
            else if (j != " " || ifadeler[^1].Count > 0) ifadeler[^1].Add(j);
        }
        foreach (var i in ifadeler)
            while (i.Count > 0 && i[^1] == " ") i.RemoveAt(i.Count - 1);
        return ifadeler.Where(i => i.Count > 0).ToList();
    }

    /// <summary>İlk düzeyde koşula uyan jetonun yeri; yoksa -1.</summary>
    private static int Ara(List<string> j, int bas, Func<string, bool> kosul)
    {
        var derinlik = 0;
        for (var i = bas; i < j.Count; i++)
        {
            if (j[i] == "(") derinlik++;
            else if (j[i] == ")") derinlik--;
            else if (derinlik == 0 && kosul(j[i])) return i;
        }
        return -1;
    }

    /// <summary>Açılan parantezin kapandığı yer.</summary>
    private static int Kapanis(List<string> j, int acilis)
    {
        var derinlik = 0;
        for (var i = acilis; i < j.Count; i++)
        {
            if (j[i] == "(") derinlik++;
            else if (j[i] == ")" && --derinlik == 0) return i;
        }
        throw new SqlHatasi(102, "Incorrect syntax: unclosed '('.");
    }

    private static int Sonraki(List<string> j, int i)
    {
        for (i++; i < j.Count && j[i] == " "; i++) { }
        return i;
    }

    private static int Onceki(List<string> j, int i)
    {
        for (i--; i >= 0 && j[i] == " "; i--) { }
        return i;
    }

    private static bool Es(List<string> j, int i, string s) => i >= 0 && i < j.Count && j[i].Equals(s, StringComparison.OrdinalIgnoreCase);

    private string Cevir(List<string> girdi)
    {
        var j = new List<string>(girdi);
        for (var i = 0; i < j.Count; i++)
        {
            var s = Sonraki(j, i);
            // Only TOP followed by a numeric literal is rewritten; TOP (n), TOP @n and TOP …
            // PERCENT, which SQL Server accepts, pass through untranslated.
            if (Es(j, i, "TOP") && s < j.Count && char.IsDigit(j[s][0]))
            {
                // TOP n → ifadenin (ya da alt sorgunun) sonunda LIMIT n.
                var n = j[s];
                var derinlik = 0;
                var son = s + 1;
                for (; son < j.Count; son++)
                {
                    if (j[son] == "(") derinlik++;
                    else if (j[son] == ")" && --derinlik < 0) break;
                    else if (derinlik == 0 && Es(j, son, "UNION")) break;
                }
                j.Insert(son, " LIMIT " + n + " ");
                j.RemoveRange(i, s - i + 1);
                i--;
            }
            else if (j[i] == "(" && Es(j, s, "VALUES"))
            {
                // (VALUES (1),(2)) v(p) → (SELECT column1 AS p FROM (VALUES (1),(2))) v
                var kapanis = Kapanis(j, i);
                var takma = Sonraki(j, kapanis);
                var acilis = Sonraki(j, takma);
                if (acilis >= j.Count || j[acilis] != "(") continue;
                var kolonlar = string.Concat(j[(acilis + 1)..Kapanis(j, acilis)]).Split(',').Select(k => k.Trim()).ToList();
                var secim = string.Join(", ", kolonlar.Select((k, n) => $"column{n + 1} AS {k}"));
                var yeni = new List<string> { "(", $"SELECT {secim} FROM ", "(" };
                yeni.AddRange(j[(s)..kapanis]);
                yeni.AddRange([")", ")", " ", j[takma], " "]);
                j.RemoveRange(i, Kapanis(j, acilis) - i + 1);
                j.InsertRange(i, yeni);
                i += yeni.Count - 1;
            }
        }

        var sb = new StringBuilder();
        for (var i = 0; i < j.Count; i++)
        {
            var t = j[i];
            var s = Sonraki(j, i);
            if ((Es(j, i, "dbo") || Es(j, i, "\"dbo\"")) && Es(j, s, "."))
            {
                i = s;
            }
            else if (Es(j, i, "sys") && Es(j, s, "."))
            {
                var ad = j[Sonraki(j, s)];
                sb.Append(ad.Equals("databases", StringComparison.OrdinalIgnoreCase) ? Veritabanlari() : "sys_" + ad);
                i = Sonraki(j, s);
            }
            else if (Es(j, i, "ISNULL")) sb.Append("IFNULL");
            else if (Es(j, i, "WITH") && Es(j, s, "(") && KilitIpuclari.Contains(j[Sonraki(j, s)]))
            {
                i = Kapanis(j, s);
            }
            else if ((Es(j, i, "DATEDIFF") || Es(j, i, "DATEPART")) && Es(j, s, "("))
            {
                var birim = Sonraki(j, s);
                sb.Append(t).Append("('").Append(j[birim]).Append('\'');
                i = birim;
            }
            else if (Islevler.TryGetValue(t, out var kalip) && Es(j, s, "("))
            {
                var kapanis = Kapanis(j, s);
                sb.Append(string.Format(Inv, kalip, Cevir(j[(s + 1)..kapanis])));
                i = kapanis;
            }
            else if (t == "+" && (j[Math.Max(0, Onceki(j, i))].StartsWith('\'') || (s < j.Count && j[s].StartsWith('\''))))
            {
                // '+' becomes concatenation only beside a string literal; two text columns joined
                // with '+' stay an arithmetic '+' in SQLite, whereas SQL Server concatenates them
                // by their type.
                sb.Append("||");
            }
            else sb.Append(t);
        }
        return sb.ToString();
    }

    /// <summary>sys.databases: master ve klasördeki veritabanları (hepsi çevrim içi).</summary>
    private string Veritabanlari()
    {
        // SQL Server also lists tempdb, model and msdb with IDs 2 to 4; here only master appears,
        // and the other IDs start at 5 in name order rather than creation order.
        var satirlar = new List<string> { "SELECT 'master' AS name, 1 AS database_id, 0 AS state" };
        satirlar.AddRange(_motor.Veritabanlari().Select((ad, i) => $"SELECT '{ad.Replace("'", "''")}', {i + 5}, 0"));
        return "(" + string.Join(" UNION ALL ", satirlar) + ")";
    }

    private string? NesneKimligi(string ad)
    {
        var parcalar = Regex.Matches(ad, @"\[(?:[^\]]|\]\])*\]|[^.]+").Select(m => m.Value.StartsWith('[') ? m.Value[1..^1].Replace("]]", "]") : m.Value).ToList();
        if (parcalar.Count == 0) return null;
        var tablo = parcalar[^1];
        if (parcalar.Count == 3 && !parcalar[0].Equals(Veritabani, StringComparison.OrdinalIgnoreCase))
            return _motor.NesneBul(parcalar[0], tablo);
        return _nesneler.TryGetValue(tablo, out var gercek) ? gercek : null;
    }

    // ---- tarihler ----

    private static DateTime Tarih(string s) => DateTime.TryParseExact(s, ["yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd"],
        Inv, DateTimeStyles.None, out var t) ? t : DateTime.Parse(s, Inv);

    /// <summary>
    /// Units that SQL Server accepts, such as quarter, week, dayofyear and weekday, raise error 155
    /// here, both in DATEDIFF and in DATEPART.
    /// </summary>
    private static long TarihFarki(string birim, DateTime a, DateTime b) => birim.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => b.Year - a.Year,
        "month" or "mm" or "m" => (b.Year - a.Year) * 12 + b.Month - a.Month,
        "day" or "dd" or "d" => (long)(b.Date - a.Date).TotalDays,
        "hour" or "hh" => b.Ticks / TimeSpan.TicksPerHour - a.Ticks / TimeSpan.TicksPerHour,
        "minute" or "mi" or "n" => b.Ticks / TimeSpan.TicksPerMinute - a.Ticks / TimeSpan.TicksPerMinute,
        "second" or "ss" or "s" => b.Ticks / TimeSpan.TicksPerSecond - a.Ticks / TimeSpan.TicksPerSecond,
        "millisecond" or "ms" => b.Ticks / TimeSpan.TicksPerMillisecond - a.Ticks / TimeSpan.TicksPerMillisecond,
        _ => throw new SqlHatasi(155, $"'{birim}' is not a recognized datediff option."),
    };

    private static long TarihParcasi(string birim, DateTime t) => birim.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => t.Year,
        "month" or "mm" or "m" => t.Month,
        "day" or "dd" or "d" => t.Day,
        "hour" or "hh" => t.Hour,
        "minute" or "mi" or "n" => t.Minute,
        "second" or "ss" or "s" => t.Second,
        "millisecond" or "ms" => t.Millisecond,
        _ => throw new SqlHatasi(155, $"'{birim}' is not a recognized datepart option."),
    };

    // ---- tipler ----

    private static string TipKoku(string tip) => Regex.Match(tip.ToLowerInvariant(), @"^[a-z]+").Value;

    private static long TipNo(string tip) => TipKoku(tip) switch
    {
        "nvarchar" => 231, "nchar" => 239, "ntext" => 99, "varchar" => 167, "char" => 175, "text" => 35,
        "int" => 56, "smallint" => 52, "tinyint" => 48, "bigint" => 127, "bit" => 104, "decimal" => 106, "numeric" => 108,
        "float" => 62, "real" => 59, "money" => 60, "datetime" => 61, "smalldatetime" => 58, "date" => 40,
        "uniqueidentifier" => 36, "varbinary" => 165, "timestamp" => 189, _ => 231,
    };

    private static long TipBoyu(string tip)
    {
        var boy = Regex.Match(tip, @"\((\d+|max)\)", RegexOptions.IgnoreCase);
        return TipKoku(tip) switch
        {
            "nvarchar" or "nchar" => boy.Success && char.IsDigit(boy.Groups[1].Value[0]) ? 2 * long.Parse(boy.Groups[1].Value, Inv) : -1,
            "varchar" or "char" or "varbinary" => boy.Success && char.IsDigit(boy.Groups[1].Value[0]) ? long.Parse(boy.Groups[1].Value, Inv) : -1,
            "ntext" or "text" => 16,
            "int" or "real" => 4, "smallint" => 2, "tinyint" or "bit" => 1, "uniqueidentifier" => 16,
            "decimal" or "numeric" => 17,
            _ => 8,
        };
    }

    /// <summary>Sonuç kolonunun T-SQL tipi: bildirilen tip, yoksa değerlerden.</summary>
    private static string Tip(string bildirilen, IEnumerable<object?> degerler)
    {
        var kok = TipKoku(bildirilen);
        if (bildirilen is not ("" or "INTEGER" or "REAL" or "TEXT" or "BLOB"))
        {
            // Declared types come back coarser than SQL Server reports them: char and varchar as
            // nvarchar, date and smalldatetime as datetime, real as float, and every decimal,
            // numeric or money as decimal(38, scale).
            return kok switch
            {
                "nvarchar" or "nchar" or "varchar" or "char" => Regex.IsMatch(bildirilen, @"\(\d+\)") && TipBoyu(bildirilen) <= 8000
                    ? "nvarchar(" + Math.Max(1, TipBoyu(bildirilen) / (kok.StartsWith('n') ? 2 : 1)) + ")" : "nvarchar(max)",
                "ntext" or "text" => "nvarchar(max)",
                "int" or "smallint" or "tinyint" or "bigint" or "bit" or "float" or "datetime" or "uniqueidentifier" => kok,
                "real" => "float",
                "smalldatetime" or "date" => "datetime",
                "decimal" or "numeric" or "money" => Regex.Match(bildirilen, @"\(\s*\d+\s*,\s*(\d+)\s*\)") is { Success: true } m
                    ? $"decimal(38,{m.Groups[1].Value})" : "decimal(38,4)",
                "varbinary" => "varbinary(max)",
                _ => "nvarchar(max)",
            };
        }
        var dolu = degerler.Where(d => d != null).ToList();
        // For computed columns SQL Server gives int for an integer expression and for SELECT NULL;
        // here integers become bigint and an all-null column nvarchar(1).
        if (dolu.Count == 0) return "nvarchar(1)";
        if (dolu.All(d => d is long)) return "bigint";
        if (dolu.All(d => d is long or double)) return "float";
        if (dolu.All(d => d is byte[])) return "varbinary(max)";
        return dolu.Any(d => Convert.ToString(d, Inv)!.Length > 4000) ? "nvarchar(max)" : "nvarchar(4000)";
    }

    private static object? Donustur(object? v, string tip)
    {
        if (v == null) return null;
        try
        {
            // Decimal values pass through SQLite as double, both when bound and when read back, so
            // digits beyond double precision are lost, unlike SQL Server's exact decimal.
            return TipKoku(tip) switch
            {
                "int" => Convert.ToInt32(v, Inv),
                "smallint" => Convert.ToInt16(v, Inv),
                "tinyint" => Convert.ToByte(v, Inv),
                "bigint" => Convert.ToInt64(v, Inv),
                "bit" => Convert.ToInt64(v, Inv) != 0,
                "float" => Convert.ToDouble(v, Inv),
                "decimal" => v is double d ? (decimal)d : Convert.ToDecimal(v, Inv),
                "datetime" => v is string s ? Tarih(s) : DateTime.FromOADate(Convert.ToDouble(v, Inv)),
                "uniqueidentifier" => Guid.TryParse(Convert.ToString(v, Inv), out var g) ? g : null,
                "varbinary" => v as byte[],
                _ => Convert.ToString(v, Inv),
            };
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw new SqlHatasi(245, $"Conversion failed when converting the value '{v}' to data type {tip}.");
        }
    }

    /// <summary>Parametre değeri SQLite'a: tarih metin, Guid büyük harfli metin, decimal sayı.</summary>
    private static object Bagla(object? v) => v switch
    {
        null or DBNull => DBNull.Value,
        Guid g => g.ToString("D").ToUpperInvariant(),
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
        bool b => b ? 1L : 0L,
        decimal d => (double)d,
        _ => v,
    };

    public void Dispose()
    {
        _islem?.Dispose();
        _bag.Dispose();
    }
}
