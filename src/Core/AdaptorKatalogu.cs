/*
 * Maps the program identifier stored in settings to a registered definition, which then builds the
 * adapter.
 */
using BrataDor.Adaptorler.Mikro;
using BrataDor.Adaptorler.Wolvox;

namespace BrataDor.Core;

/// <summary>Desteklenen muhasebe programları; ilk sıradaki sihirbazın varsayılanı.</summary>
public static class AdaptorKatalogu
{
    public static readonly IReadOnlyList<ProgramTanimi> Programlar = [new WolvoxTanimi(), new MikroTanimi()];

    /// <summary>
    /// An unknown identifier throws with a message asking the user to reselect.
    /// </summary>
    public static ProgramTanimi Bul(string kimlik) =>
        Programlar.FirstOrDefault(p => p.Kimlik == kimlik)
        ?? throw new BaglantiHatasi($"Bilinmeyen muhasebe programı: '{kimlik}'. BrataDor penceresinden programı yeniden seçin.");

    public static IMuhasebeAdaptoru Olustur(Ayarlar ayar) => Bul(ayar.Program).Olustur(ayar);
}
