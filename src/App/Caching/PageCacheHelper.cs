/*
 * Turns a captured Measurement into display text for a fault page: session status, a summary line,
 * a sorted list of FaultRow objects, and per-row detail and freeze-frame text. BuildFaultTable is
 * the hub. It filters the measurement's fault lists by source address, finds each fault's brand
 * with FaultBrand and its catalogue entries with LookupEntries, then fills each row through
 * LookupCodeText and RowDescription. The later helpers (StatusText, RoleAndModule, NumberCells,
 * BuildDetail, FreezeFrameNote) only read row fields that BuildFaultTable set. The class keeps no
 * state between calls.
 */
using System;
using System.Collections.Generic;
using Alerts;
using J1939Frames;
using Resources;

namespace App.Caching {

    internal static class PageCacheHelper {

        /// <summary>
        /// Tiêu đề trang.
        /// </summary>
        public static string TieuDeTrang { get { return Formatter.Localize(StringTable.aPA(), StringTable.aPa()); } }

        /// <summary>
        /// Chooses one of five labels. A null session gets its own label. A ChayThu session picks
        /// by whether a result exists, then by DangChay. Any other session picks by DangChay alone.
        /// </summary>
        public static string SessionStatusText(CaptureSession st, SessionResult hs) {
            if (st == null) return Formatter.Localize(StringTable.aPB(), StringTable.aPb());
            // For a ChayThu session a non-null result wins over the running flag, so a finished
            // run shows the result label even if DangChay is still true.
            if (st.ChayThu) return hs != null ? Formatter.Localize(StringTable.aPE(), StringTable.aPe()) : (st.DangChay ? Formatter.Localize(StringTable.aPG(), StringTable.aPg()) : Formatter.Localize(StringTable.aPF(), StringTable.aPf()));
            return st.DangChay ? Formatter.Localize(StringTable.aPD(), StringTable.aPd()) : Formatter.Localize(StringTable.aPC(), StringTable.aPc());
        }

        public static string FilterNote { get { return Formatter.Localize(StringTable.aPH(), StringTable.aPh()); } }

        /// <summary>
        /// Dựng danh sách mã lỗi gộp theo mã phiên đang xem; tóm tắt cho vùng đầu trang.
        /// </summary>
        /// <param name="sa">Mã phiên cần xem, truyền âm để xem tất cả.</param>
        /// <returns>Vừa bảng cho lưới vừa chuỗi tóm tắt.</returns>
        public static FaultTable BuildFaultTable(Measurement source, int sa) {
            // A null measurement is replaced by an empty one, so a page with no data still gets a
            // summary and an empty row list.
            if (source == null) {
                source = new Measurement();
            }
            // Null fault lists become empty lists, so the counts below are zero rather than
            // failing. When sa is negative these variables still point at the measurement's own
            // lists.
            List<FaultRecord> danh = source.DsLoi ?? new List<FaultRecord>();
            List<FaultRecord> cu = source.DsLoiCu ?? new List<FaultRecord>();
            List<FaultRecord> voVong = source.DsLoiVv ?? new List<FaultRecord>();
            // Any negative sa means no filter. A value of zero or more keeps only faults whose Sa
            // equals it, in all three lists.
            if (sa >= 0) {
                danh = danh.FindAll(x => x.Sa == sa);
                cu = cu.FindAll(x => x.Sa == sa);
                voVong = voVong.FindAll(x => x.Sa == sa);
            }
            // chuaBao only changes which text the summary shows when no known brand is found among
            // the active faults.
            bool chuaBao = source.DauXuong == null;
            Func<FaultRecord, string> hangCua = x => FaultBrand(source, x);
            // The first Hop entry with a matching address gives the model name. An address with no
            // entry falls back to aCY for address 0 and to GetString9 otherwise.
            Func<int, string> boxName = diaChi => {
                foreach (EcuSummary h in source.Hop) {
                    if (h.SourceAddress == diaChi) return ModuleNames.ModelName(h);
                }
                return diaChi == 0 ? StringTable.aCY() : StringTable.GetString9();
            };
            // When the box's DisplayName starts with ED, the role is its model name with square
            // brackets trimmed. Otherwise the role comes from ModuleNames.RoleName.
            Func<int, string> boxRole = diaChi => {
                foreach (EcuSummary h in source.Hop) {
                    if (h.SourceAddress == diaChi) return (h.DisplayName ?? StringTable.GetString9()).StartsWith(StringTable.ED()) ? ModuleNames.ModelName(h).Trim('[', ']') : ModuleNames.RoleName(h);
                }
                return diaChi == 0 ? Formatter.Localize(StringTable.aFt(), StringTable.aFU()) : StringTable.GetString9();
            };
            // Freeze frames are keyed by Khoa, so a later frame with the same key replaces an
            // earlier one. SoFf therefore counts distinct keys, not frames. boxesWithFf records
            // every address that has at least one frame.
            Dictionary<string, ExtendedFault> ffTheoKhoa = new Dictionary<string, ExtendedFault>();
            HashSet<int> boxesWithFf = new HashSet<int>();
            foreach (ExtendedFault f in source.Ff) {
                if (sa < 0 || f.Sa == sa) {
                    ffTheoKhoa[f.Khoa] = f;
                    boxesWithFf.Add(f.Sa);
                }
            }
            // Only boxes with an AckCounts entry under key 65229 get a mapping. Values 0 to 3 map
            // to the four DataAvailability states. Any other value leaves the box out, as if it
            // had no entry.
            Dictionary<int, DataAvailability> dm4TheoHop = new Dictionary<int, DataAvailability>();
            foreach (EcuSummary h in source.Hop) {
                int ack;
                if (!h.AckCounts.TryGetValue(65229, out ack)) continue;
                switch (ack) {
                case 0: dm4TheoHop[h.SourceAddress] = DataAvailability.ChuaCoDuLieu; break;
                case 1: dm4TheoHop[h.SourceAddress] = DataAvailability.KhongHoTro; break;
                case 2: dm4TheoHop[h.SourceAddress] = DataAvailability.TuChoi; break;
                case 3: dm4TheoHop[h.SourceAddress] = DataAvailability.Ban; break;
                }
            }
            // Collects distinct brand names, in first-seen order, from the active list only.
            // Brands that FaultLookup does not know are skipped.
            List<string> hang = new List<string>();
            foreach (FaultRecord l in danh) {
                string ma = hangCua(l);
                if (FaultLookup.IsKnownBrand(ma)) {
                    string ten = FaultLookup.BrandName(ma);
                    if (!hang.Contains(ten)) hang.Add(ten);
                }
            }
            // With known brands, the group text is aPK followed by the names joined with
            // GetString228. With none, it is aPJ when DauXuong is null and aPI otherwise.
            string hangNhom = hang.Count > 0 ? Formatter.Localize(StringTable.aPK(), StringTable.aPk()) + string.Join(StringTable.GetString228(), hang.ToArray()) : (chuaBao ? Formatter.Localize(StringTable.aPJ(), StringTable.aPj()) : Formatter.Localize(StringTable.aPI(), StringTable.aPi()));
            FaultTable ketQua = new FaultTable();
            // Every negative filter is stored as -1. For example, sa = -5 gives LocSa = -1.
            ketQua.LocSa = sa >= 0 ? sa : -1;
            // The summary is built in order: an optional address prefix (sa formatted with
            // GetString165), then the active count and brand group (or the no-fault text), then
            // stored, vô vòng and freeze-frame counts. Each count part is added only when it is
            // above zero.
            ketQua.Tom = (sa >= 0 ? Formatter.Localize(StringTable.aPL(), StringTable.aPl()) + sa.ToString(StringTable.GetString165()) + StringTable.GetString152() : StringTable.GetString9())
                + (danh.Count == 0 ? Formatter.Localize(StringTable.aPm(), StringTable.aPN()) : danh.Count.ToString() + Formatter.Localize(StringTable.aPM(), StringTable.amZ()) + hangNhom)
                + (cu.Count > 0 ? StringTable.akE() + cu.Count.ToString() + Formatter.Localize(StringTable.aPn(), StringTable.aKv()) : StringTable.GetString9())
                + (voVong.Count > 0 ? StringTable.akE() + voVong.Count.ToString() + Formatter.Localize(StringTable.aPO(), StringTable.aPO()) : StringTable.GetString9())
                + (ffTheoKhoa.Count > 0 ? StringTable.akE() + ffTheoKhoa.Count.ToString() + StringTable.aPo() : StringTable.GetString9());
            List<FaultRow> dong = new List<FaultRow>();
            // tt is the row type: 0 for active, 1 for stored, 2 for vô vòng. The list is copied
            // before sorting so the measurement's own lists are never reordered.
            Action<List<FaultRecord>, int> them = (ngon, tt) => {
                List<FaultRecord> ds = new List<FaultRecord>(ngon);
                // Active faults sort by highest catalogue level, descending, then by Sa and Spn
                // ascending. MaxLevel repeats the catalogue lookup on each comparison. Other types
                // sort by Sa, then Spn.
                if (tt == 0) ds.Sort((p, q) => { int a = MaxLevel(p, hangCua(p)), b = MaxLevel(q, hangCua(q)); return a != b ? b.CompareTo(a) : (p.Sa != q.Sa ? p.Sa.CompareTo(q.Sa) : p.Spn.CompareTo(q.Spn)); });
                else ds.Sort((p, q) => p.Sa != q.Sa ? p.Sa.CompareTo(q.Sa) : p.Spn.CompareTo(q.Spn));
                foreach (FaultRecord loi in ds) {
                    string ma = hangCua(loi);
                    List<FaultCodeEntry> thienTruoc = LookupEntries(loi, ma);
                    FaultRow dongHang = new FaultRow();
                    dongHang.Loi = loi;
                    dongHang.Tt = tt;
                    dongHang.Hang = ma;
                    dongHang.Uv = thienTruoc;
                    dongHang.TenHop = boxName(loi.Sa);
                    dongHang.VaiTro = boxRole(loi.Sa);
                    // Muc becomes the highest LevelOf among the row's catalogue entries.
                    foreach (FaultCodeEntry v in thienTruoc) dongHang.Muc = Math.Max(dongHang.Muc, FaultLookup.LevelOf(v));
                    // Rows flagged La1587 get no freeze frame and no Dm4 state. FreezeFrameNote
                    // gives them a fixed note instead.
                    if (!loi.La1587) {
                        // On a miss, TryGetValue writes null to Ff.
                        ffTheoKhoa.TryGetValue(loi.Khoa, out dongHang.Ff);
                        // On a miss, TryGetValue writes the enum's default value to Dm4. That
                        // value is then replaced with ChuaCoDuLieu only when the box has freeze
                        // frames.
                        if (!dm4TheoHop.TryGetValue(loi.Sa, out dongHang.Dm4) && boxesWithFf.Contains(loi.Sa)) {
                            dongHang.Dm4 = DataAvailability.ChuaCoDuLieu;
                        }
                    }
                    // A La1587 row's code text starts with GetString154. The looked-up code text
                    // follows, after GetString152, only when catalogue entries exist.
                    dongHang.MaTra = loi.La1587 ? StringTable.GetString154() + (thienTruoc.Count > 0 ? StringTable.GetString152() + LookupCodeText(thienTruoc, ma, loi.Spn) : StringTable.GetString9()) : LookupCodeText(thienTruoc, ma, loi.Spn);
                    dongHang.NoiDung = RowDescription(loi, thienTruoc, ma);
                    dong.Add(dongHang);
                }
            };
            // Calling order sets the row order: active rows, then stored, then vô vòng, then the
            // OEM rows added below.
            them(danh, 0);
            them(cu, 1);
            them(voVong, 2);
            int buocThu = 0;
            List<FaultRow> canXep = new List<FaultRow>();
            // OEM faults are split by OemFaultStatus.IsActive on their status: those go straight into the list with Tt
            // 0 and are counted, the rest are held in canXep and appended after them, so within
            // the OEM block the first group always precedes the second.
            foreach (OemFault oem in source.OemFaults) {
                // OEM faults follow the same address filter as the standard lists.
                if (sa >= 0 && oem.Sa != sa) continue;
                bool daXong = OemFaultStatus.IsActive(oem.St);
                // OEM rows get a placeholder FaultRecord with Spn and Fmi of -1, so the
                // address-based helpers still work. Their Uv and VaiTro are left unset.
                FaultRow dongOem = new FaultRow {
                    Oem = oem,
                    Loi = new FaultRecord { Sa = oem.Sa, Spn = -1, Fmi = -1 },
                    Tt = daXong ? 0 : 1,
                    Hang = oem.Hang,
                    TenHop = OemModuleName(source, oem),
                    MaTra = oem.Ma,
                    NoiDung = OemDescription(oem) + StringTable.GetString152() + OemFaultStatus.StatusLabel(oem.St)
                };
                if (daXong) { buocThu++; dong.Add(dongOem); } else canXep.Add(dongOem);
            }
            dong.AddRange(canXep);
            // The summary is wrapped only when OEM rows exist or a read status is present. It
            // becomes aPP + the old summary + aPp + the active OEM count + the held count, with
            // the read status appended after GetString152.
            if (buocThu + canXep.Count > 0 || !string.IsNullOrEmpty(source.OemReadStatus)) {
                ketQua.Tom = StringTable.aPP() + ketQua.Tom + StringTable.aPp() + buocThu.ToString() + Formatter.Localize(StringTable.aPQ(), StringTable.aPq()) + canXep.Count.ToString() + Formatter.Localize(StringTable.aPR(), StringTable.aPr());
                if (!string.IsNullOrEmpty(source.OemReadStatus)) ketQua.Tom += StringTable.GetString152() + source.OemReadStatus;
            }
            ketQua.Dong = dong;
            // These counts are taken after the address filter, so they match the rows shown.
            ketQua.SoDang = danh.Count;
            ketQua.SoLuu = cu.Count;
            ketQua.SoVv = voVong.Count;
            ketQua.SoFf = ffTheoKhoa.Count;
            return ketQua;
        }

        /// <summary>
        /// Tên hộp trên dòng OEM Fault.
        /// </summary>
        private static string OemModuleName(Measurement k, OemFault l) {
            // The HangHop brand is used only when the OEM fault has no brand of its own.
            string hang = null;
            if (k.HangHop != null) k.HangHop.TryGetValue(l.Sa, out hang);
            string hangBan = string.IsNullOrEmpty(l.Hang) ? hang : l.Hang;
            foreach (EcuSummary h in k.Hop) {
                if (h.SourceAddress != l.Sa) continue;
                // When the OEM fault carries a brand, a box at the same address is skipped unless
                // that brand equals the HangHop brand or, failing that, the box's own Hang.
                if (!string.IsNullOrEmpty(l.Hang) && l.Hang != (hang ?? h.Hang)) continue;
                string noiDung = ModuleNames.ModelName(h).Trim();
                // The first matching box whose trimmed model name is non-empty and does not start
                // with ED supplies the name. Otherwise the fallbacks below apply.
                if (noiDung.Length > 0 && !noiDung.StartsWith(StringTable.ED(), StringComparison.Ordinal)) return noiDung;
            }
            // Address 0 with brand GetString283 gets the fixed aPS name. Otherwise the brand's
            // display name is used, or a localized generic name when BrandName returns empty text.
            if (hangBan == StringTable.GetString283() && l.Sa == 0) return StringTable.aPS();
            string ten = FaultLookup.BrandName(hangBan);
            return ten.Length > 0 ? ten : Formatter.Localize(StringTable.aPs(), StringTable.aPT());
        }

        private static string OemDescription(OemFault l) {
            // An empty or null MoTa falls back to a localized generic description.
            if (!string.IsNullOrEmpty(l.MoTa)) return l.MoTa;
            return Formatter.Localize(StringTable.aPt(), StringTable.aPU());
        }

        /// <summary>
        /// Tên hãng của hộp có mã lỗi.
        /// </summary>
        public static string FaultBrand(Measurement k, FaultRecord l) {
            string hang;
            // A non-empty per-address brand from HangHop wins.
            if (k.HangHop != null && k.HangHop.TryGetValue(l.Sa, out hang) && hang.Length > 0) return hang;
            // Failing that, address 0 takes brand QS when DauXuong starts with iz or JA, ignoring
            // case. Every other fault gets GetString9.
            bool khopDau = k.DauXuong != null && (k.DauXuong.StartsWith(StringTable.iz(), StringComparison.OrdinalIgnoreCase) || k.DauXuong.StartsWith(StringTable.JA(), StringComparison.OrdinalIgnoreCase));
            return (l.Sa == 0 && khopDau) ? StringTable.QS() : StringTable.GetString9();
        }

        /// <summary>
        /// Chuỗi hiện lên dòng Vấn đề.
        /// </summary>
        public static string LookupCodeText(List<FaultCodeEntry> thienTruoc, string ma, int spn) {
            // With no catalogue entries, the text is the brand-specific SPN name if there is one.
            // Next comes the brand name plus wl, and last the aDc placeholder.
            if (thienTruoc.Count == 0) {
                string ngon = FaultLookup.BrandSpnName(ma, spn);
                if (ngon.Length > 0) return ngon;
                string vm = FaultLookup.BrandName(ma);
                return vm.Length > 0 ? vm + Formatter.Localize(StringTable.wl(), StringTable.wM()) : StringTable.aDc();
            }
            // Codes are collected without duplicates, keeping the order of the entries; null or
            // empty codes are skipped.
            List<string> ma1 = new List<string>();
            foreach (FaultCodeEntry v in thienTruoc) {
                if (!string.IsNullOrEmpty(v.Ma) && !ma1.Contains(v.Ma)) ma1.Add(v.Ma);
            }
            // When entries exist but none has a code, only the first entry's brand name is shown.
            if (ma1.Count == 0) return FaultLookup.BrandName(thienTruoc[0].Hang);
            // The je suffix is added only when more than one code is joined; StripBrandSuffix
            // relies on it to count brands.
            return FaultLookup.BrandCodePrefix(thienTruoc[0].Hang) + string.Join(StringTable.jE(), ma1.ToArray()) + (ma1.Count > 1 ? StringTable.je() : StringTable.GetString9());
        }

        /// <summary>
        /// Chuỗi nội dung đầy đủ ghi trên dòng mã lỗi.
        /// </summary>
        public static string RowDescription(FaultRecord l, List<FaultCodeEntry> thienTruoc, string ma) {
            string thanhPhan;
            // SID faults take their component name from SourceAddresses, using the system of the
            // fault's address. Other faults take the first entry's MoTa, or the SPN name when
            // there are no entries.
            if (l.LaSid) {
                thanhPhan = SourceAddresses.SidName(SourceAddresses.SystemOf(l.Sa), l.Spn) ?? StringTable.GetString9();
            } else {
                if (thienTruoc.Count <= 0) {
                    thanhPhan = FaultLookup.SpnName(l.Spn, ma) ?? StringTable.GetString9();
                } else {
                    thanhPhan = thienTruoc[0].MoTa ?? StringTable.GetString9();
                }
                // Entries whose Nguon starts with jf get the jG marker appended to the component
                // text.
                if (thienTruoc.Count > 0 && thienTruoc[0].Nguon.StartsWith(StringTable.jf())) thanhPhan += StringTable.jG();
            }
            string muc = FaultLookup.FmiMeaning(l.Fmi);
            // The FMI meaning is always included. It is joined after aPu when there is component
            // text, for example component + aPu + meaning, and stands alone otherwise.
            return thanhPhan.Length > 0 ? thanhPhan + StringTable.aPu() + muc : muc;
        }

        /// <summary>
        /// Mức cao nhất trong các mục của một mã lỗi.
        /// </summary>
        public static int MaxLevel(FaultRecord l, string ma) {
            // Returns 0 when no entries are found, and never less than 0.
            List<FaultCodeEntry> dt = LookupEntries(l, ma);
            int n = 0;
            foreach (FaultCodeEntry v in dt) n = Math.Max(n, FaultLookup.LevelOf(v));
            return n;
        }

        /// <summary>
        /// Danh sách các mục của một mã lỗi.
        /// </summary>
        public static List<FaultCodeEntry> LookupEntries(FaultRecord l, string ma) {
            // SID faults never have catalogue entries. Everything else is looked up by Spn, Fmi
            // and brand.
            return l != null && l.LaSid ? new List<FaultCodeEntry>() : FaultLookup.FindEntries(l.Spn, l.Fmi, ma);
        }

        /// <summary>
        /// Nhãn trạng thái theo loại dòng.
        /// </summary>
        public static string StatusText(int ten) {
            // Only types 0 and 1 get their own labels. Type 2 (vô vòng) and any other value share
            // aPw.
            switch (ten) {
                case 0: return Formatter.Localize(StringTable.aPV(), StringTable.vt());
                case 1: return Formatter.Localize(StringTable.aPv(), StringTable.aPW());
                default: return StringTable.aPw();
            }
        }

        public static string ExtendedStatusText(int ten) {
            // Labels types 0, 1, 3 and 4. Type 2 and anything else fall to apA.
            switch (ten) {
                case 0: return Formatter.Localize(StringTable.aPX(), StringTable.vt());
                case 1: return Formatter.Localize(StringTable.aPx(), StringTable.aPW());
                case 3: return Formatter.Localize(StringTable.aPY(), StringTable.aPy());
                case 4: return Formatter.Localize(StringTable.aPZ(), StringTable.aPz());
                default: return StringTable.apA();
            }
        }

        /// <summary>
        /// Viết hoa chữ cái đầu.
        /// </summary>
        public static string CapitalizeFirst(string ten) {
            // Only the first character is upper-cased, using the current culture. The rest is kept
            // as is, so "aBC" becomes "ABC" and "abc" becomes "Abc".
            if (!string.IsNullOrEmpty(ten)) {
                return char.ToUpper(ten[0]) + ten.Substring(1);
            }
            return StringTable.GetString9();
        }

        /// <summary>
        /// Tách tên hộp khỏi phần vai trò trên dòng OEM Fault.
        /// </summary>
        public static void SplitNameAndRole(string ten, out string tenHop, out string phien) {
            tenHop = ten ?? StringTable.GetString9();
            phien = StringTable.GetString9();
            string phan = StringTable.GetString9();
            // Text after the first aPu is taken as a fallback role. The cut skips five characters
            // from the match start.
            int roi = tenHop.IndexOf(StringTable.aPu(), StringComparison.Ordinal);
            if (roi >= 0) {
                phan = tenHop.Substring(roi + 5);
                tenHop = tenHop.Substring(0, roi);
            }
            int mo = tenHop.IndexOf(StringTable.JR(), StringComparison.Ordinal);
            // A JR match is used only at index 1 or later, so text that starts with JR stays
            // whole. The role begins three characters after the match.
            if (mo > 0) {
                phien = tenHop.Substring(mo + 3);
                tenHop = tenHop.Substring(0, mo);
            } else {
                phien = phan;
            }
            // When no name is left, the role text moves into the name slot and the role becomes
            // GetString9.
            if (tenHop.Length == 0) {
                tenHop = phien;
                phien = StringTable.GetString9();
            }
        }

        /// <summary>
        /// Bỏ đuôi ghép nhiều hãng trên chuỗi hiện, trả thêm số hãng.
        /// </summary>
        /// <param name="hien">Chuỗi hiện trên dòng.</param>
        /// <param name="soHang">Số hãng; mặc định 1 khi không có đuôi.</param>
        public static string StripBrandSuffix(string hien, out int soHang) {
            // Null input is treated as GetString9. The count stays 1 unless the text ends with je.
            hien = hien ?? StringTable.GetString9();
            soHang = 1;
            if (hien.EndsWith(StringTable.je(), StringComparison.Ordinal)) {
                // Exactly four characters are cut from the end. Then soHang is the number of
                // pieces split on jE. For example, "A" + jE + "B" + je gives "A" + jE + "B" and a
                // count of 2.
                hien = hien.Substring(0, hien.Length - 4);
                soHang = hien.Split(new[] { StringTable.jE() }, StringSplitOptions.None).Length;
            }
            return hien;
        }

        /// <summary>
        /// Returns eight headers. The entries ne, nF and apf are used as-is, without
        /// Formatter.Localize.
        /// </summary>
        public static string[] FaultTableHeaders() { return new[] {
            Formatter.Localize(StringTable.apa(), StringTable.apB()), Formatter.Localize(StringTable.apb(), StringTable.apC()), Formatter.Localize(StringTable.apc(), StringTable.apD()), Formatter.Localize(StringTable.apd(), StringTable.apE()), StringTable.ne(), StringTable.nF(), Formatter.Localize(StringTable.ape(), StringTable.apF()), StringTable.apf(),
        }; }

        public static string[] SourceFilterLabels() { return new[] {
            Formatter.Localize(StringTable.apG(), StringTable.apg()), Formatter.Localize(StringTable.apH(), StringTable.aph()),
        }; }

        /// <summary>
        /// Tiêu đề bảng Danh sách lỗi.
        /// </summary>
        public static string ChuBangRong { get { return Formatter.Localize(StringTable.apI(), StringTable.api()); } }

        /// <summary>
        /// Held (non-active) OEM rows get their own label. All other rows use the label for their
        /// row type.
        /// </summary>
        public static string StatusText(FaultRow thong) {
            if (thong.Oem != null && thong.Tt == 1) return Formatter.Localize(StringTable.apJ(), StringTable.apj());
            return StatusText(thong.Tt);
        }

        /// <summary>
        /// Vai trò và tên hộp kèm địa chỉ của một dòng.
        /// </summary>
        public static void RoleAndModule(FaultRow thong, out string phien, out string maSa) {
            // Box names starting with ED are replaced by a localized generic box name.
            bool laHop = (thong.TenHop ?? StringTable.GetString9()).StartsWith(StringTable.ED());
            phien = CapitalizeFirst(thong.VaiTro);
            string tenHop = laHop ? Formatter.Localize(StringTable.aKS(), StringTable.aKs()) : (thong.TenHop ?? StringTable.GetString9());
            string maSaChuoi = SourceAddresses.Label(thong.Loi.Sa);
            // When the row has no role, the box name becomes the role and the second output is
            // just the address label.
            if (phien.Length == 0) {
                phien = tenHop;
                tenHop = StringTable.GetString9();
            }
            maSa = tenHop.Length > 0 ? tenHop + StringTable.GetString152() + maSaChuoi : maSaChuoi;
        }

        /// <summary>
        /// Chuỗi số thiết bị; rỗng khi không quá một.
        /// </summary>
        public static string DeviceCountText(int dem) {
            // Counts of 1 or less, including zero and negatives, give GetString9. For example, 3
            // gives "3" followed by the localized apK text.
            return dem <= 1 ? StringTable.GetString9() : dem.ToString() + Formatter.Localize(StringTable.apK(), StringTable.apk());
        }

        public static string[] NumberCells(FaultRow thong) {
            // Standard rows give SPN (prefixed with Is for SID faults), FMI and the count text.
            // OEM rows give two aDc placeholders and their count, where a negative count shows Ir.
            if (thong.Oem == null) return new[] {
                thong.Loi.LaSid ? StringTable.Is() + thong.Loi.Spn.ToString() : thong.Loi.Spn.ToString(), thong.Loi.Fmi.ToString(), thong.Loi.NhanSoLan,
            };
            return new[] { StringTable.aDc(), StringTable.aDc(), thong.Oem.Count < 0 ? StringTable.Ir() : thong.Oem.Count.ToString() };
        }

        /// <summary>
        /// Chi tiết của một mã lỗi.
        /// </summary>
        public static FaultDetail BuildDetail(FaultRecord l, List<FaultCodeEntry> thienTruoc, string hangCua) {
            // Null entries and a null brand are normalized, so the helpers below can index and
            // compare without null checks.
            thienTruoc = thienTruoc ?? new List<FaultCodeEntry>();
            hangCua = hangCua ?? StringTable.GetString9();
            return new FaultDetail {
                DongMa = DetailCodeLine(l, thienTruoc),
                NghiaFmi = FaultLookup.FmiMeaning(l.Fmi),
                MoTa = DetailDescription(l, thienTruoc, hangCua),
                Nhan = LampText(l, thienTruoc, hangCua),
                DongHop = ModuleLine(l),
                Muc = MaxLevel(thienTruoc),
            };
        }

        /// <summary>
        /// Chi tiết của một dòng.
        /// </summary>
        public static FaultDetail BuildDetail(FaultRow thong) {
            // Standard rows are rebuilt from their fault, entries and brand. OEM rows reuse fields
            // BuildFaultTable already filled, with the OEM status label in the FMI slot.
            if (thong.Oem == null) return BuildDetail(thong.Loi, thong.Uv, thong.Hang);
            return new FaultDetail {
                DongMa = thong.MaTra,
                NghiaFmi = OemFaultStatus.StatusLabel(thong.Oem.St),
                MoTa = OemDescription(thong.Oem),
                Nhan = thong.Oem.LegacyMx ? StringTable.apl() : StringTable.apL(),
                DongHop = thong.TenHop + StringTable.GetString152() + SourceAddresses.Label(thong.Loi.Sa),
                Muc = thong.Muc,
            };
        }

        /// <summary>
        /// Mức cao nhất của một nhóm mục.
        /// </summary>
        public static int MaxLevel(List<FaultCodeEntry> thienTruoc) {
            // Returns 0 for an empty list.
            int n = 0;
            foreach (FaultCodeEntry v in thienTruoc) {
                n = Math.Max(n, FaultLookup.LevelOf(v));
            }
            return n;
        }

        /// <summary>
        /// Uses the same de-duplicated code list and je rule as LookupCodeText, then always appends
        /// NhanSo and Fmi. With no entries, only NhanSo + apM + Fmi is returned.
        /// </summary>
        public static string DetailCodeLine(FaultRecord l, List<FaultCodeEntry> thienTruoc) {
            if (thienTruoc.Count == 0) {
                return l.NhanSo + StringTable.apM() + l.Fmi.ToString();
            }
            List<string> ma1 = new List<string>();
            foreach (FaultCodeEntry v in thienTruoc) {
                if (!string.IsNullOrEmpty(v.Ma) && !ma1.Contains(v.Ma)) ma1.Add(v.Ma);
            }
            if (ma1.Count == 0) {
                return FaultLookup.BrandName(thienTruoc[0].Hang) + StringTable.afw() + l.NhanSo + StringTable.apM() + l.Fmi.ToString();
            }
            string chuoi = FaultLookup.BrandCodePrefix(thienTruoc[0].Hang) + string.Join(StringTable.jE(), ma1.ToArray());
            if (ma1.Count > 1) chuoi += StringTable.je();
            return chuoi + StringTable.afw() + l.NhanSo + StringTable.apM() + l.Fmi.ToString();
        }

        /// <summary>
        /// Unlike RowDescription, no FMI meaning is appended, because BuildDetail puts that in
        /// NghiaFmi.
        /// </summary>
        public static string DetailDescription(FaultRecord l, List<FaultCodeEntry> thienTruoc, string hangCua) {
            string noiDung;
            if (thienTruoc.Count == 0) {
                // A SID fault with no SID name gets a localized placeholder. A named one gets apn
                // appended.
                if (l.LaSid) {
                    string iso = SourceAddresses.SidName(SourceAddresses.SystemOf(l.Sa), l.Spn);
                    return iso == null ? Formatter.Localize(StringTable.apm(), StringTable.apN()) : iso + StringTable.apn();
                }
                return FaultLookup.SpnName(l.Spn, hangCua) ?? StringTable.GetString9();
            }
            noiDung = thienTruoc[0].MoTa;
            // Appends the same jG marker as RowDescription when the first entry's Nguon starts
            // with jf.
            if (thienTruoc[0].Nguon.StartsWith(StringTable.jf())) noiDung += StringTable.jG();
            return noiDung;
        }

        public static string LampText(FaultRecord l, List<FaultCodeEntry> thienTruoc, string hangCua) {
            // Only the first entry is used. Its lamp text is shown when Den is set; otherwise its
            // brand name is shown with apO.
            if (thienTruoc.Count > 0) {
                return string.IsNullOrEmpty(thienTruoc[0].Den) ? FaultLookup.BrandName(thienTruoc[0].Hang) + Formatter.Localize(StringTable.apO(), StringTable.apo()) : FaultLookup.LampText(thienTruoc[0].Den);
            }
            // With no entries, the fallbacks mirror LookupCodeText: brand SPN name, then brand
            // name plus wl, then a localized default.
            if (FaultLookup.BrandSpnName(hangCua, l.Spn).Length > 0) return FaultLookup.BrandSpnName(hangCua, l.Spn);
            if (FaultLookup.BrandName(hangCua).Length > 0) return FaultLookup.BrandName(hangCua) + Formatter.Localize(StringTable.wl(), StringTable.apP());
            return Formatter.Localize(StringTable.app(), StringTable.apQ());
        }

        public static string ModuleLine(FaultRecord l) {
            // Joins the address label and the occurrence text NhanSoLan between three localized
            // fragments.
            return Formatter.Localize(StringTable.apq(), StringTable.apR()) + SourceAddresses.Label(l.Sa) + Formatter.Localize(StringTable.apr(), StringTable.apS()) + l.NhanSoLan + Formatter.Localize(StringTable.aps(), StringTable.apT());
        }

        /// <summary>
        /// Tiêu đề hộp Chi tiết lỗi.
        /// </summary>
        public static string TieuDeFreeze { get { return StringTable.apt() + Formatter.Localize(StringTable.apU(), StringTable.apu()); } }

        /// <summary>
        /// Ghi chú về dữ liệu thu thập của một dòng lỗi.
        /// </summary>
        public static string FreezeFrameNote(FaultRow thong) {
            // Null rows, OEM rows and La1587 rows get fixed notes. Other rows are labelled from
            // the Dm4 state set in BuildFaultTable.
            if (thong == null) return Formatter.Localize(StringTable.apV(), StringTable.apv());
            if (thong.Oem != null || thong.Loi.La1587) return Formatter.Localize(StringTable.apW(), StringTable.apw());
            switch (thong.Dm4) {
                case DataAvailability.KhongHoTro: return Formatter.Localize(StringTable.apX(), StringTable.apx());
                case DataAvailability.TuChoi: return Formatter.Localize(StringTable.apY(), StringTable.apy());
                case DataAvailability.Ban: return Formatter.Localize(StringTable.apZ(), StringTable.apz());
                case DataAvailability.ChuaCoDuLieu: return Formatter.Localize(StringTable.aQA(), StringTable.aQa());
                default: return Formatter.Localize(StringTable.aQB(), StringTable.aQb());
            }
        }

        /// <summary>
        /// Values 0 to 12, 14 and 15 have labels. Any other value, such as 13, is shown as its
        /// number, so 13 gives "13".
        /// </summary>
        public static string TorqueModeText(int dem) {
            switch (dem) {
                case 0: return Formatter.Localize(StringTable.aQC(), StringTable.aQc());
                case 1: return Formatter.Localize(StringTable.aDv(), StringTable.ajF());
                case 2: return StringTable.hM();
                case 3: return StringTable.hm();
                case 4: return Formatter.Localize(StringTable.ajg(), StringTable.ajH());
                case 5: return StringTable.hn();
                case 6: return Formatter.Localize(StringTable.aQD(), StringTable.ajI());
                case 7: return StringTable.ho();
                case 8: return Formatter.Localize(StringTable.ajJ(), StringTable.ajj());
                case 9: return Formatter.Localize(StringTable.aQd(), StringTable.ajk());
                case 10: return Formatter.Localize(StringTable.aQE(), StringTable.ajl());
                case 11: return Formatter.Localize(StringTable.aQe(), StringTable.ajm());
                case 12: return Formatter.Localize(StringTable.aQF(), StringTable.aDV());
                case 14: return Formatter.Localize(StringTable.ajO(), StringTable.ajo());
                case 15: return Formatter.Localize(StringTable.Ly(), StringTable.aQf());
                default: return dem.ToString();
            }
        }

        public static string[] FreezeFrameHeaders() { return new[] {
            Formatter.Localize(StringTable.agd(), StringTable.agE()), Formatter.Localize(StringTable.aEb(), StringTable.YT()), Formatter.Localize(StringTable.aEo(), StringTable.Yq()), Formatter.Localize(StringTable.agf(), StringTable.aQG()), Formatter.Localize(StringTable.aEQ(), StringTable.Yl()), Formatter.Localize(StringTable.aQg(), StringTable.aQH()),
        }; }

        /// <summary>
        /// Returns six cells, the same count as FreezeFrameHeaders. A cell whose Co flag is false
        /// shows the aDc placeholder.
        /// </summary>
        public static string[] FreezeFrameValues(ExtendedFault tap) {
            return new[] {
                tap.CoVongQuay ? tap.VongQuay.ToString(StringTable.GetString182()) + StringTable.GetString247() + Formatter.Localize(StringTable.KX(), StringTable.Kx()) : StringTable.aDc(),
                tap.CoTai ? tap.Tai.ToString(StringTable.GetString182()) + StringTable.Jh() : StringTable.aDc(),
                tap.CoNhietNuoc ? FormatWithUnit(tap.NhietNuoc, StringTable.ki(), StringTable.GetString182()) : StringTable.aDc(),
                tap.CoTocDo ? FormatWithUnit(tap.TocDo, StringTable.Fb(), StringTable.GetString182()) : StringTable.aDc(),
                tap.CoTangAp ? FormatWithUnit(tap.TangAp, StringTable.eN(), StringTable.GetString182()) : StringTable.aDc(),
                TorqueModeText(tap.CheDoMomen),
            };
        }

        public static string OccurrenceText(ExtendedFault tap) {
            // A SoLan of 0x7F shows Ir instead of a number.
            return Formatter.Localize(StringTable.aQh(), StringTable.aQI()) + (tap.SoLan == 0x7F ? StringTable.Ir() : tap.SoLan.ToString());
        }

        private static string FormatWithUnit(double v, string don, string o) {
            // The value is converted to the display unit for the key don, then formatted with the
            // invariant culture, so the decimal separator does not depend on the user's locale.
            return UnitConverter.Convert(v, don).ToString(o, System.Globalization.CultureInfo.InvariantCulture) + StringTable.GetString247() + UnitConverter.UnitLabel(don);
        }
    }
}
