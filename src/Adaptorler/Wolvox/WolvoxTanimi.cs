/*
 * Describes the Wolvox program with fixed texts, a default server and yearly databases whose names
 * carry a four-digit year. Listing filters server database names by that name pattern, the year
 * lookup reuses the list, and Olustur builds the adaptor from the settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BrataDor.Core;

namespace BrataDor.Adaptorler.Wolvox;

public sealed class WolvoxTanimi : ProgramTanimi
{
    /// <summary>
    /// Groups are prefix, year and suffix, so WOLVOX8_001_2023_WOLVOX gives prefix WOLVOX8_001_ and
    /// year 2023.
    /// </summary>
    private static readonly Regex YilliVeritabani = new(@"^(WOLVOX\d+_\d{3}_)(\d{4})(_WOLVOX)$", RegexOptions.IgnoreCase);
    public override string Kimlik => "wolvox";
    public override string Ad => "AKINSOFT Wolvox 9";
    public override string KisaAd => "Wolvox";
    public override string Aciklama => "SQL Server üzerindeki Wolvox veritabanına bağlanır.";
    public override string VarsayilanSunucu => @".\AKINSOFT";
    public override string BaglantiAciklamasi => "Wolvox'un SQL Server bilgileri. Wolvox kurulumunda varsayılan sunucu .\\AKINSOFT'tur.";
    public override bool YillikVeritabani => true;
    /// <summary>
    /// Names from the WOLVOX% query that lack the full pattern are dropped.
    /// </summary>
    public override List<string> Veritabanlari(Ayarlar ayar) => SqlSunucu.Veritabanlari(ayar, "WOLVOX%").Where(ad => YilliVeritabani.IsMatch(ad)).ToList();
    public override string? YeniYilVeritabani(Ayarlar ayar)
    {
        var m = YilliVeritabani.Match(ayar.Veritabani);
        // A current database without the yearly pattern has no successor.
        if (!m.Success) return null;
        var yil = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        // This keeps only same-prefix names with a later year and takes the highest year, so from
        // 2023 with 2024 and 2025 present it returns the 2025 name.
        return Veritabanlari(ayar).Select(ad => YilliVeritabani.Match(ad))
            .Where(x => x.Groups[1].Value.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase) && int.Parse(x.Groups[2].Value) > yil)
            .OrderByDescending(x => int.Parse(x.Groups[2].Value)).FirstOrDefault()?.Value;
    }
    public override IMuhasebeAdaptoru Olustur(Ayarlar ayar) => new WolvoxAdaptoru(ayar);
}
