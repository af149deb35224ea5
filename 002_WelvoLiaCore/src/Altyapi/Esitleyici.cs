/*
 * Keeps a local EF Core database in step with a shared ledger on a sync server. On the send side,
 * Yakala picks out changed syncable entities before SaveChanges and Kaydedildi turns them into
 * encrypted JSON changes after it. Each change carries HMAC keys for its unique indexes, a scope
 * tag and the revision it was based on. IslemSonu then sends these at once or writes them to the
 * `_esitle_kuyruk` table. On the receive side, Cek and ArkaplanAsync read ledger rows after the
 * stored Seq cursor and apply only rows newer than the revision stored in `_esitle_rev`; failures
 * are logged in `_esitle_cakisma`. State lives in the database through EsDurumAl/EsDurumYaz
 * (epoch, seq, unknown tables, permission version, id lease), plus the in-memory `_bekleyen` and
 * `_onar` sets. Kur or Katil must set an epoch first, because change capture does nothing while
 * Kurulu is false.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using WelvoLia.Core.Guvenlik;
using WelvoLia.Core.Ortak;
using WelvoLia.Core.Veri;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace WelvoLia.Core.Altyapi;

/// <summary>
/// Çok kullanıcılı eşitlemenin istemci tarafı: değişikliklerin yakalanması, şifrelenip ortak deftere gönderilmesi,
/// çevrimdışı kuyruk, arka plan eşitleme, başka bilgisayarlardan gelen değişikliklerin uygulanması, yetki temizliği,
/// çakışma kaydı ve ilk kurulum. Bu cihaza özel ayarlar eşitlenmez.
/// UI bağımlılığı yok: durumlar olaylarla bildirilir.
/// </summary>
public sealed class Esitleyici
{
    /// <summary>
    /// Shared serializer settings for payloads, extra fields, queue rows and index values. Enums
    /// are written as names, and relaxed escaping leaves non-ASCII text unescaped, so the same
    /// value always serializes to the same string.
    /// </summary>
    static readonly JsonSerializerOptions Js = new()
    {
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>Defterde olmayan yerel tablolar — eşitleme kapsamı dışında.</summary>
    static readonly HashSet<string> YerelTablolar = new() { nameof(Bildirim) };

    /// <summary>
    /// Context whose sync tables and state rows this class reads and writes; all sync SQL goes
    /// through its Es* helpers.
    /// </summary>
    readonly FirmaDb _db;
    readonly IEsitlemeSunucu _s;
    /// <summary>
    /// Raw data key: the HMAC key for unique-index keys, and also sent base64 with the first packet
    /// in Kur.
    /// </summary>
    readonly byte[] _anahtar;
    readonly AlanSifreleme _sif;
    /// <summary>
    /// Changes gathered since the last IslemSonu, at most one per (table, Id) pair; Kaydedildi
    /// merges repeats into the existing entry.
    /// </summary>
    readonly List<EsDegisiklik> _bekleyen = new();
    /// <summary>Gelen veride eksik alanı olan (tablo, Id) kayıtlar; yerel hâlleriyle yeniden gönderilir.</summary>
    readonly HashSet<(string T, int Id)> _onar = new();
    /// <summary>
    /// Static, so the type map built from the first context's model is reused by every later
    /// instance, including the temporary one in Katil.
    /// </summary>
    static Dictionary<string, IEntityType>? _tipler;
    /// <summary>
    /// Set during a background pass; while it is set, IslemSonu queues instead of sending and a
    /// second background pass returns at once.
    /// </summary>
    bool _mesgul;

    /// <summary>Oturumdaki kullanıcının merkez kimliği (yetki temizliğinde kullanılır).</summary>
    public string MerkezKullanici { get; set; } = "";

    /// <summary>Cihaz kimliğinin ilk dört karakteri (büyük harf).</summary>
    public string CihazKisa { get; }

    /// <summary>
    /// Otomatik sends on each save; Manuel runs the background pass only when called with elle;
    /// Yerel also turns off SayacAl, Onar and KapsamEtiketle.
    /// </summary>
    public EsitlemeModu Mod { get; set; } = EsitlemeModu.Otomatik;

    /// <summary>Son sunucu denemesi başarılı mı.</summary>
    public bool Cevrimici { get; private set; } = true;

    /// <summary>Başka bilgisayarlardan gelen değişiklikler uygulanırken true.</summary>
    public bool Uyguluyor { get; private set; }

    /// <summary>Sunucu gönderimi kural hatasıyla reddettiyse true; kuyruk boşalınca kalkar.</summary>
    public bool SaltOkunur { get; private set; }

    /// <summary>
    /// Set after a successful direct send, a completed pull or setup.
    /// </summary>
    public DateTime? SonEsitleme { get; private set; }

    /// <summary>
    /// Message of the last failure; cleared by a successful send or pull.
    /// </summary>
    public string SonHata { get; private set; } = "";

    /// <summary>Yabancı değişiklikler uygulanınca (belleği yenile).</summary>
    public event Action<int>? Degisti;
    /// <summary>Çakışma ve uyarı iletileri; okunmamış çakışmalar <see cref="CakismaSayisi"/> ile sayılır.</summary>
    public event Action<string>? Uyari;

    /// <summary>
    /// Needs a context whose model includes the synced entity types, since the static type map is
    /// built from it on first use.
    /// </summary>
    public Esitleyici(FirmaDb db, IEsitlemeSunucu sunucu, byte[] veriAnahtari, string cihazId)
    {
        _db = db; _s = sunucu; _anahtar = veriAnahtari;
        _sif = new AlanSifreleme(veriAnahtari);
        // Pads or cuts the device id to four characters, e.g. "ab12cd" gives "AB12" and "x7" gives
        // "X700".
        CihazKisa = (cihazId.Length >= 4 ? cihazId[..4] : cihazId.PadRight(4, '0')).ToUpperInvariant();
        // Creates the sync tables on the database before any of them is read below.
        db.EsitlemeTablolari();
        // If a table name recorded earlier as unknown is now a known type, the cursor goes back to
        // 0 so its skipped rows are fetched again, and the list is emptied.
        if (_db.EsDurumAl("bilinmeyen").Split(',', StringSplitOptions.RemoveEmptyEntries).Any(Tipler.ContainsKey))
        { Seq = 0; _db.EsDurumYaz("bilinmeyen", ""); }
    }

    public string Epoch => _db.EsDurumAl("epoch");
    /// <summary>
    /// Ledger cursor stored as text; a missing or unparsable value counts as 0, which means reading
    /// from the start.
    /// </summary>
    long Seq { get => long.TryParse(_db.EsDurumAl("seq"), out var v) ? v : 0; set => _db.EsDurumYaz("seq", value.ToString()); }
    /// <summary>
    /// An empty epoch means no shared ledger is set up, and capture, counters and background work
    /// are skipped.
    /// </summary>
    public bool Kurulu => Epoch != "";
    /// <summary>
    /// Counts queued packets, not the individual changes inside them.
    /// </summary>
    public int KuyrukSayisi => Convert.ToInt32(_db.EsSkaler("SELECT COUNT(*) FROM _esitle_kuyruk") ?? 0);
    public int CakismaSayisi => Convert.ToInt32(_db.EsSkaler("SELECT COUNT(*) FROM _esitle_cakisma WHERE okundu=0") ?? 0);

    /// <summary>
    /// Keyed by the short CLR type name, which is also the table name used in changes, revisions
    /// and extra fields.
    /// </summary>
    Dictionary<string, IEntityType> Tipler => _tipler ??= _db.Model.GetEntityTypes()
        .Where(e => !YerelTablolar.Contains(e.ClrType.Name)).ToDictionary(e => e.ClrType.Name);

    /// <summary>
    /// Settings whose keys start with these prefixes belong to this device and are never captured,
    /// e.g. "yerel:x" is local while "firma" is synced.
    /// </summary>
    public static bool YerelAyar(string anahtar) => anahtar.StartsWith("sema_surum", StringComparison.Ordinal)
        || anahtar.StartsWith("sayac", StringComparison.Ordinal)
        || anahtar.StartsWith("yerel:", StringComparison.Ordinal);

    // ---------- Yakalama (FirmaDb.SaveChanges içinden) ----------

    bool Esitlenir(object varlik) => Tipler.ContainsKey(varlik.GetType().Name)
        && (varlik is not Ayar ay || !YerelAyar(ay.Anahtar));

    /// <summary>
    /// Builds a name-to-value map from every mapped property that has a CLR property, so shadow
    /// properties are left out. It then encrypts the JSON.
    /// </summary>
    string Sifrele(IEntityType et, object o)
    {
        var d = new Dictionary<string, object?>();
        // Values are raw CLR values; Js turns enums into names.
        foreach (var p in et.GetProperties()) if (p.PropertyInfo is { } pi) d[p.Name] = pi.GetValue(o);
        // Ek alanlar: daha yeni bir sürümden gelip bu sürümde bilinmeyen alanlar JSON'da kalır; bu sürümdeki özellik kümesindeki
        // anahtarların ÜZERİNE YAZILMAZ — daha yeni bir sürümün kaydı eski sürümde düzenlenince yeni alanlar düşmez.
        if ((et.FindProperty("Id")?.PropertyInfo?.GetValue(o)) is int id && EkOku(et.ClrType.Name, id) is { } ek)
            foreach (var (k, jv) in ek) d.TryAdd(k, jv);
        // The result is what is stored in a change's Veri and decrypted again by SatirUygula and
        // CakismaYaz.
        return _sif.Sifrele(JsonSerializer.Serialize(d, Js));
    }

    /// <summary>
    /// Returns null when the record has no stored extra fields.
    /// </summary>
    Dictionary<string, JsonElement>? EkOku(string t, int id)
    {
        // Extra fields are kept per (table, id) as one JSON object.
        var s = _db.EsSkaler("SELECT json FROM _esitle_ek WHERE t=@p0 AND id=@p1", t, id) as string;
        return s is null ? null : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(s, Js);
    }

    /// <summary>
    /// Removes the row when there is nothing to keep, so the table holds only records that actually
    /// have unknown fields.
    /// </summary>
    void EkYaz(string t, int id, Dictionary<string, JsonElement>? ek)
    {
        if (ek is { Count: > 0 })
            _db.EsYurut("INSERT INTO _esitle_ek (t,id,json) VALUES (@p0,@p1,@p2) ON CONFLICT(t,id) DO UPDATE SET json=excluded.json",
                t, id, JsonSerializer.Serialize(ek, Js));
        else _db.EsYurut("DELETE FROM _esitle_ek WHERE t=@p0 AND id=@p1", t, id);
    }

    /// <summary>
    /// Before a queued packet is resent, its inserts and updates take the record's current local
    /// content, keys and scope. Deletions and records no longer found locally keep their queued
    /// data, and Taban is left as it was.
    /// </summary>
    void Tazele(List<EsDegisiklik> l)
    {
        foreach (var d in l.Where(x => !x.Sil))
            if (Tipler.TryGetValue(d.T, out var et) && _db.Find(et.ClrType, d.Id) is { } o)
            {
                d.Veri = Sifrele(et, o);
                d.Anahtarlar = Anahtarlar(et, o);       // tekil anahtarlar gönderimde yeniden hesaplanır
                d.Kap = Kap(et, o);                     // kapsam yeniden hesaplanır
            }
    }

    /// <summary>Kaydın tekil dizinlerinden anahtarlar: tablo+dizin+değer HMAC'i.
    /// Filtreli dizinde anahtar yalnızca filtre koşulu sağlanıyorsa hesaplanır.</summary>
    List<string> Anahtarlar(IEntityType et, object o)
    {
        // Adds one hex string per unique index that applies to this record.
        var r = new List<string>();
        // Only unique indexes produce keys; plain indexes are skipped.
        foreach (var dz in et.GetIndexes().Where(i => ((IReadOnlyIndex)i).IsUnique))
        {
            // Filtreli tekillik ("Alan" IS NULL): yalnızca alan null iken anahtar hesaplanır
            if (Microsoft.EntityFrameworkCore.RelationalIndexExtensions.GetFilter(dz) is { } f)
            {
                // Recognises only a filter of the form "Column" IS NULL; any other filter shape
                // makes the index produce no key.
                var fm = System.Text.RegularExpressions.Regex.Match(f, @"""(\w+)"" IS NULL");
                if (!fm.Success) continue;
                // When the filter column holds a value the record is outside the filtered
                // uniqueness, so no key is made.
                if (et.FindProperty(fm.Groups[1].Value)?.PropertyInfo?.GetValue(o) is not null) continue;
            }
            // Each value is JSON-serialized, so null becomes null and a string "A1" becomes
            // "\"A1\"", which keeps text "1" and number 1 apart.
            var degerler = dz.Properties.Select(p => JsonSerializer.Serialize(p.PropertyInfo?.GetValue(o), Js));
            // Type name, index database name and the values are joined, the values separated by
            // the 0x1F control character. E.g. Cari, IX_Cari_Kod and "A1" give
            // Cari|IX_Cari_Kod|"A1".
            var parca = $"{et.ClrType.Name}|{Microsoft.EntityFrameworkCore.RelationalIndexExtensions.GetDatabaseName(dz)}|{string.Join('\x1F', degerler)}";
            // HMAC-SHA256 with the data key gives 64 lowercase hex characters; equal values on
            // computers sharing the key give equal strings.
            r.Add(Convert.ToHexString(HMACSHA256.HashData(_anahtar, Encoding.UTF8.GetBytes(parca))).ToLowerInvariant());
        }
        return r;
    }

    /// <summary>Kaydın kapsam etiketi: grubu olmayan tabloda null; kullanıcı grubunda "u:merkezId", personel grubunda
    /// "p:personelId"; bağlı kullanıcı / personel bulunamazsa boş.</summary>
    string? Kap(IEntityType et, object o)
    {
        // The tag is derived from the short type name and the record's links.
        var t = et.ClrType.Name;
        // The table's own group comes from the default permission map; a table without one is not
        // scoped.
        var grup = IzinHaritasi.Varsayilan.GrupOf(t)?.Kendi;
        // Null here means unscoped, which is different from the empty string returned when a
        // linked owner cannot be resolved.
        if (grup is null) return null;
        // User group: the tag comes from the linked user's central id.
        if (grup == "u")
        {
            // A user record is tagged by its own MerkezId.
            if (o is Kullanici ku) return string.IsNullOrEmpty(ku.MerkezId) ? "" : "u:" + ku.MerkezId;
            // Other records follow their KullaniciId; e.g. KullaniciId 7 whose user has MerkezId
            // "m9" gives "u:m9", and a missing id, user or MerkezId gives "".
            return TamsayiAlan(o, "KullaniciId") is > 0 and { } k && _db.Find<Kullanici>(k) is { MerkezId: { Length: > 0 } mk }
                ? "u:" + mk : "";
        }
        // Personel kapsamı: üst kaydın personeline (PersonelFinansBag için önce Masraf sonra Hareket) çözülür
        var pid = o switch
        {
            Personel p => (int?)p.Id,
            PersonelMasrafEk e => _db.Find<PersonelMasraf>(e.MasrafId)?.PersonelId,
            PersonelEkParca pp => _db.Find<PersonelMasrafEk>(pp.EkId) is { } pe ? _db.Find<PersonelMasraf>(pe.MasrafId)?.PersonelId : null,
            PersonelFinansBag b => b.MasrafId is { } m ? _db.Find<PersonelMasraf>(m)?.PersonelId
                : b.HareketId is { } hk ? _db.Find<PersonelFinansHareket>(hk)?.PersonelId : null,
            _ => TamsayiAlan(o, "PersonelId"),
        };
        // E.g. PersonelId 12 gives "p:12"; null or 0 gives "".
        return pid is > 0 ? "p:" + pid : "";
    }

    /// <summary>
    /// Returns 0 when the record has no revision yet, so any ledger revision above 0 counts as
    /// newer.
    /// </summary>
    long Rev(string t, int id) =>
        Convert.ToInt64(_db.EsSkaler("SELECT rev FROM _esitle_rev WHERE t=@p0 AND id=@p1", t, id) ?? 0L);

    /// <summary>
    /// Upsert keeps one revision per (table, id).
    /// </summary>
    void RevYaz(string t, int id, long rev) =>
        _db.EsYurut("INSERT INTO _esitle_rev (t,id,rev) VALUES (@p0,@p1,@p2) ON CONFLICT(t,id) DO UPDATE SET rev=excluded.rev", t, id, rev);

    /// <summary>
    /// One captured entry: the tracked entry, short table name, id at capture time and whether it
    /// is a deletion.
    /// </summary>
    public sealed record Yakalanan(EntityEntry Entry, string T, int Id, bool Sil);

    /// <summary>
    /// Must run before SaveChanges: afterwards the entry states are no longer Added, Modified or
    /// Deleted, and this filter would drop them.
    /// </summary>
    public List<Yakalanan> Yakala(IEnumerable<EntityEntry> girdiler)
    {
        var r = new List<Yakalanan>();
        foreach (var e in girdiler)
        {
            // Unchanged and detached entries and non-synced entities or settings are skipped.
            if (e.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted)
                || !Esitlenir(e.Entity)) continue;
            // Added rows may not have their final Id yet, so Kaydedildi rereads it for anything
            // but deletions.
            var id = e.Property("Id").CurrentValue is int i ? i : 0;
            r.Add(new Yakalanan(e, e.Entity.GetType().Name, id, e.State == EntityState.Deleted));
        }
        return r;
    }

    /// <summary>SaveChanges sonrası çağrılır: değişiklikleri bekleyenlere ekler; kendi işlemiyse gönderir ya da kuyruğa alır.</summary>
    public void Kaydedildi(List<Yakalanan> yakalanan, bool kendiIslemi)
    {
        // Before setup or with nothing captured there is nothing to record.
        if (!Kurulu || yakalanan.Count == 0) return;
        foreach (var y in yakalanan)
        {
            // After the save the Id is final; a deletion keeps the Id captured earlier.
            var id = y.Sil ? y.Id : (int)y.Entry.Property("Id").CurrentValue!;
            // The type always exists here because Yakala kept only entities for which Esitlenir is
            // true.
            var et = Tipler[y.T];
            var d = new EsDegisiklik
            {
                T = y.T, Id = id, Sil = y.Sil,
                Veri = y.Sil ? null : Sifrele(et, y.Entry.Entity),
                Anahtarlar = y.Sil ? new() : Anahtarlar(et, y.Entry.Entity),
                Kap = y.Sil ? null : Kap(et, y.Entry.Entity),
                Taban = Rev(y.T, id)
            };
            // Aynı kayıt tekrar yazıldıysa tek değişiklik olarak bırak (ilk değişikliğin tabanı korunur)
            var mevcut = _bekleyen.FindIndex(x => x.T == d.T && x.Id == d.Id);
            // E.g. a record added and then edited before IslemSonu stays one entry with the newest
            // payload but the base of the first change.
            if (mevcut >= 0) { d.Taban = _bekleyen[mevcut].Taban; _bekleyen[mevcut] = d; } else _bekleyen.Add(d);
        }
        // Outside the caller's own transaction the caller must call IslemSonu itself.
        if (kendiIslemi) IslemSonu();
    }

    /// <summary>Kendi bir SaveChanges'ın sonunda çağrılır.
    /// Otomatik + çevrimiçi: bekleyenler tek paket olarak gönderilir. Aksi halde kuyruğa yazılır.</summary>
    public void IslemSonu()
    {
        // Nothing captured since the last call: no packet and no queue row.
        if (_bekleyen.Count == 0) return;
        // The list is copied and emptied first, so these changes leave `_bekleyen` whether the
        // send works or not.
        var paket = _bekleyen.ToList();
        _bekleyen.Clear();
        // Random 32-hex packet id; the same id goes into the queue row and is reused when that row
        // is resent.
        var pid = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // A direct send happens only while the queue is empty, so a new change can never overtake
        // older queued packets.
        if (Mod == EsitlemeModu.Otomatik && !_mesgul && Cevrimici && !SaltOkunur && KuyrukSayisi == 0)
        {
            try
            {
                var r = _s.Gonder(Epoch, pid, paket, false);
                // Results are matched by position; if the counts differ, the extra items on the
                // longer side are ignored.
                for (int i = 0; i < paket.Count && i < r.Sonuc.Count; i++)
                    if (r.Sonuc[i].Rev is { } rev) RevYaz(paket[i].T, paket[i].Id, rev);
                // Success returns before the queue insert below.
                SonEsitleme = DateTime.Now; SonHata = "";
                return;
            }
            catch (BaglantiHatasi e) { Cevrimici = false; SonHata = e.Message; }
            catch (EsitlemeSifirlandi e) { SonHata = e.Message; Uyari?.Invoke(e.Message); }
            catch (EsitlemeCakismasi) { throw; }
            catch (IsKuraliHatasi e) { SaltOkunur = true; SonHata = e.Message; }
        }
        // Reached after any handled failure or when a direct send is not allowed; the packet waits
        // here in `no` order.
        _db.EsYurut("INSERT INTO _esitle_kuyruk (paket, veri, at) VALUES (@p0,@p1,@p2)", pid,
            JsonSerializer.Serialize(paket, Js), DateTime.Now.ToString("o"));
    }

    /// <summary>Kendi işlemi hiç kaydolmadan geri alındı: bekleyen değişiklikler de atılır.</summary>
    public void IslemIptal() => _bekleyen.Clear();

    /// <summary>
    /// Only marks offline; the next successful queue send or pull sets it back.
    /// </summary>
    public void CevrimdisiBasla() => Cevrimici = false;

    /// <summary>Sunucudan kimlik kirası alır.</summary>
    public (int bas, int bit) KiraAl() => _s.Kira(5000);

    /// <summary>Defterden sayaç alır (tablo.sayac); eşitleme kapalıysa veya sunucuya ulaşılamıyorsa null (yerel sayaca düş).</summary>
    public int? SayacAl(string anahtar)
    {
        // Null tells the caller to use its local counter; a connection error also marks the client
        // offline.
        if (!Kurulu || !Cevrimici || Mod == EsitlemeModu.Yerel) return null;
        try { return _s.Sayac(anahtar); }
        catch (BaglantiHatasi) { Cevrimici = false; return null; }
    }

    // ---------- Kuyruk ve getir ----------

    sealed record KuyrukOgesi(long No, string Paket, List<EsDegisiklik> Liste);

    /// <summary>
    /// Oldest packet first; a null payload reads as an empty list.
    /// </summary>
    List<KuyrukOgesi> KuyrukOku()
    {
        var r = new List<KuyrukOgesi>();
        foreach (var s in _db.EsSorgu("SELECT no, paket, veri FROM _esitle_kuyruk ORDER BY no"))
            r.Add(new KuyrukOgesi(Convert.ToInt64(s[0]), (s[1] as string) ?? "",
                JsonSerializer.Deserialize<List<EsDegisiklik>>((s[2] as string) ?? "[]", Js) ?? new List<EsDegisiklik>()));
        return r;
    }

    /// <summary>Gönderim sonucunu kuyruk öğesine uygular: rev yazılır, ezilen ve reddedilen kayıtlar çakışma olarak saklanır,
    /// öğe kuyruktan silinir.</summary>
    void KuyrukIsle(KuyrukOgesi k, EsGonderSonuc r)
    {
        // Sonuç yazımlarıyla silme tek işlemde: çökerse gönderilmiş olup kuyrukta kalan kayıt yeniden gönderilip
        // "çakışma" kaydı doğurur (sahte çakışma). Süren bir transaction varsa ona katılır.
        using var yeniIs = _db.Database.CurrentTransaction == null ? _db.Database.BeginTransaction() : null;
        // Set when a rejection deletes a local row, which forces a rescan and a tracker reset.
        bool yetkiRed = false;
        // Changes and results are matched by position, as in IslemSonu.
        for (int i = 0; i < k.Liste.Count && i < r.Sonuc.Count; i++)
        {
            var d = k.Liste[i]; var s = r.Sonuc[i];
            // The ledger revision becomes the local base for later edits.
            if (s.Rev is { } rv) RevYaz(d.T, d.Id, rv);
            // The change was accepted but replaced a newer ledger version, so the decrypted
            // content is logged for the user.
            if (s.Ezdi == true) CakismaYaz(d, "Bu kayıt çevrimdışıyken değiştirildi; başka bilgisayardaki değişikliğin üzerine yazıldı.");
            // Permission rejection: the local row is deleted with raw SQL, bypassing the change
            // tracker so nothing is captured, and its revision is dropped.
            if (s.Red == "yetki")
            {
                CakismaYaz(d, "Çevrimdışıyken girilen kayıt ortak deftere yazılamadı: bu işlem için yetkiniz yok (rolünüz değişmiş olabilir). Kayıt bilgileri burada saklandı; firma yöneticinize iletin.");
                if (Tipler.TryGetValue(d.T, out var et))
                    _db.EsYurut($"DELETE FROM \"{et.GetTableName()}\" WHERE Id=@p0", d.Id);
                _db.EsYurut("DELETE FROM _esitle_rev WHERE t=@p0 AND id=@p1", d.T, d.Id);
                yetkiRed = true;
            }
            // Unique-key rejection is handled the same way: the conflicting local row is removed
            // and its content kept in the conflict log.
            if (s.Red == "anahtar")
            {
                CakismaYaz(d, "Çevrimdışıyken girilen kayıt, başka bilgisayarda aynı kod / numarayla girilmiş bir kayıtla çakıştı ve ortak deftere eklenemedi. Kayıt bilgileri burada saklandı; kontrol edip yeniden girin.");
                if (Tipler.TryGetValue(d.T, out var et))
                    _db.EsYurut($"DELETE FROM \"{et.GetTableName()}\" WHERE Id=@p0", d.Id);
                _db.EsYurut("DELETE FROM _esitle_rev WHERE t=@p0 AND id=@p1", d.T, d.Id);
                yetkiRed = true;
            }
        }
        // Deleted in the same transaction as the result writes, so a crash cannot leave an
        // already-sent packet queued.
        _db.EsYurut("DELETE FROM _esitle_kuyruk WHERE no=@p0", k.No);
        // With the revision gone, the rescan from 0 brings back the ledger's version of a deleted
        // record, if one exists.
        if (yetkiRed) Seq = 0;   // yerel DB'den silindi: defteri baştan tara
        // Only commits a transaction this method started; otherwise the caller's transaction
        // decides.
        if (yeniIs != null) yeniIs.Commit();
        // Silinen kayıtlar izleyicide kalmasın
        if (yetkiRed) _db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Stores the decrypted JSON so the user can see what was lost; undecryptable data is saved as
    /// empty text.
    /// </summary>
    void CakismaYaz(EsDegisiklik d, string aciklama)
    {
        string veri = "";
        try { if (d.Veri != null) veri = _sif.Coz(d.Veri); } catch { /* çözülemezse boş bırak */ }
        _db.EsYurut("INSERT INTO _esitle_cakisma (at, t, kayit_id, aciklama, veri, okundu) VALUES (@p0,@p1,@p2,@p3,@p4,0)",
            DateTime.Now.ToString("o"), d.T, d.Id, aciklama, veri);
        // Each logged conflict is also raised to listeners as a message.
        Uyari?.Invoke(aciklama);
    }

    /// <summary>
    /// Synchronous queue send: each packet in order is refreshed, sent with the resend flag and
    /// applied to local state.
    /// </summary>
    public void KuyrukGonder()
    {
        foreach (var k in KuyrukOku())
        {
            // Refreshes the content before sending, so the newest local state goes out.
            Tazele(k.Liste);
            EsGonderSonuc r;
            // Connection and reset errors are not caught here and propagate to the caller.
            try { r = _s.Gonder(Epoch, k.Paket, k.Liste, true); }
            catch (IsKuraliHatasi e) when (e is not BaglantiHatasi and not EsitlemeSifirlandi)
            {
                // A rule rejection stops the loop and keeps this packet and every later one
                // queued.
                SaltOkunur = true; SonHata = e.Message; return;
            }
            KuyrukIsle(k, r);
        }
        // Reached only when every queued packet was processed.
        SaltOkunur = false;   // kuyruk boşaldı
        Cevrimici = true;
    }

    /// <summary>Yabancı değişiklikleri al; dönüş = uygulanan.</summary>
    public int Cek(bool ilkKurulum = false)
    {
        // Running total of applied rows over all batches.
        int top = 0;
        EsAlSonuc r;
        do
        {
            // Setup reads 3000 rows per batch, otherwise 2000, starting after the stored cursor.
            r = _s.Al(Epoch, Seq, ilkKurulum ? 3000 : 2000);
            top += Uygula(r.Satirlar, ilkKurulum);
            // The cursor is saved after each batch, so an interruption resumes from the last
            // applied batch.
            Seq = r.Seq;
        } while (r.Devam);
        // A full pull proves the server is reachable.
        Cevrimici = true;
        SonEsitleme = DateTime.Now; SonHata = "";
        // Records flagged while applying are resent now.
        Onar();
        // Setup fills a fresh file, so no refresh event is raised then.
        if (top > 0 && !ilkKurulum) Degisti?.Invoke(top);
        return top;
    }

    /// <summary>Arka plan: kuyruğu gönder, yabancıları getir. Hata sessizce geçilir; kapalı modda ve elle modda elle çağrı dışında iş yok.</summary>
    public async Task ArkaplanAsync(bool elle = false)
    {
        // Yerel never syncs in the background; Manuel syncs only when called with elle.
        if (Mod == EsitlemeModu.Yerel || (Mod == EsitlemeModu.Manuel && !elle)) return;
        // Skipped while another pass runs or a transaction is open, so applied rows never mix with
        // an unfinished local unit of work.
        if (_mesgul || !Kurulu || _db.Database.CurrentTransaction != null) return;
        // Set before the first await so IslemSonu queues instead of sending during the pass.
        _mesgul = true;
        try
        {
            // Sunucu çağrıları Task.Run ile: UI iş parçacığı ağı beklemez
            foreach (var k in KuyrukOku())
            {
                Tazele(k.Liste);
                EsGonderSonuc gr;
                // The epoch is read from the database before Task.Run, so the worker thread only
                // makes the network call and never touches the context.
                var gep = Epoch;
                try { gr = await Task.Run(() => _s.Gonder(gep, k.Paket, k.Liste, true)); }
                catch (IsKuraliHatasi e) when (e is not BaglantiHatasi and not EsitlemeSifirlandi)
                {
                    // A rule rejection ends the send loop but not the pass; pulling still
                    // continues below.
                    SaltOkunur = true; SonHata = e.Message; break;   // kuyruk kalsın, sonra yeniden gönderilir
                }
                KuyrukIsle(k, gr);
            }
            // Read-only clears only once the queue is empty.
            if (KuyrukSayisi == 0) SaltOkunur = false;   // kuyruk boşaldı
            // Yetki sürümü değiştiyse yerel kopya yeni yetkiye göre temizlenir
            var yb = YetkiKaynagi?.Invoke();
            // The permission cleanup runs only with server permissions and no open transaction.
            if (yb is { Sunucuda: true } && _db.Database.CurrentTransaction == null)
                YetkiUygula(yb, MerkezKullanici);
            // When fewer than 300 local ids remain, 5000 more are leased from the server.
            if (!SaltOkunur && _db.IdKalan() < 300)
            {
                var (b, t) = await Task.Run(() => _s.Kira(5000));
                // Ağ beklenirken kira başka yoldan yenilenmiş olabilir: yeniden denetlenir
                if (_db.IdKalan() < 300)
                {
                    // The new range replaces the lease and the next id restarts at its start.
                    _db.EsDurumYaz("kira_bas", b.ToString()); _db.EsDurumYaz("kira_bit", t.ToString());
                    _db.EsDurumYaz("id_sonraki", b.ToString()); _db.IdKirasiYenile();
                }
            }
            int top = 0;
            EsAlSonuc r;
            do
            {
                // Cursor and epoch are read on this thread before the network call.
                var seq = Seq; var ep = Epoch;
                r = await Task.Run(() => _s.Al(ep, seq, 2000));
                // Ağ beklenirken bir işlem başladıysa bu tur bırakılır.
                if (_db.Database.CurrentTransaction != null) break;
                // The cursor moves only after the batch has been applied.
                top += Uygula(r.Satirlar, false); Seq = r.Seq;
            } while (r.Devam);
            // Any exception above skips these updates; the handlers record only the error.
            Cevrimici = true; SonEsitleme = DateTime.Now; SonHata = "";
            // Listeners reload their in-memory data only when rows were applied.
            if (top > 0) Degisti?.Invoke(top);
        }
        catch (BaglantiHatasi e) { Cevrimici = false; SonHata = e.Message; }
        catch (EsitlemeSifirlandi e) { SonHata = e.Message; Uyari?.Invoke("Ortak veri sunucuda yeniden kurulmuş. Programı kapatıp açın; veriler yeniden indirilecek."); }
        catch (Exception e) { SonHata = e.Message; }
        finally { _mesgul = false; }
        // Runs after the busy flag is cleared, because Onar may call IslemSonu, which sends only
        // when the flag is not set.
        if (_onar.Count > 0 && Cevrimici && _db.Database.CurrentTransaction == null) Onar();
    }

    int Uygula(List<EsSatir> satirlar, bool ilkKurulum)
    {
        // An empty batch changes nothing, not even the unknown-table list.
        if (satirlar.Count == 0) return 0;
        // Records with queued local edits are not overwritten by incoming rows; the local version
        // is sent later.
        var kuyrukta = KuyrukOku().SelectMany(k => k.Liste).Select(d => (d.T, d.Id)).ToHashSet();
        // Rows of tables this version does not know are skipped, but their tables are noted so the
        // ledger is read again from the start once an upgraded version knows them.
        var yeniTablo = satirlar.Select(s => s.T).Where(t => !Tipler.ContainsKey(t)).Distinct().ToList();
        // Merges names without duplicates, e.g. "A" plus A and B gives "A,B".
        if (yeniTablo.Count > 0)
            _db.EsDurumYaz("bilinmeyen", string.Join(",", _db.EsDurumAl("bilinmeyen").Split(',', StringSplitOptions.RemoveEmptyEntries).Union(yeniTablo)));
        // Counts only rows actually applied, not skipped or failed ones.
        int n = 0;
        // Reset in finally, so it never stays true after an exception.
        Uyguluyor = true;
        try
        {
        // Rows are applied in groups of 200, each with its own transaction.
        foreach (var grup in satirlar.Chunk(200))
        {
            // Keeps rows whose table is known, that are not queued locally and whose revision is
            // above the stored one; e.g. stored 5 skips incoming 5 and applies 6.
            var uygulanacak = grup.Where(s => Tipler.ContainsKey(s.T)
                && !kuyrukta.Contains((s.T, s.Id)) && Rev(s.T, s.Id) < s.Rev).ToList();
            if (uygulanacak.Count > 0)
            {
            // Grubun tamamı tek transaction'da: ara çökmede grup ya tamam ya hiç
            try
            {
                // The whole group commits or rolls back together.
                using var is1 = _db.Database.BeginTransaction();
                foreach (var s in uygulanacak) SatirUygula(s);
                _db.SaveChanges();
                // Revisions are written only after the save succeeds, in the same transaction.
                foreach (var s in uygulanacak) RevYaz(s.T, s.Id, s.Rev);
                is1.Commit();
                // Reached only after the commit.
                n += uygulanacak.Count;
            }
            catch when (uygulanacak.Count > 0)
            {
                // Gruptaki bir satır FK/tekil anahtar gibi bir nedenle başarısız olursa satırlar tek tek denenir,
                // başarısız olanlar çakışma kaydı ile işaretlenir.
                _db.ChangeTracker.Clear();
                // After a group fails, each row is retried alone, so one bad row does not block
                // the rest.
                foreach (var s in uygulanacak)
                {
                    try
                    {
                        // Each row gets its own transaction.
                        using var is1 = _db.Database.BeginTransaction();
                        SatirUygula(s);
                        _db.SaveChanges();
                        RevYaz(s.T, s.Id, s.Rev);
                        is1.Commit();
                        n++;
                    }
                    catch (Exception ex)
                    {
                        // Clears the failed entity so it is not saved again with the next row.
                        _db.ChangeTracker.Clear();
                        // Its revision is not written, and the row is logged with empty data
                        // because the incoming content was not stored.
                        _db.EsYurut("INSERT INTO _esitle_cakisma (at, t, kayit_id, aciklama, veri, okundu) VALUES (@p0,@p1,@p2,@p3,'',0)",
                            DateTime.Now.ToString("o"), s.T, s.Id, $"Başka bilgisayardan gelen kayıt bu bilgisayardaki bir kayıtla çakıştı: {ex.Message}");
                    }
                }
            }
            }
            // İlk kurulumda izleyici şişmesin
            if (ilkKurulum) _db.ChangeTracker.Clear();
        }
        }
        finally { Uyguluyor = false; }
        // A fresh download has no local full copies worth resending, so repair flags raised during
        // setup are dropped.
        if (ilkKurulum) _onar.Clear();
        // Number of rows applied across all groups.
        return n;
    }

    void SatirUygula(EsSatir s)
    {
        // Uygula filters out unknown tables first, so this throw is reached only when the method
        // is called with an unfiltered row.
        if (!Tipler.TryGetValue(s.T, out var et)) throw new IsKuraliHatasi("Başka bir bilgisayar MIVODOR ONE'ın daha yeni bir sürümünü kullanıyor. Eşitlemeye devam etmek için programı güncelleyin.");
        // Looks for an existing record with the ledger's id.
        var mevcut = _db.Find(et.ClrType, s.Id);
        if (s.Sil)
        {
            // Deleting a record that is not present still removes its stored extra fields.
            if (mevcut != null) _db.Remove(mevcut);
            EkYaz(s.T, s.Id, null);     // ek alanlar da silinir
            return;
        }
        // Decrypts and parses the payload into raw JSON values per field name.
        var d = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(_sif.Coz(s.Veri ?? ""), Js) ?? new Dictionary<string, JsonElement>();
        // Names of fields this model knows; anything else is an extra field.
        var bilinen = et.GetProperties().Select(p => p.Name).ToHashSet();
        // Unknown fields are kept so Sifrele can send them back later; an empty set removes the
        // extras row.
        EkYaz(s.T, s.Id, d.Where(x => !bilinen.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value));   // bu sürümde bilinmeyen alanlar saklanır
        // New record: it is created with the ledger's id.
        if (mevcut == null)                                                     // yeni kayıt: id korunur
        {
            // Created with the parameterless constructor; fields absent from the payload keep the
            // constructor's values.
            var yeni = Activator.CreateInstance(et.ClrType)!;
            foreach (var p in et.GetProperties())
            {
                // Read-only properties and fields missing from the payload are skipped.
                if (p.PropertyInfo is { CanWrite: true } pi && d.TryGetValue(p.Name, out var x))
                    pi.SetValue(yeni, JsonSerializer.Deserialize(x, p.ClrType, Js));
            }
            // The id is set last from the ledger row, so it is the same on every computer.
            et.FindProperty("Id")!.PropertyInfo!.SetValue(yeni, s.Id);
            _db.Add(yeni);
        }
        else
        {
            // Existing record: values are set through the tracked entry so only changed columns
            // are marked modified.
            foreach (var p in et.GetProperties())
            {
                // Id sabittir; bilinen alanlar göndericiyle eşitlenir
                if (p.IsPrimaryKey()) continue;
                if (d.TryGetValue(p.Name, out var val))
                {
                    // Each value is converted to the property's CLR type with the same options
                    // used when sending.
                    _db.Entry(mevcut).Property(p.Name).CurrentValue = JsonSerializer.Deserialize(val, p.ClrType, Js);
                }
                else
                {
                    // Gelen veride olmayan alan yerelde doluysa kayıt onarım için işaretlenir
                    if (p.PropertyInfo != null && !Varsayilan(_db.Entry(mevcut).Property(p.Name).CurrentValue, p.ClrType))
                        _onar.Add((s.T, s.Id));
                }
            }
        }
    }

    /// <summary>Onarım için işaretli kayıtları yerel tam hâlleriyle yeniden gönderir (ya da kuyruğa alır).</summary>
    void Onar()
    {
        // Nothing flagged, nothing to send.
        if (_onar.Count == 0) return;
        // The set is copied and cleared first, so flags dropped below are not retried.
        var liste = _onar.ToList();
        _onar.Clear();
        // In read-only or local mode the flags are discarded without sending.
        if (SaltOkunur || Mod == EsitlemeModu.Yerel) return;
        foreach (var (t, id) in liste)
        {
            if (!Tipler.TryGetValue(t, out var et)) continue;
            // Records deleted locally since they were flagged are skipped.
            if (_db.Find(et.ClrType, id) is { } o)
                _bekleyen.Add(new EsDegisiklik { T = t, Id = id, Veri = Sifrele(et, o), Anahtarlar = Anahtarlar(et, o), Kap = Kap(et, o), Taban = Rev(t, id) });
        }
        // IslemSonu sends the repairs or queues them; an IsKuraliHatasi escaping it discards the
        // pending list.
        try { IslemSonu(); }
        catch (IsKuraliHatasi) { _bekleyen.Clear(); }
    }

    /// <summary>Alan değeri boş mu: null, boş metin ya da null olamayan değer tipinin varsayılanı.</summary>
    static bool Varsayilan(object? v, Type t)
    {
        // Null and empty text count as empty for every type.
        if (v is null || v is string { Length: 0 }) return true;
        // Only non-nullable value types compare with their default: int 0, false and
        // DateTime.MinValue are empty, but a nullable int holding 0 is not.
        return t.IsValueType && Nullable.GetUnderlyingType(t) is null && v.Equals(Activator.CreateInstance(t));
    }

    // ---------- Kullanıcı yetkileri ve kapsam etiketleme ----------

    /// <summary>Geçerli oturumun yetki bilgisini veren kaynak.</summary>
    public Func<JetonYetki>? YetkiKaynagi { get; set; }

    /// <summary>Yetki sürümü değiştiyse artık okunamayan kayıtlar yerelden SİLİNİR ve defter baştan taranır.</summary>
    public bool YetkiUygula(JetonYetki y, string merkezKullaniciId)
    {
        // Needs server-issued permissions and a set-up ledger; otherwise it reports no change.
        if (y is null || !y.Sunucuda || !Kurulu) return false;
        // An unchanged permission version means the last cleanup still holds.
        if (_db.EsDurumAl("yetki_surum") == y.Surum) return false;
        var kume = y.Kume;
        // A set containing "*" can read everything: nothing is deleted and only the version is
        // stored.
        if (!kume.Contains("*"))
        {
            var iz = IzinHaritasi.Varsayilan;
            // Records with queued local changes are never deleted by the cleanup.
            var bekleyen = KuyrukOku().SelectMany(k => k.Liste).Select(d => (d.T, d.Id)).ToHashSet();
            // Joins a running transaction if there is one, otherwise opens its own.
            using var tr = _db.Database.CurrentTransaction == null ? _db.Database.BeginTransaction() : null;
            foreach (var et in Tipler.Values)
            {
                var t = et.ClrType.Name;
                // If the whole table is readable, none of its rows is checked.
                if (iz.TabloOkur(kume, t)) continue;
                var fazla = new List<int>();
                // Loads every row of the table and checks each record's scope tag against the
                // permissions.
                foreach (var e in _db.TumKayitlar(et.ClrType))
                {
                    var id = (int)et.FindProperty("Id")!.PropertyInfo!.GetValue(e)!;
                    if (bekleyen.Contains((t, id))) continue;   // kuyrukta bekleyen kayıt silinmez
                    if (!iz.Okur(kume, t, Kap(et, e), y.Personel, merkezKullaniciId)) fazla.Add(id);
                }
                foreach (var id in fazla)
                    try
                    {
                        // Raw SQL deletion bypasses change capture, so nothing is sent to the
                        // ledger.
                        _db.EsYurut($"DELETE FROM \"{et.GetTableName()}\" WHERE Id=@p0", id);
                        _db.EsYurut("DELETE FROM _esitle_rev WHERE t=@p0 AND id=@p1", t, id);
                        EkYaz(t, id, null);
                    }
                    catch (Exception ex) { SenkronHttp.Teshis?.Invoke($"yetki temizliği {t} #{id}: {ex.Message}"); }
            }
            // Only commits the transaction opened here.
            tr?.Commit();
            // Deleted rows may still be tracked, so the tracker is emptied.
            _db.ChangeTracker.Clear();
            // The ledger is read again from the start, so rows readable under the new permissions
            // are fetched again.
            Seq = 0;
        }
        // The version is stored even when nothing was deleted, so the same version does no work
        // next time.
        _db.EsDurumYaz("yetki_surum", y.Surum);
        return true;
    }

    /// <summary>Kullanıcı yetkilerini sunucuya yazar; çevrimdışıyken yapılamaz.</summary>
    public void YetkiYaz(List<EsYetki> uyeler)
    {
        // Refused while offline; the error is thrown, not queued.
        if (!Cevrimici)
            throw new BaglantiHatasi("Kullanıcı yetkileri MIVODOR sunucusunda tutuluyor; değiştirmek için internete bağlanın.");
        _s.YetkiToplu(uyeler, false);
    }

    /// <summary>Kapsam grubu olan tablolardaki kayıtları kapsam etiketleriyle bir kez yeniden gönderir (1000'lik paketler).
    /// Dönüş: gönderilen kayıt sayısı; daha önce yapıldıysa 0, yapılamadıysa -1.</summary>
    public int KapsamEtiketle()
    {
        // The done flag stops a second run.
        if (_db.EsDurumAl("sec01_etiket") == "1") return 0;
        // -1 means it could not run now; the flag stays unset, so a later call tries again.
        if (!Kurulu || SaltOkunur || Mod == EsitlemeModu.Yerel) return -1;
        var iz = IzinHaritasi.Varsayilan;
        // Queued records are left out, since their own packets carry their current scope.
        var bekleyen = KuyrukOku().SelectMany(k => k.Liste).Select(d => (d.T, d.Id)).ToHashSet();
        var paket = new List<EsDegisiklik>();
        // Only tables with their own scope group are resent.
        foreach (var et in Tipler.Values.Where(e => iz.GrupOf(e.ClrType.Name)?.Kendi != null))
            foreach (var o in _db.TumKayitlar(et.ClrType))
            {
                var id = (int)et.FindProperty("Id")!.PropertyInfo!.GetValue(o)!;
                // Same skip as in the permission cleanup.
                if (bekleyen.Contains((et.ClrType.Name, id))) continue;
                paket.Add(new EsDegisiklik { T = et.ClrType.Name, Id = id, Veri = Sifrele(et, o),
                    Anahtarlar = Anahtarlar(et, o), Kap = Kap(et, o), Taban = Rev(et.ClrType.Name, id) });
            }
        try
        {
            // 1000 records per packet, each with a new random packet id.
            foreach (var pk in paket.Chunk(1000))
            {
                var l = pk.ToList();
                var r = _s.Gonder(Epoch, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(), l, false);
                for (int i = 0; i < l.Count && i < r.Sonuc.Count; i++)
                    if (r.Sonuc[i].Rev is { } rev) RevYaz(l[i].T, l[i].Id, rev);
            }
        }
        catch (IsKuraliHatasi) { return -1; }
        // The flag is set only after every batch succeeded; on a rule error earlier batches were
        // already sent, and the flag stays unset.
        _db.EsDurumYaz("sec01_etiket", "1");
        // E.g. 2500 tagged records are sent as 1000, 1000 and 500 and the method returns 2500.
        return paket.Count;
    }

    // ---------- İlk kurulum ----------

    /// <summary>Yerel verinin tamamını sunucuya yükleyip yeni bir ortak defter kurar.</summary>
    public void Kur()
    {
        // A new random epoch names the ledger and becomes Kurulu's marker once stored.
        var ch = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var tum = new List<(EsDegisiklik D, string T, int Id)>();
        foreach (var et in Tipler.Values)
            foreach (var o in _db.TumKayitlar(et.ClrType))
                if (Esitlenir(o))
                {
                    var id = (int)et.FindProperty("Id")!.PropertyInfo!.GetValue(o)!;
                    tum.Add((new EsDegisiklik { T = et.ClrType.Name, Id = id, Veri = Sifrele(et, o), Anahtarlar = Anahtarlar(et, o), Kap = Kap(et, o) },
                        et.ClrType.Name, id));
                }
        // Counter settings with integer values go to the server; e.g. key "sayac:fatura" with "42"
        // becomes fatura = 42, while non-integer values are skipped.
        var sayaclar = _db.Ayarlar.AsNoTracking().Where(a => a.Anahtar.StartsWith("sayac:")).ToList()
            .Where(a => int.TryParse(a.Deger, out _))
            .ToDictionary(a => a.Anahtar["sayac:".Length..], a => int.Parse(a.Deger));
        // The highest local id is sent with every packet.
        var enBuyukId = _db.EnBuyukId(0, int.MaxValue);
        // Paketler kayıt sayısı ve yaklaşık boyutla sınırlanır
        const int EtiketLimit = 1500; const int BoyutLimit = 3_000_000;
        // Records are grouped into upload packets in their collected order.
        var paketler = new List<List<(EsDegisiklik D, string T, int Id)>>();
        var cur = new List<(EsDegisiklik D, string T, int Id)>(); long curBoyut = 0;
        // Each record adds its encrypted length plus 200 to the estimated size.
        foreach (var c in tum)
        {
            cur.Add(c);
            curBoyut += (c.D.Veri?.Length ?? 0) + 200;
            // A packet closes at 1500 records or above 3,000,000 estimated bytes; e.g. 3200 small
            // records go out as 1500, 1500 and 200.
            if (cur.Count >= EtiketLimit || curBoyut > BoyutLimit)
            { paketler.Add(cur); cur = new(); curBoyut = 0; }
        }
        // The last packet is added even if empty, so the final call with son set always happens.
        paketler.Add(cur);
        long taban = 0;
        var etiket = new List<(string T, int Id, long Rev)>();
        for (int p = 0; p < paketler.Count; p++)
        {
            var g = paketler[p]; bool son = p == paketler.Count - 1;
            // The key and the counters go only with the first packet.
            var r = _s.Kur(ch, p == 0 ? Convert.ToBase64String(_anahtar) : null,
                g.Select(x => x.D).ToList(), p == 0 ? sayaclar : new(), son, enBuyukId);
            // Revisions are numbered locally: the first packet's records get taban+1 onward, i.e.
            // 1 to n.
            for (int i = 0; i < g.Count; i++) etiket.Add((g[i].T, g[i].Id, taban + i + 1));
            // The server's returned value becomes the base for the next packet and, after the
            // loop, the cursor; e.g. a return of 1500 makes the next packet start at 1501.
            taban = r.Item1;
        }
        // Revisions, the queue, epoch and cursor are replaced in one transaction.
        using var is1 = _db.Database.BeginTransaction();
        // Old revisions and queued packets are removed; the upload above already includes every
        // local record.
        _db.EsYurut("DELETE FROM _esitle_rev");
        _db.EsYurut("DELETE FROM _esitle_kuyruk");
        foreach (var (t, id, rev) in etiket) RevYaz(t, id, rev);
        _db.EsDurumYaz("epoch", ch); Seq = taban;
        // Kimlik kirası sıfırlanıp yeniden alınır
        _db.IdKirasiSifirla();
        is1.Commit();
        // The new lease is taken after commit so it is stored against the committed epoch.
        _db.IdKirasiAl(this);
        Cevrimici = true; SonEsitleme = DateTime.Now;
    }

    /// <summary>Ortak defteri geçici bir dosyaya indirir; mevcut dosya yedeklenip silinir ve indirilen dosya yerine konur.</summary>
    public static void Katil(string dosya, ISaat saat, IEsitlemeSunucu sunucu, EsDurum d, byte[] veriAnahtari, string cihazId, string yedekKlasoru)
    {
        // Downloads into a side file so the existing database stays untouched until the download
        // has finished.
        var gecici = dosya + ".indiriliyor";
        // Leftovers from an earlier try, including WAL and shared-memory files, are removed first.
        foreach (var k in new[] { gecici, gecici + "-wal", gecici + "-shm" }) if (File.Exists(k)) File.Delete(k);
        using (var db = new FirmaDb(gecici) { Saat = saat })
        {
            db.Database.EnsureCreated();
            // DELETE journal mode keeps all data in the main file, so no -wal file has to be moved
            // along.
            db.Database.ExecuteSqlRaw("PRAGMA journal_mode=DELETE;");
            // A temporary syncer on the new file; its constructor creates the sync tables.
            var e = new Esitleyici(db, sunucu, veriAnahtari, cihazId);
            // Storing the ledger's epoch makes Kurulu true for the pull below.
            db.EsDurumYaz("epoch", d.Epoch); db.IdKirasiSifirla();
            // Attached only for the pull and the lease call, then detached.
            db.Esitleme = e;
            // Setup mode reads larger batches, raises no refresh event and drops repair flags.
            e.Cek(ilkKurulum: true);
            // The lease is taken after the pull, so the highest downloaded id is already in the
            // file.
            db.IdKirasiAl(e);
            db.Esitleme = null;
        }
        // ADO.NET havuzu kapatılmış dosyayı tutarsa File.Move hata verir
        SqliteConnection.ClearAllPools();
        // Mevcut veritabanı önce yedeklenir
        if (File.Exists(dosya))
        {
            // A timestamped consistent copy of the old file is kept before anything is deleted.
            Directory.CreateDirectory(yedekKlasoru);
            Yedek.TutarliKopya(dosya, Path.Combine(yedekKlasoru, $"esitleme-oncesi-{DateTime.Now:yyyyMMdd-HHmmss}.db"));
            // Pools are cleared again because the backup may have opened the file.
            SqliteConnection.ClearAllPools();
            // Old main, WAL and shared-memory files are removed so they cannot be mixed with the
            // new file.
            foreach (var k in new[] { dosya, dosya + "-wal", dosya + "-shm" }) if (File.Exists(k)) File.Delete(k);
        }
        // The downloaded file takes the original name.
        File.Move(gecici, dosya);
    }

    /// <summary>Dosyada kayıtlı eşitleme epoch'u; dosya yoksa ya da okunamazsa boş.</summary>
    public static string YerelEpoch(string dosya)
    {
        // A missing file is reported as an empty epoch, like one never set up.
        if (!File.Exists(dosya)) return "";
        try
        {
            // Read-only and unpooled, so no connection keeps the file open afterwards.
            using var c = new SqliteConnection($"Data Source={dosya};Mode=ReadOnly;Pooling=False");
            c.Open();
            using var k = c.CreateCommand();
            k.CommandText = "SELECT v FROM _esitle_durum WHERE k='epoch'";
            // Missing row gives empty text; a missing table or unreadable file lands in the catch
            // below.
            return k.ExecuteScalar() as string ?? "";
        }
        catch { return ""; }
    }

    // ---------- Çakışmalar ----------

    public sealed record CakismaKaydi(long No, DateTime Zaman, string Tablo, int KayitId, string Aciklama, string Veri);

    /// <summary>
    /// Newest 200 conflicts first; an unparsable time becomes DateTime.MinValue.
    /// </summary>
    public List<CakismaKaydi> Cakismalar() => _db.EsSorgu(
            "SELECT no, at, t, kayit_id, aciklama, veri FROM _esitle_cakisma ORDER BY no DESC LIMIT 200")
        .Select(r => new CakismaKaydi(Convert.ToInt64(r[0]),
            DateTime.TryParse(r[1] as string, out var z) ? z : DateTime.MinValue,
            (r[2] as string) ?? "", Convert.ToInt32(r[3] ?? 0), (r[4] as string) ?? "", (r[5] as string) ?? ""))
        .ToList();

    /// <summary>
    /// Marks every conflict as read, so CakismaSayisi drops to 0.
    /// </summary>
    public void CakismalariOkundu() => _db.EsYurut("UPDATE _esitle_cakisma SET okundu=1");

    /// <summary>
    /// Returns a property's value only when it is an int; a missing property or a null value gives
    /// null.
    /// </summary>
    internal static int? TamsayiAlan(object x, string ad) => x?.GetType().GetProperty(ad)?.GetValue(x) is int v ? v : null;
}
