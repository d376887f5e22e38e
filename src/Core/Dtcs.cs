/*
 * Converts between diagnostic trouble codes and bit flags in a frame, where bytes 4–13 hold stored
 * codes and bytes 14–23 hold current ones. The shared Layout table ties each bit of those bytes to
 * a code number. Decode walks the bytes, looks up each set bit's code in Layout and labels it from
 * Info. Encode, used by the simulator, goes the other way: it finds a code in Layout and sets the
 * matching bit. Info is keyed by code number, and its values are record instances shared by every
 * DtcHit that Decode returns.
 */
namespace BelbeVio.Core;

/// <summary>DTC-metaadat: kód, magyar és angol leírás.</summary>
public sealed record DtcInfo(int Code, string Hu, string En);

/// <summary>Egy észlelt DTC: aktuális (Current) vagy csak tárolt.</summary>
public sealed record DtcHit(DtcInfo Info, bool Current);

/// <summary>
/// Diagnostic trouble code bit térkép.
/// </summary>
public static class Dtcs
{
    /// <summary>
    /// Ten rows, one per frame byte; the entry at index b is the code for bit b, counting from the
    /// least significant bit. For example, bit 0 of row 0 is code 21 and bit 7 is code 13. The same
    /// rows serve both the stored bytes and the current bytes. A 0 entry marks a bit with no code,
    /// and Decode ignores it. Codes 10–12 and multiples of ten do not appear, so they can be
    /// neither decoded nor encoded.
    /// </summary>
    private static readonly int[][] Layout =
    {
        new[] { 21, 19, 18, 17, 16, 15, 14, 13 },
        new[] { 29, 28, 27, 26, 25, 24, 23, 22 },
        new[] { 38, 37, 36, 35, 34, 33, 32, 31 },
        new[] { 47, 46, 45, 44, 43, 42, 41, 39 },
        new[] { 56, 55, 54, 53, 52, 51, 49, 48 },
        new[] { 65, 64, 63, 62, 61, 59, 58, 57 },
        new[] { 74, 73, 72, 71, 69, 68, 67, 66 },
        new[] { 83, 82, 81, 79, 78, 77, 76, 75 },
        new[] { 92, 91, 89, 88, 87, 86, 85, 84 },
        new[] { 0, 99, 98, 97, 96, 95, 94, 93 },     // 0 = üres slot
    };

    /// <summary>
    /// Built once, when the class is first used. ToDictionary keys each entry by Code and throws if
    /// two entries share a code, so a duplicate line here makes the type fail to initialise. The
    /// Hungarian text goes through L.T, while the English text is stored as written.
    /// </summary>
    public static readonly Dictionary<int, DtcInfo> Info = new DtcInfo[]
    {
        new(13, L.T("Motorleállító mágnesszelep – áramköri hiba"), "Engine shutoff solenoid circuit fault"),
        new(14, L.T("Hűtőfolyadék-hőmérséklet jeladó – alacsony jel (magas hőmérsékletet jelez)"), "ECT sensor circuit low (high temperature indicated)"),
        new(15, L.T("Hűtőfolyadék-hőmérséklet jeladó – magas jel (alacsony hőmérsékletet jelez)"), "ECT sensor circuit high (low temperature indicated)"),
        new(16, L.T("Járműsebesség-jeladó puffer hiba"), "Vehicle speed sensor buffer fault"),
        new(17, L.T("Nagyfelbontású (szivattyú) jel – áramköri hiba"), "High resolution circuit fault"),
        new(18, L.T("Szivattyú bütyök referenciajel hiba"), "Pump cam reference pulse error"),
        new(19, L.T("Főtengely-helyzet referenciajel hiba"), "Crankshaft position reference error"),
        new(21, L.T("Gázpedál-jeladó 1 – magas jel"), "Accelerator pedal position 1 circuit high"),
        new(22, L.T("Gázpedál-jeladó 1 – alacsony jel"), "Accelerator pedal position 1 circuit low"),
        new(23, L.T("Gázpedál-jeladó 1 – tartományon kívül"), "Accelerator pedal position 1 circuit range fault"),
        new(24, L.T("Járműsebesség-jeladó – alacsony jel (váltó kimenő fordulat)"), "Vehicle speed sensor circuit low (trans output speed signal)"),
        new(25, L.T("Gázpedál-jeladó 2 – magas jel"), "Accelerator pedal position 2 circuit high"),
        new(26, L.T("Gázpedál-jeladó 2 – alacsony jel"), "Accelerator pedal position 2 circuit low"),
        new(27, L.T("Gázpedál-jeladó 2 – tartományon kívül"), "Accelerator pedal position 2 circuit range fault"),
        new(28, L.T("Váltó fokozatválasztó nyomáskapcsoló – áramköri hiba"), "Trans range pressure switch circuit"),
        new(29, L.T("Izzítórelé hiba"), "Glow plug relay fault"),
        new(31, L.T("EGR vezérlőnyomás/BARO jeladó – alacsony jel (nagy vákuum)"), "EGR control pressure/Baro sensor circuit low (high vacuum)"),
        new(32, L.T("EGR rendszerhiba"), "EGR circuit error"),
        new(33, L.T("EGR vezérlőnyomás/BARO jeladó – magas jel"), "EGR control pressure/Baro sensor circuit high"),
        new(34, L.T("Befecskendezési időpont léptetőmotor hiba"), "Injection timing stepper motor fault"),
        new(35, L.T("Befecskendezési impulzusszélesség hiba (rövid válaszidő)"), "Injection pulse width error (response time short)"),
        new(36, L.T("Befecskendezési impulzusszélesség hiba (hosszú válaszidő)"), "Injection pulse width error (response time long)"),
        new(37, L.T("TCC fékkapcsoló beragadt (BE)"), "TCC brake switch stuck ON"),
        new(38, L.T("TCC fékkapcsoló beragadt (KI)"), "TCC brake switch stuck OFF"),
        new(39, L.T("Nyomatékváltó-zár (TCC) beragadt (KI)"), "TCC stuck OFF"),
        new(41, L.T("Fékkapcsoló – áramköri hiba"), "Brake switch circuit fault"),
        new(42, L.T("Üzemanyag-hőmérséklet jeladó – alacsony jel (magas hőmérsékletet jelez)"), "Fuel temperature circuit low (high temp indicated)"),
        new(43, L.T("Üzemanyag-hőmérséklet jeladó – magas jel (alacsony hőmérsékletet jelez)"), "Fuel temperature circuit high (low temp indicated)"),
        new(44, L.T("EGR impulzusszélesség hiba"), "EGR pulse width error"),
        new(45, L.T("EGR szellőztetőszelep hiba"), "EGR vent error"),
        new(46, L.T("Motorhiba-jelzőlámpa (MIL) – áramköri hiba"), "Malfunction indicator lamp circuit fault"),
        new(47, L.T("Szívott levegő hőmérséklet jeladó – alacsony jel (magas hőmérsékletet jelez)"), "Intake air temperature sensor circuit low (high temp indicated)"),
        new(48, L.T("Szívott levegő hőmérséklet jeladó – magas jel (alacsony hőmérsékletet jelez)"), "Intake air temperature sensor circuit high (low temp indicated)"),
        new(49, L.T("„Service Throttle Soon” lámpa – áramköri hiba"), "Service Throttle Soon lamp circuit fault"),
        new(51, L.T("PROM hiba"), "PROM error"),
        new(52, L.T("Rendszerfeszültség magas (tartósan)"), "System voltage high long"),
        new(53, L.T("Rendszerfeszültség magas"), "System voltage high"),
        new(54, L.T("PCM üzemanyag-áramkör hiba"), "PCM fuel circuit error"),
        new(55, L.T("PCM A/D átalakító hiba"), "PCM A/D fault"),
        new(56, L.T("Befecskendező szivattyú kalibrációs ellenállás hiba"), "Injection pump calibration resistor error"),
        new(57, L.T("PCM 5 V-os referencia zárlatos"), "PCM 5 volt shorted"),
        new(58, L.T("Váltóolaj-hőmérséklet jeladó – alacsony jel"), "Trans fluid temp circuit low"),
        new(59, L.T("Váltóolaj-hőmérséklet jeladó – magas jel"), "Trans fluid temp circuit high"),
        new(61, L.T("Turbó töltőnyomás-jeladó – magas jel"), "Turbo boost sensor circuit high"),
        new(62, L.T("Turbó töltőnyomás-jeladó – alacsony jel"), "Turbo boost sensor circuit low"),
        new(63, L.T("Gázpedál-jeladó 3 – magas jel"), "Accelerator pedal position 3 circuit high"),
        new(64, L.T("Gázpedál-jeladó 3 – alacsony jel"), "Accelerator pedal position 3 circuit low"),
        new(65, L.T("Gázpedál-jeladó 3 – tartományon kívül"), "Accelerator pedal position 3 circuit range fault"),
        new(66, L.T("3-2 vezérlőszelep – áramköri hiba"), "3-2 control solenoid circuit"),
        new(67, L.T("TCC szelep – áramköri hiba"), "TCC solenoid circuit"),
        new(68, L.T("Váltó belső elem csúszik"), "Trans component slipping"),
        new(69, L.T("Nyomatékváltó-zár (TCC) beragadt (BE)"), "TCC stuck ON"),
        new(71, L.T("Tempomat Set/Coast kapcsoló hiba"), "Set/Coast switch fault"),
        new(72, L.T("Járműsebesség-jel elvesztése (váltó kimenő fordulat)"), "Vehicle speed sensor circuit loss (trans output speed signal)"),
        new(73, L.T("Nyomásszabályzó szelep (PCS) – áramköri hiba"), "Pressure control solenoid circuit"),
        new(74, L.T("Váltó bemenő fordulatszám-jeladó – áramköri hiba"), "Trans input speed sensor circuit"),
        new(75, L.T("Rendszerfeszültség alacsony"), "System voltage low"),
        new(76, L.T("Tempomat Resume/Accel kapcsoló hiba"), "Resume/Accel switch fault"),
        new(77, L.T("Fokozatkapcsoló (MNP) hiba"), "MNP switch"),
        new(78, L.T("Wastegate szelep hiba"), "Wastegate solenoid fault"),
        new(79, L.T("Váltóolaj túlmelegedés"), "Trans fluid overtemp"),
        new(81, L.T("2-3 váltószelep (B) – áramköri hiba"), "2-3 shift solenoid circuit (Shift B)"),
        new(82, L.T("1-2 váltószelep (A) – áramköri hiba"), "1-2 shift solenoid circuit (Shift A)"),
        new(83, L.T("TCC PWM szelep – áramköri hiba"), "TCC PWM solenoid circuit"),
        new(84, L.T("Gázpedál-jeladó áramköri hiba"), "Accelerator pedal position circuit fault"),
        new(85, L.T("Nem definiált áttétel hiba"), "Undefined ratio error"),
        new(86, L.T("Alacsony áttétel hiba"), "Low ratio error"),
        new(87, L.T("Magas áttétel hiba"), "High ratio error"),
        new(88, L.T("TDC eltolás hiba"), "TDC offset error"),
        new(89, L.T("Maximális adaptáció – hosszú váltás"), "Maximum adapt long shift"),
        new(91, L.T("Hengerkiegyenlítési hiba – 7. henger"), "Cylinder balance fault #7 cyl"),
        new(92, L.T("Hengerkiegyenlítési hiba – 2. henger"), "Cylinder balance fault #2 cyl"),
        new(93, L.T("Hengerkiegyenlítési hiba – 6. henger"), "Cylinder balance fault #6 cyl"),
        new(94, L.T("Hengerkiegyenlítési hiba – 5. henger"), "Cylinder balance fault #5 cyl"),
        new(95, L.T("Hengerkiegyenlítési hiba – 4. henger"), "Cylinder balance fault #4 cyl"),
        new(96, L.T("Hengerkiegyenlítési hiba – 3. henger"), "Cylinder balance fault #3 cyl"),
        new(97, L.T("Hengerkiegyenlítési hiba – 1. henger"), "Cylinder balance fault #1 cyl"),
        new(98, L.T("Hengerkiegyenlítési hiba – 8. henger"), "Cylinder balance fault #8 cyl"),
        new(99, L.T("Gázpedál-jeladó 2 – 5 V-os referencia hiba"), "Accelerator pedal position 2 (5 volt reference fault)"),
    }.ToDictionary(d => d.Code);


    /// <summary>A keretben beállított DTC bitek (bit=1); a 14. bájttól aktuális, előtte tárolt hibák.</summary>
    public static List<DtcHit> Decode(byte[] frame)
    {
        // Collects every hit in frame byte order, stored bytes before current ones. The list is
        // sorted only at the end.
        var hit = new List<DtcHit>();
        // The scan stops at byte 23 and also before the frame's last byte. For a 24-byte frame, i
        // runs from 4 to 22. A current code in row 9 is therefore seen only if the frame has at
        // least 25 bytes. A frame of 5 bytes or fewer gives an empty list.
        for (int i = 4; i <= 23 && i < frame.Length - 1; i++)
        {
            // The modulo maps both halves onto the same ten rows. For example, byte 17 uses row 3,
            // just as byte 7 does.
            int[] bits = Layout[(i - 4) % 10];
            // Bytes from index 14 on carry current faults; the earlier bytes carry stored ones.
            bool current = i >= 14;
            for (int bit = 0; bit < 8; bit++)
            {
                // Shifting binds tighter than &, so this tests bit number `bit` of the byte. Clear
                // bits are skipped, and so are set bits whose slot in Layout is 0.
                if ((frame[i] >> bit & 1) == 0 || bits[bit] == 0) continue;
                int code = bits[bit];
                // A code missing from Info gets a fallback record that keeps the code number with
                // a generic label, so no set bit is dropped.
                hit.Add(new DtcHit(Info.TryGetValue(code, out var d) ? d : new(code, L.T("Ismeretlen kód"), "Unknown"), current));
            }
        }
        // OrderBy is a stable sort. If a code is both stored and current, the stored hit comes
        // first, because its byte was scanned first.
        return hit.OrderBy(h => h.Info.Code).ToList();
    }

    /// <summary>Szimulátor: DTC bitek beállítása a keretben (aktuális hibák 10 bájttal eltolva).</summary>
    public static void Encode(byte[] frame, IEnumerable<(int Code, bool Current)> codes)
    {
        // Each code is searched across all ten rows. A code not in Layout changes nothing. Bits
        // are only ORed in, so bits already set in the frame stay set; the caller must clear the
        // frame to start from empty.
        foreach (var (code, current) in codes)
            for (int idx = 0; idx < Layout.Length; idx++)
            {
                // IndexOf returns the bit position within the row, or -1 if the code is not in
                // that row.
                int bit = Array.IndexOf(Layout[idx], code);
                // Worked example: a current code 32 sits in row 2 at index 6, so frame[16] gets
                // 0x40 ORed in. A stored 32 would set the same bit in frame[6]. The frame must be
                // long enough for the computed index, up to 24 bytes for current codes, or the
                // write throws.
                if (bit >= 0) frame[4 + idx + (current ? 10 : 0)] |= (byte)(1 << bit);
            }
    }
}
