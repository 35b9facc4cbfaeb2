namespace BrataDor.Core;

/// <summary>
/// Bağlantı ve veri hataları: mesajı kullanıcının ne yapacağını söyleyecek biçimde yazılır ve
/// tur özetine olduğu gibi geçer.
/// </summary>
public sealed class BaglantiHatasi(string mesaj) : Exception(mesaj);
