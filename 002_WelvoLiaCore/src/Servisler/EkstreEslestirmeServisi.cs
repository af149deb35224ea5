namespace WelvoLia.Core.Servisler;

/// <summary>Ekstre satırını belgeyle eşleştirmek için gerekli asgari alanlar (DB'den bağımsız).</summary>
public sealed record EkstreSatiri(DateOnly Tarih, string Aciklama, long TutarKurus);

/// <summary>Bir ekstre satırı için öneri + gerekçe.</summary>
public sealed record EslesmeOnerisi(EkstreSatiri Ekstre, int? HareketId, string Durum, string Gerekce);
