/*
 * Turns raw measurement data into display text and alert flags for a vehicle diagnostics view.
 * DiagnosticChecks holds a static catalogue of display entries. Its EvaluateItem maps an entry key
 * to a formatted reading from the measurement's value map (Gt), and falls back to a plain
 * converted lookup for keys it does not special-case. The battery entry also drives a per-instance
 * low-voltage latch, so each DiagnosticChecks instance should be fed readings from one session in
 * time order. VehicleInfoFormatter builds identification text, module status lines and the overall
 * connection status message from the same Measurement, and localizes each string through
 * Formatter.Localize.
 */
using System.Collections.Generic;
using System.Globalization;
using App.Caching;
using J1939Frames;
using Resources;
using DisplayValue = Alerts.ParameterReading;

namespace Alerts
{
    /// <summary>
    /// Holds the state of one low-voltage latch. An instance is not shared between sessions: its
    /// fields compare each reading with the previous call.
    /// </summary>
    internal sealed class DiagnosticChecks
    {
        /// <summary>
        /// Latch result returned by UpdateLowVoltageFlag. Once set, it stays set until voltage has
        /// stayed at or above the threshold for 15 session seconds, or until a DaTat state or a
        /// session restart clears it.
        /// </summary>
        private bool _acQuyThap;
        /// <summary>
        /// Power state seen on the previous call. A change between calls restarts the 15-second
        /// recovery count.
        /// </summary>
        private PowerState _acQuyTrangThai;
        /// <summary>
        /// Session second at which voltage first came back above the threshold while latched. -1
        /// means no recovery count is running.
        /// </summary>
        private double _acQuyTrenTu = -1d;
        /// <summary>
        /// Session seconds of the previous call, used to detect a restart when time goes backwards.
        /// It starts at -1, so the first call never takes that path.
        /// </summary>
        private double _acQuyGiay = -1d;

        /// <summary>
        /// Static catalogue of 21 display entries, in display order. Arguments are positional (key,
        /// two labels, unit, format, group), with optional flags set by name on some rows.
        /// EvaluateItem has special branches for several of these keys, and the others go through
        /// its generic lookup.
        /// </summary>
        public static readonly PidEntry[] EntryTable = new[]
        {
            CreateEntry(StringTable.GetString489(),  StringTable.GetString3119(), StringTable.GetString3120(), StringTable.GetString1109(), StringTable.GetString182(),  0),
            CreateEntry(StringTable.GetString503(),  StringTable.GetString3121(), StringTable.GetString3122(), StringTable.GetString1109(), StringTable.GetString182(),  0),
            CreateEntry(StringTable.GetString479(),  StringTable.GetString3123(), StringTable.GetString2534(), StringTable.GetString474(),  StringTable.GetString182(),  0),
            CreateEntry(StringTable.GetString517(),  StringTable.GetString1144(), StringTable.GetString1145(), StringTable.GetString518(),  StringTable.GetString187(),  0),
            CreateEntry(StringTable.GetString512(),  StringTable.GetString3124(), StringTable.GetString3125(), StringTable.GetString511(),  StringTable.GetString187(),  0),
            CreateEntry(StringTable.GetString3102(), StringTable.GetString3126(), StringTable.GetString3127(), StringTable.GetString494(),  StringTable.GetString1274(), 0, them: true),
            CreateEntry(StringTable.GetString3096(), StringTable.GetString3128(), StringTable.GetString3129(), StringTable.GetString494(),  StringTable.GetString182(),  0, them: true),
            CreateEntry(StringTable.GetString3103(), StringTable.GetString3130(), StringTable.GetString3131(), StringTable.GetString1109(), StringTable.GetString182(),  1),
            CreateEntry(StringTable.GetString3105(), StringTable.GetString3132(), StringTable.GetString3133(), StringTable.GetString494(),  StringTable.GetString182(),  1),
            CreateEntry(StringTable.GetString528(),  StringTable.GetString3134(), StringTable.GetString3134(), StringTable.GetString474(),  StringTable.GetString182(),  1),
            CreateEntry(StringTable.GetString527(),  StringTable.GetString3135(), StringTable.GetString3136(), StringTable.GetString474(),  StringTable.GetString182(),  1, them: true),
            CreateEntry(StringTable.GetString3099(), StringTable.GetString3137(), StringTable.GetString3138(), StringTable.GetString474(),  StringTable.GetString182(),  1),
            CreateEntry(StringTable.GetString3106(), StringTable.GetString3139(), StringTable.GetString3140(), StringTable.GetString1109(), StringTable.GetString182(),  1),
            CreateEntry(StringTable.GetString582(),  StringTable.GetString3141(), StringTable.GetString3142(), StringTable.GetString1109(), StringTable.GetString182(),  1, them: true),
            CreateEntry(StringTable.GetString3108(), StringTable.GetString3143(), StringTable.GetString3144(), StringTable.GetString574(),  StringTable.GetString182(),  1),
            CreateEntry(StringTable.GetString3104(), StringTable.GetString3145(), StringTable.GetString3146(), StringTable.GetString494(),  StringTable.GetString187(),  1),
            CreateEntry(StringTable.GetString3100(), StringTable.GetString3147(), StringTable.GetString3148(), StringTable.GetString9(),    StringTable.GetString182(),  1),
            CreateEntry(StringTable.GetString486(),  StringTable.GetString3149(), StringTable.GetString2529(), StringTable.GetString1109(), StringTable.GetString182(),  0, thayKim: true),
            CreateEntry(StringTable.GetString497(),  StringTable.GetString3150(), StringTable.GetString3151(), StringTable.GetString494(),  StringTable.GetString182(),  0, thayKim: true),
            CreateEntry(StringTable.GetString502(),  StringTable.GetString3152(), StringTable.GetString2519(), StringTable.GetString494(),  StringTable.GetString182(),  0, thayKim: true),
            CreateEntry(StringTable.GetString525(),  StringTable.GetString2521(), StringTable.GetString1265(), StringTable.GetString475(),  StringTable.GetString182(),  0, thayKim: true),
        };

        /// <summary>
        /// Maps the positional arguments onto PidEntry fields so the table rows stay on one line
        /// each. Both flags default to false when a row does not name them.
        /// </summary>
        private static PidEntry CreateEntry(string khoa, string nhanVi, string nhanEn, string dvSi, string dinhDang, int nhom, bool thayKim = false, bool them = false)
        {
            // The language field order follows the parameter order: nhanVi is stored in NhanVi and
            // nhanEn in NhanEn.
            return new PidEntry { Khoa = khoa, NhanVi = nhanVi, NhanEn = nhanEn, DvSi = dvSi, DinhDang = dinhDang, Nhom = nhom, ThayKim = thayKim, Them = them };
        }

        /// <summary>
        /// Tra mục theo khóa; null nếu khóa không có trong EntryTable.
        /// </summary>
        public static PidEntry FindEntry(string key)
        {
            // Linear scan with ordinal string equality. If two rows share a key, the first one in
            // table order is returned.
            foreach (var entry in EntryTable) { if (entry.Khoa == key) return entry; }
            return null;
        }

        /// <summary>
        /// Hysteresis latch for low battery voltage. Example in the DangNo state: 11.5 V at t=100
        /// sets the latch. 12.2 V at t=101 starts recovery at 101 and still returns true. 12.3 V at
        /// t=116 reaches 116-101=15, which clears the latch and returns false. A dip below 11.9 V
        /// at t=110 would reset the recovery start instead.
        /// </summary>
        public bool UpdateLowVoltageFlag(double volts, Measurement m)
        {
            PowerState state = m.VongQuay.TrangThai;
            // Drops the latch when the power state is DaTat, or when session seconds run
            // backwards because a new session started, so a stale flag never carries over.
            if (state == PowerState.DaTat || m.GiayPhien < _acQuyGiay) _acQuyThap = false;
            // Resets the recovery start when nothing is latched, or when the power state differs
            // from the previous call. A count begun in one state is therefore not finished in
            // another.
            if (!_acQuyThap || state != _acQuyTrangThai) _acQuyTrenTu = -1d;
            // Stored before the early return so the backwards-time check on the next call always
            // has the latest timestamp.
            _acQuyGiay = m.GiayPhien;
            _acQuyTrangThai = state;
            // In the DaTat state the flag is never raised. The timestamp and state are still
            // recorded above, so the next call compares against this one.
            if (state == PowerState.DaTat) return false;
            // The threshold depends on the state: 11.9 V while DangNo, and 10.5 V in any other
            // state that is not DaTat.
            double threshold = (state == PowerState.DangNo) ? 11.9 : 10.5;
            if (volts < threshold)
            {
                // Each reading below the threshold also discards any running recovery count, so
                // the 15 seconds must be continuous.
                _acQuyThap = true;
                _acQuyTrenTu = -1d;
            }
            else if (_acQuyThap)
            {
                // The first good reading only records the start time. The latch clears on a later
                // call once at least 15 session seconds have passed since that start.
                if (_acQuyTrenTu < 0) _acQuyTrenTu = m.GiayPhien;
                else if (m.GiayPhien - _acQuyTrenTu >= 15d) { _acQuyThap = false; _acQuyTrenTu = -1d; }
            }
            return _acQuyThap;
        }

        /// <summary>
        /// Returns the display value for one catalogue key. It first narrows the key by its length
        /// and then its first character, and only then tests full equality against the table
        /// string. A key that matches no branch reaches the generic lookup at the end, which reads
        /// Gt[key] and converts it with the given unit.
        /// </summary>
        public DisplayValue EvaluateItem(Measurement m, string key, string unit)
        {
            // Localized placeholder returned whenever none of the values a branch needs is present
            // in Gt.
            string missing = Formatter.Localize(StringTable.GetString2958(), StringTable.GetString2959());
            double first, second;
            bool hasFirst, hasSecond;

            if (key != null)
            {
                // The length and first-character switches are only a prefilter. The full equality
                // test inside each case decides the match, and a failed test breaks out to the
                // generic lookup.
                switch (key.Length)
                {
                    case 7:
                        switch (key[0])
                        {
                            case 'g':
                                if (key == StringTable.GetString3097())
                                {
                                    // Pair branches share one pattern. Each side is looked up on
                                    // its own, the result is missing only when both sides are
                                    // absent, and an absent side is shown as the GetString3021
                                    // placeholder. The two sides are joined by the GetString152
                                    // separator.
                                    hasFirst = m.Gt.TryGetValue(StringTable.GetString95(), out first);
                                    hasSecond = m.Gt.TryGetValue(StringTable.GetString96(), out second);
                                    if (!hasFirst && !hasSecond) return DisplayValue.Create(missing);
                                    // The left value is formatted with invariant culture and an
                                    // appended suffix, without unit conversion. The right value is
                                    // unit-converted and followed by a space and the unit label.
                                    string left = hasFirst ? first.ToString(StringTable.GetString1620(), CultureInfo.InvariantCulture) + StringTable.GetString3036() : StringTable.GetString3021();
                                    string right = hasSecond
                                        ? UnitConverter.Convert(second, StringTable.GetString549()).ToString(StringTable.GetString1620(), CultureInfo.InvariantCulture) + StringTable.GetString247() + UnitConverter.UnitLabel(StringTable.GetString549())
                                        : StringTable.GetString3021();
                                    return DisplayValue.Create(left + StringTable.GetString152() + right, false);
                                }
                                break;
                            case 'k':
                                if (key == StringTable.GetString3096())
                                {
                                    hasFirst = m.Gt.TryGetValue(StringTable.GetString560(), out first);
                                    hasSecond = m.Gt.TryGetValue(StringTable.GetString561(), out second);
                                    if (!hasFirst && !hasSecond) return DisplayValue.Create(missing);
                                    // Both sides go through the same unit conversion and format
                                    // string, and no unit label is appended.
                                    string left = hasFirst ? UnitConverter.Convert(first, StringTable.GetString494()).ToString(StringTable.GetString182()) : StringTable.GetString3021();
                                    string right = hasSecond ? UnitConverter.Convert(second, StringTable.GetString494()).ToString(StringTable.GetString182()) : StringTable.GetString3021();
                                    return DisplayValue.Create(left + StringTable.GetString152() + right, true);
                                }
                                break;
                        }
                        break;
                    case 8:
                        switch (key[0])
                        {
                            case 'g':
                                if (key == StringTable.GetString3098())
                                {
                                    hasFirst = m.Gt.TryGetValue(StringTable.GetString550(), out first);
                                    hasSecond = m.Gt.TryGetValue(StringTable.GetString551(), out second);
                                    if (!hasFirst && !hasSecond) return DisplayValue.Create(missing);
                                    string left = hasFirst ? UnitConverter.Convert(first, StringTable.GetString523()).ToString(StringTable.GetString182()) : StringTable.GetString3021();
                                    string right = hasSecond ? UnitConverter.Convert(second, StringTable.GetString523()).ToString(StringTable.GetString182()) : StringTable.GetString3021();
                                    return DisplayValue.Create(left + StringTable.GetString152() + right, true);
                                }
                                break;
                            case 'm':
                                if (key == StringTable.GetString3099())
                                {
                                    hasFirst = m.Gt.TryGetValue(StringTable.GetString616(), out first);
                                    hasSecond = m.Gt.TryGetValue(StringTable.GetString617(), out second);
                                    if (!hasFirst && !hasSecond) return DisplayValue.Create(missing);
                                    // Neither side is unit-converted. Both are formatted with the
                                    // same format string.
                                    return DisplayValue.Create(
                                        (hasFirst ? first.ToString(StringTable.GetString182()) : StringTable.GetString3021()) + StringTable.GetString152() +
                                        (hasSecond ? second.ToString(StringTable.GetString182()) : StringTable.GetString3021()), true);
                                }
                                break;
                            case 't':
                                if (key == StringTable.GetString3100())
                                {
                                    // TransmissionFormatter builds the whole text from the
                                    // measurement. A null result means nothing to show.
                                    string text = TransmissionFormatter.Format(m);
                                    if (text == null) return DisplayValue.Create(missing);
                                    DisplayValue result = DisplayValue.Create(text, false);
                                    // Mono is cleared on the returned value in this branch alone.
                                    result.Mono = false;
                                    return result;
                                }
                                break;
                        }
                        break;
                    case 5:
                        switch (key[0])
                        {
                            case 'a':
                                if (key == StringTable.GetString3105())
                                {
                                    // The two keys are a preference order. Because ||
                                    // short-circuits, the second key is read only when the first
                                    // is absent, and the out variable holds whichever value was
                                    // found.
                                    if (m.Gt.TryGetValue(StringTable.GetString625(), out first) || m.Gt.TryGetValue(StringTable.GetString624(), out first))
                                        return DisplayValue.Create(UnitConverter.Convert(first, StringTable.GetString494()));
                                    return DisplayValue.Create(missing);
                                }
                                break;
                            case 'd':
                                if (key == StringTable.GetString3107())
                                {
                                    hasFirst = m.Gt.TryGetValue(StringTable.GetString577(), out first);
                                    hasSecond = m.Gt.TryGetValue(StringTable.GetString620(), out second);
                                    if (!hasFirst && !hasSecond) return DisplayValue.Create(missing);
                                    // The left side is converted and carries its unit label. The
                                    // right side is shown unconverted with the GetString951
                                    // suffix.
                                    string left = hasFirst
                                        ? UnitConverter.Convert(first, StringTable.GetString1109()).ToString(StringTable.GetString182()) + UnitConverter.UnitLabel(StringTable.GetString1109())
                                        : StringTable.GetString3021();
                                    string right = hasSecond ? second.ToString(StringTable.GetString187()) + StringTable.GetString951() : StringTable.GetString3021();
                                    return DisplayValue.Create(left + StringTable.GetString152() + right, false);
                                }
                                break;
                            case 't':
                                if (key == StringTable.GetString3106())
                                {
                                    hasFirst = m.Gt.TryGetValue(StringTable.GetString610(), out first);
                                    hasSecond = m.Gt.TryGetValue(StringTable.GetString614(), out second);
                                    if (!hasFirst && !hasSecond) return DisplayValue.Create(missing);
                                    string left = hasFirst ? UnitConverter.Convert(first, StringTable.GetString1109()).ToString(StringTable.GetString182()) : StringTable.GetString3021();
                                    string right = hasSecond ? UnitConverter.Convert(second, StringTable.GetString1109()).ToString(StringTable.GetString182()) : StringTable.GetString3021();
                                    return DisplayValue.Create(left + StringTable.GetString152() + right, true);
                                }
                                break;
                        }
                        break;
                    case 14:
                        // For the battery entry, the catalogue key itself is also the Gt key, and
                        // the value is shown unconverted.
                        if (key == StringTable.GetString512())
                        {
                            if (m.Gt.TryGetValue(StringTable.GetString512(), out first))
                            {
                                DisplayValue battery = DisplayValue.Create(first);
                                // Each battery reading feeds the latch, so the warning flag on the
                                // result reflects the reading history, not just this value.
                                battery.CanhBao = UpdateLowVoltageFlag(first, m);
                                return battery;
                            }
                            // A missing battery reading cancels any running recovery count but
                            // leaves the latch as it was. The 15 seconds must then start again
                            // once readings return.
                            _acQuyTrenTu = -1d;
                            return DisplayValue.Create(missing);
                        }
                        break;
                    case 10:
                        if (key == StringTable.GetString3101())
                        {
                            hasFirst = m.Gt.TryGetValue(StringTable.GetString504(), out first);
                            hasSecond = m.Gt.TryGetValue(StringTable.GetString505(), out second);
                            if (!hasFirst && !hasSecond) return DisplayValue.Create(missing);
                            // The format strings depend on the unit system, so imperial and metric
                            // values show different numbers of digits. The left and right sides
                            // use different format pairs.
                            string left = hasFirst
                                ? UnitConverter.Convert(first, StringTable.GetString494()).ToString(UnitConverter.UseImperial ? StringTable.GetString187() : StringTable.GetString182())
                                : StringTable.GetString3021();
                            string right = hasSecond
                                ? UnitConverter.Convert(second, StringTable.GetString494()).ToString(UnitConverter.UseImperial ? StringTable.GetString1274() : StringTable.GetString187())
                                : StringTable.GetString3021();
                            return DisplayValue.Create(left + StringTable.GetString152() + right, true);
                        }
                        break;
                    case 11:
                        // Tries three keys in a fixed order, and each one has its own text form.
                        // The first one present wins.
                        if (key == StringTable.GetString528())
                        {
                            if (m.Gt.TryGetValue(StringTable.GetString530(), out first))
                                return DisplayValue.Create(first);
                            if (m.Gt.TryGetValue(StringTable.GetString529(), out first))
                                return DisplayValue.Create(first.ToString(StringTable.GetString182()) + StringTable.GetString3109() + Formatter.Localize(StringTable.GetString3110(), StringTable.GetString3111()), false);
                            if (m.Gt.TryGetValue(StringTable.GetString528(), out first))
                                return DisplayValue.Create(first.ToString(StringTable.GetString182()) + StringTable.GetString3112(), false);
                            // With none of the three values present, an active fault on either SPN
                            // produces a localized status text instead of the missing placeholder.
                            if (HasActiveFault(m, 641) || HasActiveFault(m, 2795))
                                return DisplayValue.Create(Formatter.Localize(StringTable.GetString3113(), StringTable.GetString3114()));
                            return DisplayValue.Create(missing);
                        }
                        break;
                    case 13:
                        if (key == StringTable.GetString3102())
                        {
                            if (m.Gt.TryGetValue(StringTable.GetString498(), out first))
                            {
                                // The imperial value is scaled by the fixed factor 4.01463 here
                                // instead of going through UnitConverter. The number format and
                                // suffix change with the unit system.
                                string text = !UnitConverter.UseImperial
                                    ? first.ToString(StringTable.GetString1274(), CultureInfo.InvariantCulture) + StringTable.GetString3115()
                                    : (first * 4.01463).ToString(StringTable.GetString187(), CultureInfo.InvariantCulture) + StringTable.GetString3116();
                                return DisplayValue.Create(text, false);
                            }
                            return DisplayValue.Create(missing);
                        }
                        break;
                    case 9:
                        if (key == StringTable.GetString3103())
                        {
                            // Same preference pattern as the other two-key branch: the first key
                            // found is converted with the GetString1109 unit.
                            if (m.Gt.TryGetValue(StringTable.GetString611(), out first) || m.Gt.TryGetValue(StringTable.GetString609(), out first))
                                return DisplayValue.Create(UnitConverter.Convert(first, StringTable.GetString1109()));
                            return DisplayValue.Create(missing);
                        }
                        break;
                    case 6:
                        if (key == StringTable.GetString3104())
                        {
                            if (m.Gt.TryGetValue(StringTable.GetString534(), out first))
                            {
                                // The value is converted once, then formatted with a format string
                                // chosen by UseImperial, using invariant culture.
                                double converted = UnitConverter.Convert(first, StringTable.GetString494());
                                return DisplayValue.Create(converted.ToString(UnitConverter.UseImperial ? StringTable.GetString1274() : StringTable.GetString187(), CultureInfo.InvariantCulture), true);
                            }
                            return DisplayValue.Create(missing);
                        }
                        break;
                    case 3:
                        if (key == StringTable.GetString3108())
                        {
                            hasFirst = m.Gt.TryGetValue(StringTable.GetString573(), out first);
                            hasSecond = m.Gt.TryGetValue(StringTable.GetString575(), out second);
                            if (!hasFirst && !hasSecond) return DisplayValue.Create(missing);
                            // The percentage is added only when both values exist and the first is
                            // at least 20, which also keeps the divisor away from zero. Example:
                            // first 40 and second 30 give (40-30)/40*100 = 25.
                            if (hasFirst && hasSecond && first >= 20d)
                            {
                                return DisplayValue.Create(string.Concat(
                                    first.ToString(StringTable.GetString182()),
                                    StringTable.GetString3117(),
                                    second.ToString(StringTable.GetString182()),
                                    StringTable.GetString3118(),
                                    ((first - second) / first * 100d).ToString(StringTable.GetString182()),
                                    StringTable.GetString951()), false);
                            }
                            // Without the percentage, the branch falls back to the pair pattern,
                            // joined by the GetString3117 separator.
                            return DisplayValue.Create(
                                (hasFirst ? first.ToString(StringTable.GetString182()) : StringTable.GetString3021()) + StringTable.GetString3117() +
                                (hasSecond ? second.ToString(StringTable.GetString182()) : StringTable.GetString3021()), true);
                        }
                        break;
                }
            }
            // Generic path for every key without a special branch, and for special-case keys that
            // failed their equality test. The value is converted with the caller's unit.
            if (m.Gt.TryGetValue(key, out first))
            {
                return DisplayValue.Create(UnitConverter.Convert(first, unit));
            }
            return DisplayValue.Create(missing);
        }

        /// <summary>
        /// True if any fault entry has the given SPN and LaSid set to false. A null fault list
        /// counts as no faults.
        /// </summary>
        public static bool HasActiveFault(Measurement m, int spn)
        {
            if (m.DsLoi != null) foreach (var f in m.DsLoi) if (!f.LaSid && f.Spn == spn) return true;
            return false;
        }

        /// <summary>
        /// Returns the worst level among faults with this SPN: 2 when the FMI equals fmiError, 1
        /// when it equals either warning FMI, and 0 otherwise. The error test runs first, so an FMI
        /// that equals both counts as 2.
        /// </summary>
        public static int GetFaultSeverity(Measurement m, int spn, int fmiError, int fmiWarnA, int fmiWarnB, out string detail)
        {
            int worst = 0;
            // When no fault reaches level 1, the detail keeps this initial string and the result
            // is 0.
            detail = StringTable.GetString9();
            if (m.DsLoi != null) foreach (var f in m.DsLoi)
            {
                if (!f.LaSid && f.Spn == spn)
                {
                    int level;
                    if (f.Fmi == fmiError) level = 2;
                    else if (f.Fmi == fmiWarnA || f.Fmi == fmiWarnB) level = 1;
                    else level = 0;
                    // Strict > means the detail comes from the first fault that reaches the
                    // winning level. A later fault at the same level does not replace it.
                    if (level > worst) { worst = level; detail = StringTable.GetString870() + spn + StringTable.GetString868() + f.Fmi; }
                }
            }
            return worst;
        }
    }

    /// <summary>
    /// Định dạng thông tin nhận dạng xe và trạng thái kết nối.
    /// </summary>
    internal static class VehicleInfoFormatter
    {
        /// <summary>
        /// Row count for BuildInfoRows. Its rows, vals and statuses arrays must each have exactly
        /// this many entries in matching order.
        /// </summary>
        public const int SO_DONG = 10;

        /// <summary>
        /// When the description is empty and the read status equals either of two table strings, a
        /// fixed table string is returned. In every other case, including an empty description with
        /// another status, the result comes from CalibrationParser.Describe.
        /// </summary>
        public static string CalibrationDisplay(Measurement m)
        {
            if (string.IsNullOrEmpty(m.CalibrationDescription))
            {
                var st = m.CalibrationReadStatus;
                if (st == StringTable.GetString2919() || st == StringTable.GetString2917())
                    return StringTable.GetString3153();
            }
            return CalibrationParser.Describe(m.CalibrationDescription);
        }

        public static string SoftwareVersionText(Measurement m)
        {
            // Joins the software version and MaCal with a separator when both are present. When
            // one is missing, the other is shown alone (MaCal with a suffix). Null is returned
            // when both are null.
            if (m.PhienBanPm == null) return m.MaCal == null ? null : m.MaCal + StringTable.GetString3154();
            if (m.MaCal == null) return m.PhienBanPm;
            return m.PhienBanPm + StringTable.GetString3155() + m.MaCal;
        }

        /// <summary>
        /// Picks one status text for one module and one PGN, in this order. No module with that
        /// source address gives a not-found text, or a different text while passive during the
        /// first 10 session seconds. A PGN in the module's Pgns gives a received text. A known ack
        /// count of 3, 1 or 2 gives its own text. Anything else gives the active or passive
        /// fallback.
        /// </summary>
        public static string ModuleStatus(Measurement m, int sourceAddress, int pgn, string label, bool passive)
        {
            EcuSummary module = null;
            // The first module in Hop with a matching source address is used, and any later
            // duplicates are ignored.
            if (m.Hop != null) foreach (var z in m.Hop) if (z.SourceAddress == sourceAddress) { module = z; break; }
            if (module == null)
                return (passive && m.GiayPhien < 10)
                    ? Formatter.Localize(StringTable.GetString3160(), StringTable.GetString3161())
                    : Formatter.Localize(StringTable.GetString3156() + label + StringTable.GetString3157(),
                                         StringTable.GetString3158() + label + StringTable.GetString3159());
            if (module.Pgns.Contains(pgn))
                return Formatter.Localize(StringTable.GetString3162() + label + StringTable.GetString3163(), StringTable.GetString3164() + label);
            if (module.AckCounts.TryGetValue(pgn, out int ack))
            {
                // Ack count 3 is the only case that also depends on passive. Counts other than 1,
                // 2 and 3 fall through to the final texts.
                if (ack == 3)
                    return passive
                        ? Formatter.Localize(StringTable.GetString3162() + label + StringTable.GetString3167(), StringTable.GetString3162() + label + StringTable.GetString3168())
                        : Formatter.Localize(StringTable.GetString3162() + label + StringTable.GetString3165(), StringTable.GetString3162() + label + StringTable.GetString3166());
                if (ack == 1)
                    return Formatter.Localize(StringTable.GetString3162() + label + StringTable.GetString3169(), StringTable.GetString3170() + label + StringTable.GetString3171());
                if (ack == 2)
                    return Formatter.Localize(StringTable.GetString3162() + label + StringTable.GetString3172(), StringTable.GetString3162() + label + StringTable.GetString3173());
            }
            if (!passive)
                return Formatter.Localize(StringTable.GetString3162() + label + StringTable.GetString3174(), StringTable.GetString3175() + label);
            return Formatter.Localize(StringTable.GetString3176() + label + StringTable.GetString1513(), StringTable.GetString3177() + label + StringTable.GetString1513());
        }

        /// <summary>
        /// Returns null when the make cannot be found from the VIN. Otherwise it returns the make,
        /// with the catalogue model appended after a space when one exists.
        /// </summary>
        public static string VehicleModel(string vin, bool replay = false)
        {
            string make = VinDecoder.GetMake(vin);
            if (make == null) return null;
            string model = VehicleCatalog.GetModelName(vin, replay);
            if (model == null) return make;
            return make + StringTable.GetString247() + model;
        }

        /// <summary>
        /// Builds a one-line title from up to four parts (model and year, family and MaEcm, VIN,
        /// module count). The separator is added only once something is already in the builder, so
        /// missing parts leave no stray separators. With nothing known, the result is an empty
        /// string.
        /// </summary>
        public static string VehicleTitle(Measurement m)
        {
            var b = new System.Text.StringBuilder();
            string model = VehicleModel(m.Vin, m.MocPhatLaiMs.HasValue), family;
            if (model != null)
            {
                int year = ModelYear(m.Vin);
                b.Append(model);
                // A year of 0 means the VIN gave no model year, so none is shown.
                if (year > 0) b.Append(' ').Append(year);
            }
            family = GetVehicleFamily(m.DauXuong);
            if (family != null)
            {
                if (b.Length > 0) b.Append(StringTable.GetString152());
                b.Append(family);
                if (!string.IsNullOrEmpty(m.MaEcm)) b.Append(' ').Append(m.MaEcm);
            }
            if (m.Vin != null)
            {
                if (b.Length > 0) b.Append(StringTable.GetString152());
                b.Append(m.Vin);
            }
            int n = 0;
            // Counts the modules in Hop whose source address is below 248. The singular or plural
            // label is picked from that count.
            if (m.Hop != null) foreach (var hp in m.Hop) if (hp.SourceAddress < 248) n++;
            if (n > 0)
            {
                if (b.Length > 0) b.Append(StringTable.GetString152());
                b.Append(n).Append(Formatter.Localize(
                    StringTable.GetString3178(), n == 1 ? StringTable.GetString3180() : StringTable.GetString3179()));
            }
            return b.ToString();
        }

        public static string TieuDeXeNho
        {
            get
            {
                return Formatter.Localize(StringTable.GetString3181(), StringTable.GetString3182());
            }
        }

        /// <summary>
        /// Fills two parallel 7-element arrays for a detail view. labels[i] describes values[i], so
        /// both arrays must change together. A value may be null when its data is missing.
        /// </summary>
        public static void GetDetailRows(Measurement m, out string[] labels, out string[] values)
        {
            string title = null;
            string model = VehicleModel(m.Vin, m.MocPhatLaiMs.HasValue);
            if (model != null)
            {
                int year = ModelYear(m.Vin);
                // Unlike VehicleTitle, this joins the model and year with GetString247, and uses
                // GetString9 when there is no year.
                title = model + (year > 0 ? StringTable.GetString247() + year.ToString() : StringTable.GetString9());
            }
            labels = new[] {
                Formatter.Localize(StringTable.GetString3183(), StringTable.GetString3184()),
                StringTable.GetString3185(),
                Formatter.Localize(StringTable.GetString3186(), StringTable.GetString3187()),
                Formatter.Localize(StringTable.GetString3188(), StringTable.GetString3189()),
                Formatter.Localize(StringTable.GetString3190(), StringTable.GetString3191()),
                Formatter.Localize(StringTable.GetString3192(), StringTable.GetString3193()),
                Formatter.Localize(StringTable.GetString3194(), StringTable.GetString2547())
            };
            values = new[] { title, m.Vin, m.SoMay, m.MaEcm, SoftwareVersionText(m), m.HopSo, CalibrationDisplay(m) };
        }

        /// <summary>
        /// The checks run in priority order, and the first match sets both the text and the colour.
        /// The order is: not connected, not receiving, then (live only) at least 3 s without
        /// frames, then a stale engine reading of at least 3000 ms, and finally the engine state
        /// text. Playback skips both staleness checks.
        /// </summary>
        public static string GetStatusMessage(bool connected, bool receiving, bool playback, Measurement m, out IndicatorColor color)
        {
            if (!connected)
            {
                color = IndicatorColor.Mo;
                return Formatter.Localize(StringTable.GetString3195(), StringTable.GetString3196());
            }
            if (!receiving)
            {
                color = IndicatorColor.Mo;
                return !playback
                    ? Formatter.Localize(StringTable.GetString3197(), StringTable.GetString3198())
                    : Formatter.Localize(StringTable.GetString3199(), StringTable.GetString3200());
            }
            if (!playback && m != null && m.GiayKhongKhung >= 3d)
            {
                color = IndicatorColor.Vang;
                return Formatter.Localize(StringTable.GetString3201(), StringTable.GetString3202())
                    + m.GiayKhongKhung.ToString(StringTable.GetString182())
                    + Formatter.Localize(StringTable.GetString3203(), StringTable.GetString3204())
                    + (m.LoiDoc != 0 ? Formatter.Localize(StringTable.GetString3205(), StringTable.GetString3206()) + m.LoiDoc.ToString() : StringTable.GetString9())
                    + Formatter.Localize(StringTable.GetString3207(), StringTable.GetString3208());
            }
            // With no measurement, a default reading is used, so the state checks below can still
            // run.
            EngineReading reading = m != null ? m.VongQuay : default(EngineReading);
            if (!playback && reading.TuoiMauMs >= 3000d)
            {
                color = IndicatorColor.Vang;
                return Formatter.Localize(StringTable.GetString3209(), StringTable.GetString3210())
                    + m.GiayKhongRpm.ToString(StringTable.GetString182())
                    + Formatter.Localize(StringTable.GetString3211(), StringTable.GetString3212());
            }
            bool running = reading.TrangThai == PowerState.DangNo;
            bool stopped = reading.TrangThai == PowerState.DaTat;
            string text = running
                ? Formatter.Localize(StringTable.GetString3217(), StringTable.GetString3218())
                : stopped
                ? Formatter.Localize(StringTable.GetString3215(), StringTable.GetString3216())
                : Formatter.Localize(StringTable.GetString3213(), StringTable.GetString3214());
            // RPM is appended only while running and only when a value is present.
            if (running && reading.Rpm.HasValue)
                text = text + StringTable.GetString152() + reading.Rpm.Value.ToString(StringTable.GetString182()) + Formatter.Localize(StringTable.GetString226(), StringTable.GetString949());
            if (playback)
            {
                color = IndicatorColor.Diem;
                // In playback the colour is Diem and the state text gets a prefix. The stopped
                // override below does not apply.
                return Formatter.Localize(StringTable.GetString3219(), StringTable.GetString3220()) + text;
            }
            color = running ? IndicatorColor.Xanh : IndicatorColor.Mo;
            // In live mode, a stopped engine with GhiMo false replaces the state text with its own
            // message, keeping the Mo colour set above.
            if (stopped && !m.GhiMo)
                return Formatter.Localize(StringTable.GetString3221(), StringTable.GetString3222());
            return text;
        }

        /// <summary>
        /// Returns null unless the catalogue has an entry with DongCo set. The displacement part is
        /// added only when DungTich is set, and the localized suffix is always added.
        /// </summary>
        public static string EngineSpec(string vin, bool replay = false)
        {
            VehicleCatalogEntry entry = VehicleCatalog.Find(vin, replay);
            if (entry == null || entry.DongCo == null) return null;
            return entry.DongCo
                + (entry.DungTich != null ? StringTable.GetString152() + entry.DungTich + StringTable.GetString3223() : StringTable.GetString9())
                + Formatter.Localize(StringTable.GetString3224(), StringTable.GetString3225());
        }

        /// <summary>
        /// Maps the 10th VIN character, upper-cased, to a year by its position in a table string.
        /// Positions 0-20 give 2010-2030 and positions from 21 give 2001 onward, so position 5
        /// gives 2015 and position 25 gives 2005. A year more than one past the current year is
        /// moved back 30. A short VIN or an unknown character gives 0.
        /// </summary>
        public static int ModelYear(string vin)
        {
            if (vin == null || vin.Length < 10) return 0;
            int index = StringTable.GetString3226().IndexOf(char.ToUpperInvariant(vin[9]));
            if (index < 0) return 0;
            int year = index < 21 ? 2010 + index : 2001 + (index - 21);
            if (year > System.DateTime.Now.Year + 1) year -= 30;
            return year;
        }

        public static string GetVehicleFamily(string code)
        {
            if (code == null) return null;
            // Trimmed and upper-cased for prefix matching only. The checks run in order and the
            // first matching prefix wins, so overlapping prefixes depend on this order.
            string u = code.Trim().ToUpperInvariant();
            if (u.StartsWith(StringTable.GetString935()) || u.StartsWith(StringTable.GetString936()))
                return StringTable.GetString1460();
            if (u.StartsWith(StringTable.GetString1712()))
                return StringTable.GetString3227();
            if (u.StartsWith(StringTable.GetString1720()) || u.StartsWith(StringTable.GetString1717()))
                return StringTable.GetString1797();
            if (u.StartsWith(StringTable.GetString1701()) || u.StartsWith(StringTable.GetString1940()))
                return StringTable.GetString1808();
            if (u.StartsWith(StringTable.GetString1947()) || u.StartsWith(StringTable.GetString3228()))
                return StringTable.GetString1784();
            if (u.StartsWith(StringTable.GetString1948()))
                return StringTable.GetString1785();
            if (u.StartsWith(StringTable.GetString1463()))
                return StringTable.GetString1464();
            // An unmatched code is returned trimmed but with its original case.
            return code.Trim();
        }

        /// <summary>
        /// Builds the 10 information rows. Each row has a label, a value that may be null and a
        /// status text from ModuleStatus or fixed localized text. Row k takes rows[k], vals[k] and
        /// statuses[k], so the three arrays must keep the same order.
        /// </summary>
        public static FaultInfo[] BuildInfoRows(Measurement m, bool passive)
        {
            string vehicleText = null;
            bool replay = m.MocPhatLaiMs.HasValue;
            string model = VehicleModel(m.Vin, replay);
            if (model != null)
            {
                int year = ModelYear(m.Vin);
                VehicleCatalogEntry entry = VehicleCatalog.Find(m.Vin, replay);
                // The series is shown only when the catalogue entry has both Series and Model.
                string series = entry != null && entry.Series != null && entry.Model != null
                    ? StringTable.GetString251() + entry.Series + StringTable.GetString8() : StringTable.GetString9();
                vehicleText = model + series + (year > 0
                    ? Formatter.Localize(StringTable.GetString3229(), StringTable.GetString3230()) + year.ToString()
                    : StringTable.GetString9());
            }
            string calibrationText = CalibrationDisplay(m), throttleText = null, loadText = null;
            if (m.Gt.TryGetValue(StringTable.GetString97(), out double throttle))
            {
                Dictionary<string, double> page;
                // True when page 23 is absent or lacks the key, and page 49 has it. In that case a
                // localized suffix marks where the value came from.
                bool fromPage49 = (!m.GtHop.TryGetValue(23, out page) || !page.ContainsKey(StringTable.GetString97()))
                    && m.GtHop.TryGetValue(49, out page) && page.ContainsKey(StringTable.GetString97());
                throttleText = UnitConverter.Convert(throttle, StringTable.GetString549()).ToString(StringTable.GetString3231(), CultureInfo.InvariantCulture)
                    + StringTable.GetString247() + UnitConverter.UnitLabel(StringTable.GetString549())
                    + (fromPage49 ? Formatter.Localize(StringTable.GetString3232(), StringTable.GetString3233()) : StringTable.GetString9());
            }
            else if (m.Gt.TryGetValue(StringTable.GetString96(), out throttle))
            {
                throttleText = UnitConverter.Convert(throttle, StringTable.GetString549()).ToString(StringTable.GetString3231(), CultureInfo.InvariantCulture)
                    + StringTable.GetString247() + UnitConverter.UnitLabel(StringTable.GetString549())
                    + Formatter.Localize(StringTable.GetString3234(), StringTable.GetString3235());
            }

            if (m.Gt.TryGetValue(StringTable.GetString95(), out double load))
                loadText = load.ToString(StringTable.GetString3231(), CultureInfo.InvariantCulture) + StringTable.GetString3036();

            var rows = new[] {
                Formatter.Localize(StringTable.GetString3236(), StringTable.GetString3184()),
                StringTable.GetString3185(),
                Formatter.Localize(StringTable.GetString3237(), StringTable.GetString2528()),
                Formatter.Localize(StringTable.GetString3238(), StringTable.GetString3239()),
                Formatter.Localize(StringTable.GetString3188(), StringTable.GetString3189()),
                Formatter.Localize(StringTable.GetString3240(), StringTable.GetString3241()),
                Formatter.Localize(StringTable.GetString3194(), StringTable.GetString2547()),
                Formatter.Localize(StringTable.GetString3192(), StringTable.GetString1989()),
                Formatter.Localize(StringTable.GetString3242(), StringTable.GetString3243()),
                Formatter.Localize(StringTable.GetString3244(), StringTable.GetString3245())
            };
            // Row 2 prefers the family derived from DauXuong and uses EngineSpec only when that
            // yields null.
            var vals = new[] { vehicleText, m.Vin, GetVehicleFamily(m.DauXuong) ?? EngineSpec(m.Vin, replay), m.SoMay, m.MaEcm,
                               SoftwareVersionText(m), calibrationText, m.HopSo, throttleText, loadText };
            string okt = StringTable.GetString2960();
            string tcmLabel = Formatter.Localize(StringTable.GetString3246(), StringTable.GetString3247());
            // Computed once because the same status text is shown on four of the rows.
            string engineStatus = ModuleStatus(m, 0, 65259, okt, passive);
            string twin = passive ? Formatter.Localize(StringTable.GetString3250(), StringTable.GetString3251())
                                  : Formatter.Localize(StringTable.GetString3248(), StringTable.GetString3249());
            // The first two rows share one fixed text chosen by passive. Rows 5, 7 and 9 query
            // other PGN or source-address pairs, and row 8 uses fixed text.
            var statuses = new[] {
                twin, twin,
                engineStatus, engineStatus,
                engineStatus, ModuleStatus(m, 0, 65242, okt, passive),
                engineStatus,
                ModuleStatus(m, 3, 65259, tcmLabel, passive),
                passive ? Formatter.Localize(StringTable.GetString3254(), StringTable.GetString3255()) : Formatter.Localize(StringTable.GetString3252(), StringTable.GetString3253()),
                ModuleStatus(m, 0, 65253, okt, passive)
            };
            var arr = new FaultInfo[SO_DONG];
            for (int k = 0; k < SO_DONG; k++)
                arr[k] = new FaultInfo { Nhan = rows[k], Value = vals[k], Reason = statuses[k],
                                          LaVietDiesel = k == 6 && CalibrationParser.IsVietDiesel(m.CalibrationDescription) };
            return arr;
        }
    }
}
