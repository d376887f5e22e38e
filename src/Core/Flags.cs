/*
 * Describes how single bits of the PCM main and auxiliary frames are shown. Each FlagDef ties a
 * stream, byte index and bit to a localized label and on/off texts, and FlagGroups bundle them by
 * byte. Two enumeration bytes, 36 for cruise mode and 41 for the selector, are decoded by
 * Exclusive into the names of their set bits.
 */
namespace BelbeVio.Core;

public static class Flags
{
    private const StreamId P = StreamId.PcmMain, A = StreamId.PcmAux;
    /// <summary>
    /// Shorthand for the table below. When no on/off texts are given, "Igen" and "Nem" are used as
    /// they stand.
    /// </summary>
    private static FlagDef F(StreamId s,int idx,int bit,string label,string on="Igen",string off="Nem")=>new(s,idx,bit,label,on,off);

    /// <summary>Enumeration stored one-hot in <paramref name="raw"/>; lists every set bit.</summary>
    private static string Exclusive(int? raw,string[] names)
    {
        // A null byte means the stream has no value, and it is shown as "–".
        if(raw is not {} v) return "–";
        // Bit b selects names[b], and bits at or above names.Length are ignored. Example with
        // CruiseModes: 0x04 gives names[2], and 0x05 gives names[0] and names[2] joined with ", ".
        var active=Enumerable.Range(0,names.Length).Where(b=>(v>>b&1)==1).Select(b=>names[b]).ToList();
        // A byte with no set bits among the named positions also shows "–".
        return active.Count==0?"–":string.Join(", ",active);
    }
    public static string CruiseMode(FrameSet f)=>Exclusive(f.B(StreamId.PcmMain,36),CruiseModes);
    public static string SelectorPosition(FrameSet f)=>Exclusive(f.B(StreamId.PcmMain,41),Prndl);

    /// <summary>
    /// Each group reads one byte: main bytes 12, 43, 4, 35 and 25, then aux byte 24. Bits without
    /// an entry, such as bit 3 of byte 43 and bits 1 and 5 of byte 4, are not shown.
    /// </summary>
    public static readonly FlagGroup[] Groups=
    [
        // ---- MAIN ----
        new(L.T("Kimenetek"),
            F(P,12,0,L.T("Izzítórelé"),L.T("Zárva"),L.T("Nyitva")),
            F(P,12,1,L.T("Léptetőmotor tiltás"),L.T("Fut"),L.T("Tiltva")),
            F(P,12,2,L.T("„Service Throttle Soon” lámpa"),L.T("Be"),L.T("Ki")),
            F(P,12,3,L.T("EGR szellőztetés"),L.T("Be"),L.T("Ki")),
            F(P,12,4,L.T("Váltószelep A"),L.T("Be"),L.T("Ki")),
            F(P,12,5,L.T("Váltószelep B"),L.T("Be"),L.T("Ki")),
            F(P,12,6,L.T("TCC engedélyezés (csak 4L60E)"),L.T("Be"),L.T("Ki")),
            F(P,12,7,L.T("Force motor engedélyezés"),L.T("Be"),L.T("Ki"))),
        new(L.T("Bemenetek és üzemmódok"),
            F(P,43,0,L.T("Fék"),L.T("Be"),L.T("Ki")),
            F(P,43,1,L.T("Klímakompresszor"),L.T("Kapcsolva"),L.T("Bontva")),
            F(P,43,2,L.T("Teljesítménydúsítás"),L.T("Aktív"),L.T("Inaktív")),
            F(P,43,4,L.T("Kickdown minta"),L.T("Aktív"),L.T("Inaktív")),
            F(P,43,5,L.T("4WD Low (felező)"),L.T("Aktív"),L.T("Inaktív")),
            F(P,43,6,L.T("Tempomat alacsony"),L.T("Aktív"),L.T("Inaktív")),
            F(P,43,7,L.T("Diagnosztika"),L.T("Kérve"),L.T("Nincs kérve"))),
        new(L.T("Rendszer"),
            F(P,4,0,L.T("Force motor lekapcsolva alacsony akkufeszültség miatt")),
            F(P,4,2,L.T("Force motor impulzus folyamatban")),
            F(P,4,3,L.T("Tápellátás"),L.T("Be"),L.T("Ki")),
            F(P,4,4,L.T("COP2 kiszolgálás alatt")),
            F(P,4,6,L.T("Delco műszer-PROM")),
            F(P,4,7,L.T("A hajtáslánc mozgásban"))),
        new(L.T("Jeladó-felhúzások és PWM"),
            F(P,35,0,L.T("Hűtővíz-hőm. felhúzás"),L.T("Be"),L.T("Ki")),
            F(P,35,1,L.T("Váltóolaj-hőm. felhúzás"),L.T("Be"),L.T("Ki")),
            F(P,35,2,L.T("Üzemanyag-kalibráció hőm. választás"),L.T("Be"),L.T("Ki")),
            F(P,35,3,L.T("Check Engine lámpa"),L.T("Be"),L.T("Ki")),
            F(P,35,4,"PWM1","Reset",L.T("Normál")),
            F(P,35,5,"PWM2","Reset",L.T("Normál")),
            F(P,35,6,"PWM3","Reset",L.T("Normál")),
            F(P,35,7,"PWM4","Reset",L.T("Normál"))),
        new(L.T("Nyomatékváltó-zár (TCC) állapot"),
            F(P,25,0,L.T("TCC kényszerített oldás")),
            F(P,25,1,L.T("TCC szelep engedélyezés érvényes")),
            F(P,25,2,L.T("Alacsony COPETCC küszöb kiválasztva")),
            F(P,25,3,L.T("Sebesség-hiszterézis használata")),
            F(P,25,4,L.T("TCC oldó üzemmód (csúszik)")),
            F(P,25,5,L.T("TCC zárt-állító üzemmód")),
            F(P,25,6,L.T("TCC zárás folyamatban")),
            F(P,25,7,L.T("Negatív csúszás miatt zárás tiltva"))),
        new(L.T("TCC vezérlés"),
            F(A,24,0,L.T("TCC PWM bekapcsolva")),
            F(A,24,1,L.T("Oldás végrehajtása")),
            F(A,24,2,L.T("Zárás végrehajtása")),
            F(A,24,3,L.T("Minimum küszöb elérve")),
            F(A,24,4,L.T("TCC busz érvényes")),
            F(A,24,5,L.T("NDT esemény")),
            F(A,24,6,L.T("Késleltetés folyamatban")),
            F(A,24,7,L.T("Minimális gázállás elérve")))
    ];
    /// <summary>
    /// Array position equals bit position in byte 36. There are seven names, so bit 7 is never
    /// shown.
    /// </summary>
    private static readonly string[] CruiseModes = [L.T("Kikapcsolva"), L.T("Kioldva"), L.T("Készenlét"), L.T("Gyorsítás"), L.T("Visszaállítás"), L.T("Lassítás"), L.T("Aktív")];
    /// <summary>
    /// Array position equals bit position in byte 41. Reordering the array would mislabel the
    /// selector.
    /// </summary>
    private static readonly string[] Prndl = ["L (1)", "D2", "D3", "D4", "N", "R", "P/N"];
}
