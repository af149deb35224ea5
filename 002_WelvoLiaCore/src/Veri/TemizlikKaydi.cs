/*
 * Records one cleaning entry on a unit, referenced by BirimId: the staff name, the time, the
 * resulting BirimDurumu, and a note.
 */
using System;

namespace WelvoLia.Core.Veri
{
    /// <summary>Temizlik kaydı — denetim izi.</summary>
    [Denetlenir]
    public sealed class TemizlikKaydi : Varlik
    {
        public int BirimId { get; set; }
        public string Gorevli { get; set; } = "";
        public DateTime Zaman { get; set; }
        public BirimDurumu YeniDurum { get; set; }
        public string Not { get; set; } = "";
    }
}
