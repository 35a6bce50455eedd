/*
 * Serves a fixed table of strings by lazily decoding slices of one shared UTF-8 byte array and
 * caching each result in a shared string array. Each public accessor owns one cache slot and one
 * hard-coded byte range. On its first call the slot is null, so the accessor passes slot, start
 * offset and byte count to the private decoder, which decodes the range, stores the string in the
 * slot and returns it. Later calls return the stored string without touching the byte array. Both
 * static arrays are shared by every accessor and must be assigned before any accessor runs. The
 * ranges are laid end to end in slot order, so each offset equals the previous offset plus the
 * previous length.
 */
namespace ala {
    [global::System.Runtime.InteropServices.StructLayoutAttribute(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet=global::System.Runtime.InteropServices.CharSet.Auto)]
    internal partial class atx {
        /// <summary>
        /// Source bytes for every string served here, read as UTF-8. The last range starts at 10935
        /// and spans 74 bytes, so this array needs at least 11009 bytes or the final accessor's
        /// first decode throws. Within this class it is only read, and only on a cache miss.
        /// </summary>
        internal static byte[] axc;

        /// <summary>
        /// Cache with one slot per accessor, indexed 0 through 374, so it needs at least 375
        /// elements. A null slot means the string has not been decoded yet. Only axe writes to it
        /// here. It must be non-null before any accessor runs, because each accessor reads it even
        /// when its string is already cached.
        /// </summary>
        internal static string[] axd;

        /// <summary>
        /// Decodes length bytes of axc starting at offset, stores the string in axd[index] and
        /// returns it. Nothing here checks that index and range belong together; each accessor's
        /// literal arguments are what tie one slot to one range. Calling it again for a filled slot
        /// simply decodes again and overwrites the slot with an equal string.
        /// </summary>
        private static string axe(int index, int offset, int length) {
            // Throws ArgumentOutOfRangeException when offset or length is negative or when offset
            // plus length passes the end of axc. In that case nothing is stored, so the slot stays
            // null and the next call retries. Invalid byte sequences become replacement characters
            // rather than failing. A string decoded from n bytes has at most n characters.
            string value = global::System.Text.Encoding.UTF8.GetString(global::ala.atx.axc, offset, length);
            // Storing before returning is what turns every later call into a plain array read. If
            // two threads both find the slot null, each decodes and the later store replaces the
            // earlier one with an equal string.
            global::ala.atx.axd[index] = value;
            // Returns the reference it just stored, so the first caller and later callers share
            // one instance unless a concurrent decode replaced it.
            return value;
        }

        /// <summary>
        /// Slot 0 covers bytes 0 through 22 (offset 0, length 23). On the cached path axd[0] is
        /// read twice, once for the null test and once as the result. Every accessor below has this
        /// same shape with its own slot and range.
        /// </summary>
        public static string A() {
            // The slot number appears three times and all three must agree. Otherwise the null
            // test would watch one slot while axe fills another, and this range would be decoded
            // on every call.
            return global::ala.atx.axd[0] == null ? global::ala.atx.axe(0, 0, 23) : global::ala.atx.axd[0];
        }

        /// <summary>
        /// Slot 1 starts at 23 because slot 0 ends there: 0 + 23 = 23. Its 3 bytes run through
        /// index 25.
        /// </summary>
        public static string a() {
            return global::ala.atx.axd[1] == null ? global::ala.atx.axe(1, 23, 3) : global::ala.atx.axd[1];
        }

        /// <summary>
        /// Offset 26 is 23 + 3, which continues the end-to-end layout. Its 14 bytes run through 39,
        /// so slot 3 begins at 40.
        /// </summary>
        public static string B() {
            return global::ala.atx.axd[2] == null ? global::ala.atx.axe(2, 26, 14) : global::ala.atx.axd[2];
        }

        /// <summary>
        /// Slot 3 reads 15 bytes from 40, ending at 54, and slot 4 picks up at 55.
        /// </summary>
        public static string b() {
            return global::ala.atx.axd[3] == null ? global::ala.atx.axe(3, 40, 15) : global::ala.atx.axd[3];
        }

        public static string C() {
            return global::ala.atx.axd[4] == null ? global::ala.atx.axe(4, 55, 15) : global::ala.atx.axd[4];
        }

        /// <summary>
        /// Slot 5 spans 23 bytes from 70, so 70 + 23 = 93 is where slot 6 starts.
        /// </summary>
        public static string c() {
            return global::ala.atx.axd[5] == null ? global::ala.atx.axe(5, 70, 23) : global::ala.atx.axd[5];
        }

        public static string D() {
            return global::ala.atx.axd[6] == null ? global::ala.atx.axe(6, 93, 17) : global::ala.atx.axd[6];
        }

        public static string d() {
            return global::ala.atx.axd[7] == null ? global::ala.atx.axe(7, 110, 13) : global::ala.atx.axd[7];
        }

        /// <summary>
        /// Slot 8 reads 22 bytes at 123, and the next range begins at 145.
        /// </summary>
        public static string E() {
            return global::ala.atx.axd[8] == null ? global::ala.atx.axe(8, 123, 22) : global::ala.atx.axd[8];
        }

        public static string e() {
            return global::ala.atx.axd[9] == null ? global::ala.atx.axe(9, 145, 10) : global::ala.atx.axd[9];
        }

        public static string F() {
            return global::ala.atx.axd[10] == null ? global::ala.atx.axe(10, 155, 9) : global::ala.atx.axd[10];
        }

        public static string f() {
            return global::ala.atx.axd[11] == null ? global::ala.atx.axe(11, 164, 14) : global::ala.atx.axd[11];
        }

        /// <summary>
        /// Slot 12: 24 bytes from 178, ending before 202, which is slot 13's offset.
        /// </summary>
        public static string G() {
            return global::ala.atx.axd[12] == null ? global::ala.atx.axe(12, 178, 24) : global::ala.atx.axd[12];
        }

        public static string g() {
            return global::ala.atx.axd[13] == null ? global::ala.atx.axe(13, 202, 19) : global::ala.atx.axd[13];
        }

        public static string H() {
            return global::ala.atx.axd[14] == null ? global::ala.atx.axe(14, 221, 16) : global::ala.atx.axd[14];
        }

        public static string h() {
            return global::ala.atx.axd[15] == null ? global::ala.atx.axe(15, 237, 14) : global::ala.atx.axd[15];
        }

        public static string I() {
            return global::ala.atx.axd[16] == null ? global::ala.atx.axe(16, 251, 13) : global::ala.atx.axd[16];
        }

        public static string i() {
            return global::ala.atx.axd[17] == null ? global::ala.atx.axe(17, 264, 12) : global::ala.atx.axd[17];
        }

        public static string J() {
            return global::ala.atx.axd[18] == null ? global::ala.atx.axe(18, 276, 14) : global::ala.atx.axd[18];
        }

        public static string j() {
            return global::ala.atx.axd[19] == null ? global::ala.atx.axe(19, 290, 15) : global::ala.atx.axd[19];
        }

        public static string K() {
            return global::ala.atx.axd[20] == null ? global::ala.atx.axe(20, 305, 16) : global::ala.atx.axd[20];
        }

        public static string k() {
            return global::ala.atx.axd[21] == null ? global::ala.atx.axe(21, 321, 18) : global::ala.atx.axd[21];
        }

        /// <summary>
        /// Slot 22 covers 339 through 358 (20 bytes), and slot 23 begins at 359.
        /// </summary>
        public static string L() {
            return global::ala.atx.axd[22] == null ? global::ala.atx.axe(22, 339, 20) : global::ala.atx.axd[22];
        }

        /// <summary>
        /// Slot 23 reads only 8 bytes (359 through 366), so its string has at most 8 characters.
        /// </summary>
        public static string l() {
            return global::ala.atx.axd[23] == null ? global::ala.atx.axe(23, 359, 8) : global::ala.atx.axd[23];
        }

        /// <summary>
        /// Slot 24: 11 bytes from 367, and 367 + 11 = 378 is slot 25's start.
        /// </summary>
        public static string M() {
            return global::ala.atx.axd[24] == null ? global::ala.atx.axe(24, 367, 11) : global::ala.atx.axd[24];
        }

        public static string m() {
            return global::ala.atx.axd[25] == null ? global::ala.atx.axe(25, 378, 14) : global::ala.atx.axd[25];
        }

        /// <summary>
        /// Slot 26 spans 27 bytes from 392, ending at 418, and the next offset is 419.
        /// </summary>
        public static string N() {
            return global::ala.atx.axd[26] == null ? global::ala.atx.axe(26, 392, 27) : global::ala.atx.axd[26];
        }

        public static string n() {
            return global::ala.atx.axd[27] == null ? global::ala.atx.axe(27, 419, 13) : global::ala.atx.axd[27];
        }

        public static string O() {
            return global::ala.atx.axd[28] == null ? global::ala.atx.axe(28, 432, 10) : global::ala.atx.axd[28];
        }

        public static string o() {
            return global::ala.atx.axd[29] == null ? global::ala.atx.axe(29, 442, 10) : global::ala.atx.axd[29];
        }

        public static string P() {
            return global::ala.atx.axd[30] == null ? global::ala.atx.axe(30, 452, 16) : global::ala.atx.axd[30];
        }

        public static string p() {
            return global::ala.atx.axd[31] == null ? global::ala.atx.axe(31, 468, 14) : global::ala.atx.axd[31];
        }

        public static string Q() {
            return global::ala.atx.axd[32] == null ? global::ala.atx.axe(32, 482, 13) : global::ala.atx.axd[32];
        }

        public static string q() {
            return global::ala.atx.axd[33] == null ? global::ala.atx.axe(33, 495, 8) : global::ala.atx.axd[33];
        }

        /// <summary>
        /// Slot 34: 9 bytes at 503, ending before 512.
        /// </summary>
        public static string R() {
            return global::ala.atx.axd[34] == null ? global::ala.atx.axe(34, 503, 9) : global::ala.atx.axd[34];
        }

        public static string r() {
            return global::ala.atx.axd[35] == null ? global::ala.atx.axe(35, 512, 12) : global::ala.atx.axd[35];
        }

        public static string S() {
            return global::ala.atx.axd[36] == null ? global::ala.atx.axe(36, 524, 8) : global::ala.atx.axd[36];
        }

        public static string s() {
            return global::ala.atx.axd[37] == null ? global::ala.atx.axe(37, 532, 9) : global::ala.atx.axd[37];
        }

        /// <summary>
        /// Slot 38 starts at 541 and reads 19 bytes, so slot 39 starts at 560.
        /// </summary>
        public static string T() {
            return global::ala.atx.axd[38] == null ? global::ala.atx.axe(38, 541, 19) : global::ala.atx.axd[38];
        }

        public static string t() {
            return global::ala.atx.axd[39] == null ? global::ala.atx.axe(39, 560, 14) : global::ala.atx.axd[39];
        }

        public static string U() {
            return global::ala.atx.axd[40] == null ? global::ala.atx.axe(40, 574, 11) : global::ala.atx.axd[40];
        }

        public static string u() {
            return global::ala.atx.axd[41] == null ? global::ala.atx.axe(41, 585, 17) : global::ala.atx.axd[41];
        }

        public static string V() {
            return global::ala.atx.axd[42] == null ? global::ala.atx.axe(42, 602, 13) : global::ala.atx.axd[42];
        }

        public static string v() {
            return global::ala.atx.axd[43] == null ? global::ala.atx.axe(43, 615, 16) : global::ala.atx.axd[43];
        }

        public static string W() {
            return global::ala.atx.axd[44] == null ? global::ala.atx.axe(44, 631, 15) : global::ala.atx.axd[44];
        }

        public static string w() {
            return global::ala.atx.axd[45] == null ? global::ala.atx.axe(45, 646, 15) : global::ala.atx.axd[45];
        }

        /// <summary>
        /// Slot 46 reads 21 bytes from 661, and 661 + 21 = 682 for slot 47.
        /// </summary>
        public static string X() {
            return global::ala.atx.axd[46] == null ? global::ala.atx.axe(46, 661, 21) : global::ala.atx.axd[46];
        }

        public static string x() {
            return global::ala.atx.axd[47] == null ? global::ala.atx.axe(47, 682, 19) : global::ala.atx.axd[47];
        }

        public static string Y() {
            return global::ala.atx.axd[48] == null ? global::ala.atx.axe(48, 701, 18) : global::ala.atx.axd[48];
        }

        public static string y() {
            return global::ala.atx.axd[49] == null ? global::ala.atx.axe(49, 719, 14) : global::ala.atx.axd[49];
        }

        /// <summary>
        /// Slot 50: 17 bytes at 733, and the next range begins at 750.
        /// </summary>
        public static string Z() {
            return global::ala.atx.axd[50] == null ? global::ala.atx.axe(50, 733, 17) : global::ala.atx.axd[50];
        }

        public static string z() {
            return global::ala.atx.axd[51] == null ? global::ala.atx.axe(51, 750, 13) : global::ala.atx.axd[51];
        }

        /// <summary>
        /// Slot 52 spans 22 bytes from 763 and ends right before 785, where a one-byte slot
        /// follows.
        /// </summary>
        public static string aA() {
            return global::ala.atx.axd[52] == null ? global::ala.atx.axe(52, 763, 22) : global::ala.atx.axd[52];
        }

        /// <summary>
        /// Slot 53 reads a single byte at 785, so its string is at most one character long. Slot 54
        /// starts at 786 = 785 + 1.
        /// </summary>
        public static string aa() {
            return global::ala.atx.axd[53] == null ? global::ala.atx.axe(53, 785, 1) : global::ala.atx.axd[53];
        }

        /// <summary>
        /// Slot 54 is another one-byte range, at 786. Slot 55 follows at 787.
        /// </summary>
        public static string aB() {
            return global::ala.atx.axd[54] == null ? global::ala.atx.axe(54, 786, 1) : global::ala.atx.axd[54];
        }

        public static string ab() {
            return global::ala.atx.axd[55] == null ? global::ala.atx.axe(55, 787, 9) : global::ala.atx.axd[55];
        }

        /// <summary>
        /// Slot 56 reads 29 bytes from 796 and ends before 825.
        /// </summary>
        public static string aC() {
            return global::ala.atx.axd[56] == null ? global::ala.atx.axe(56, 796, 29) : global::ala.atx.axd[56];
        }

        public static string ac() {
            return global::ala.atx.axd[57] == null ? global::ala.atx.axe(57, 825, 10) : global::ala.atx.axd[57];
        }

        public static string aD() {
            return global::ala.atx.axd[58] == null ? global::ala.atx.axe(58, 835, 27) : global::ala.atx.axd[58];
        }

        public static string ad() {
            return global::ala.atx.axd[59] == null ? global::ala.atx.axe(59, 862, 12) : global::ala.atx.axd[59];
        }

        public static string aE() {
            return global::ala.atx.axd[60] == null ? global::ala.atx.axe(60, 874, 15) : global::ala.atx.axd[60];
        }

        public static string ae() {
            return global::ala.atx.axd[61] == null ? global::ala.atx.axe(61, 889, 19) : global::ala.atx.axd[61];
        }

        public static string aF() {
            return global::ala.atx.axd[62] == null ? global::ala.atx.axe(62, 908, 8) : global::ala.atx.axd[62];
        }

        public static string af() {
            return global::ala.atx.axd[63] == null ? global::ala.atx.axe(63, 916, 14) : global::ala.atx.axd[63];
        }

        public static string aG() {
            return global::ala.atx.axd[64] == null ? global::ala.atx.axe(64, 930, 15) : global::ala.atx.axd[64];
        }

        public static string ag() {
            return global::ala.atx.axd[65] == null ? global::ala.atx.axe(65, 945, 9) : global::ala.atx.axd[65];
        }

        public static string aH() {
            return global::ala.atx.axd[66] == null ? global::ala.atx.axe(66, 954, 8) : global::ala.atx.axd[66];
        }

        /// <summary>
        /// Slot 67 reads 33 bytes from 962, and 962 + 33 = 995 is where slot 68 starts.
        /// </summary>
        public static string ah() {
            return global::ala.atx.axd[67] == null ? global::ala.atx.axe(67, 962, 33) : global::ala.atx.axd[67];
        }

        /// <summary>
        /// Slot 68 spans 38 bytes from 995 through 1032, and slot 69 begins at 1033.
        /// </summary>
        public static string aI() {
            return global::ala.atx.axd[68] == null ? global::ala.atx.axe(68, 995, 38) : global::ala.atx.axd[68];
        }

        public static string ai() {
            return global::ala.atx.axd[69] == null ? global::ala.atx.axe(69, 1033, 7) : global::ala.atx.axd[69];
        }

        public static string aJ() {
            return global::ala.atx.axd[70] == null ? global::ala.atx.axe(70, 1040, 22) : global::ala.atx.axd[70];
        }

        public static string aj() {
            return global::ala.atx.axd[71] == null ? global::ala.atx.axe(71, 1062, 25) : global::ala.atx.axd[71];
        }

        public static string aK() {
            return global::ala.atx.axd[72] == null ? global::ala.atx.axe(72, 1087, 10) : global::ala.atx.axd[72];
        }

        /// <summary>
        /// Slot 73: 31 bytes at 1097, ending before 1128, the single byte read by slot 74.
        /// </summary>
        public static string ak() {
            return global::ala.atx.axd[73] == null ? global::ala.atx.axe(73, 1097, 31) : global::ala.atx.axd[73];
        }

        /// <summary>
        /// Slot 74 reads one byte at 1128, so slot 75 begins at 1129.
        /// </summary>
        public static string aL() {
            return global::ala.atx.axd[74] == null ? global::ala.atx.axe(74, 1128, 1) : global::ala.atx.axd[74];
        }

        /// <summary>
        /// Slot 75 spans 48 bytes, 1129 through 1176. Slot 76 starts at 1177.
        /// </summary>
        public static string al() {
            return global::ala.atx.axd[75] == null ? global::ala.atx.axe(75, 1129, 48) : global::ala.atx.axd[75];
        }

        /// <summary>
        /// Slot 76 is a 6-byte range, 1177 through 1182.
        /// </summary>
        public static string aM() {
            return global::ala.atx.axd[76] == null ? global::ala.atx.axe(76, 1177, 6) : global::ala.atx.axd[76];
        }

        public static string am() {
            return global::ala.atx.axd[77] == null ? global::ala.atx.axe(77, 1183, 13) : global::ala.atx.axd[77];
        }

        public static string aN() {
            return global::ala.atx.axd[78] == null ? global::ala.atx.axe(78, 1196, 9) : global::ala.atx.axd[78];
        }

        public static string an() {
            return global::ala.atx.axd[79] == null ? global::ala.atx.axe(79, 1205, 13) : global::ala.atx.axd[79];
        }

        public static string aO() {
            return global::ala.atx.axd[80] == null ? global::ala.atx.axe(80, 1218, 10) : global::ala.atx.axd[80];
        }

        public static string ao() {
            return global::ala.atx.axd[81] == null ? global::ala.atx.axe(81, 1228, 10) : global::ala.atx.axd[81];
        }

        public static string aP() {
            return global::ala.atx.axd[82] == null ? global::ala.atx.axe(82, 1238, 10) : global::ala.atx.axd[82];
        }

        public static string ap() {
            return global::ala.atx.axd[83] == null ? global::ala.atx.axe(83, 1248, 9) : global::ala.atx.axd[83];
        }

        /// <summary>
        /// Slot 84: 21 bytes from 1257, with slot 85 at 1278.
        /// </summary>
        public static string aQ() {
            return global::ala.atx.axd[84] == null ? global::ala.atx.axe(84, 1257, 21) : global::ala.atx.axd[84];
        }

        public static string aq() {
            return global::ala.atx.axd[85] == null ? global::ala.atx.axe(85, 1278, 16) : global::ala.atx.axd[85];
        }

        public static string aR() {
            return global::ala.atx.axd[86] == null ? global::ala.atx.axe(86, 1294, 15) : global::ala.atx.axd[86];
        }

        public static string ar() {
            return global::ala.atx.axd[87] == null ? global::ala.atx.axe(87, 1309, 12) : global::ala.atx.axd[87];
        }

        public static string aS() {
            return global::ala.atx.axd[88] == null ? global::ala.atx.axe(88, 1321, 11) : global::ala.atx.axd[88];
        }

        /// <summary>
        /// The @ prefix lets the C# keyword as be used as a method name. The method is an ordinary
        /// accessor for slot 89, bytes 1332 through 1349.
        /// </summary>
        public static string @as() {
            return global::ala.atx.axd[89] == null ? global::ala.atx.axe(89, 1332, 18) : global::ala.atx.axd[89];
        }

        public static string aT() {
            return global::ala.atx.axd[90] == null ? global::ala.atx.axe(90, 1350, 14) : global::ala.atx.axd[90];
        }

        public static string at() {
            return global::ala.atx.axd[91] == null ? global::ala.atx.axe(91, 1364, 18) : global::ala.atx.axd[91];
        }

        public static string aU() {
            return global::ala.atx.axd[92] == null ? global::ala.atx.axe(92, 1382, 15) : global::ala.atx.axd[92];
        }

        public static string au() {
            return global::ala.atx.axd[93] == null ? global::ala.atx.axe(93, 1397, 15) : global::ala.atx.axd[93];
        }

        public static string aV() {
            return global::ala.atx.axd[94] == null ? global::ala.atx.axe(94, 1412, 15) : global::ala.atx.axd[94];
        }

        public static string av() {
            return global::ala.atx.axd[95] == null ? global::ala.atx.axe(95, 1427, 14) : global::ala.atx.axd[95];
        }

        /// <summary>
        /// Slot 96 reads 26 bytes from 1441, and 1441 + 26 = 1467 for slot 97.
        /// </summary>
        public static string aW() {
            return global::ala.atx.axd[96] == null ? global::ala.atx.axe(96, 1441, 26) : global::ala.atx.axd[96];
        }

        public static string aw() {
            return global::ala.atx.axd[97] == null ? global::ala.atx.axe(97, 1467, 21) : global::ala.atx.axd[97];
        }

        public static string aX() {
            return global::ala.atx.axd[98] == null ? global::ala.atx.axe(98, 1488, 20) : global::ala.atx.axd[98];
        }

        public static string ax() {
            return global::ala.atx.axd[99] == null ? global::ala.atx.axe(99, 1508, 20) : global::ala.atx.axd[99];
        }

        public static string aY() {
            return global::ala.atx.axd[100] == null ? global::ala.atx.axe(100, 1528, 10) : global::ala.atx.axd[100];
        }

        /// <summary>
        /// Slot 101: 14 bytes at 1538, ending before 1552.
        /// </summary>
        public static string ay() {
            return global::ala.atx.axd[101] == null ? global::ala.atx.axe(101, 1538, 14) : global::ala.atx.axd[101];
        }

        public static string aZ() {
            return global::ala.atx.axd[102] == null ? global::ala.atx.axe(102, 1552, 18) : global::ala.atx.axd[102];
        }

        public static string az() {
            return global::ala.atx.axd[103] == null ? global::ala.atx.axe(103, 1570, 23) : global::ala.atx.axd[103];
        }

        /// <summary>
        /// Slot 104 is a 4-byte range at 1593, so slot 105 begins at 1597.
        /// </summary>
        public static string BA() {
            return global::ala.atx.axd[104] == null ? global::ala.atx.axe(104, 1593, 4) : global::ala.atx.axd[104];
        }

        /// <summary>
        /// Slot 105 spans 42 bytes from 1597, and slot 106 starts at 1639.
        /// </summary>
        public static string Ba() {
            return global::ala.atx.axd[105] == null ? global::ala.atx.axe(105, 1597, 42) : global::ala.atx.axd[105];
        }

        public static string BB() {
            return global::ala.atx.axd[106] == null ? global::ala.atx.axe(106, 1639, 22) : global::ala.atx.axd[106];
        }

        public static string Bb() {
            return global::ala.atx.axd[107] == null ? global::ala.atx.axe(107, 1661, 27) : global::ala.atx.axd[107];
        }

        public static string BC() {
            return global::ala.atx.axd[108] == null ? global::ala.atx.axe(108, 1688, 31) : global::ala.atx.axd[108];
        }

        public static string Bc() {
            return global::ala.atx.axd[109] == null ? global::ala.atx.axe(109, 1719, 27) : global::ala.atx.axd[109];
        }

        public static string BD() {
            return global::ala.atx.axd[110] == null ? global::ala.atx.axe(110, 1746, 17) : global::ala.atx.axd[110];
        }

        public static string Bd() {
            return global::ala.atx.axd[111] == null ? global::ala.atx.axe(111, 1763, 6) : global::ala.atx.axd[111];
        }

        public static string BE() {
            return global::ala.atx.axd[112] == null ? global::ala.atx.axe(112, 1769, 32) : global::ala.atx.axd[112];
        }

        public static string Be() {
            return global::ala.atx.axd[113] == null ? global::ala.atx.axe(113, 1801, 17) : global::ala.atx.axd[113];
        }

        /// <summary>
        /// Slot 114 reads 2 bytes, 1818 and 1819, so slot 115 starts at 1820.
        /// </summary>
        public static string BF() {
            return global::ala.atx.axd[114] == null ? global::ala.atx.axe(114, 1818, 2) : global::ala.atx.axd[114];
        }

        public static string Bf() {
            return global::ala.atx.axd[115] == null ? global::ala.atx.axe(115, 1820, 27) : global::ala.atx.axd[115];
        }

        public static string BG() {
            return global::ala.atx.axd[116] == null ? global::ala.atx.axe(116, 1847, 12) : global::ala.atx.axd[116];
        }

        public static string Bg() {
            return global::ala.atx.axd[117] == null ? global::ala.atx.axe(117, 1859, 11) : global::ala.atx.axd[117];
        }

        public static string BH() {
            return global::ala.atx.axd[118] == null ? global::ala.atx.axe(118, 1870, 4) : global::ala.atx.axd[118];
        }

        public static string Bh() {
            return global::ala.atx.axd[119] == null ? global::ala.atx.axe(119, 1874, 7) : global::ala.atx.axd[119];
        }

        /// <summary>
        /// Slot 120 spans 29 bytes from 1881 and ends before 1910.
        /// </summary>
        public static string BI() {
            return global::ala.atx.axd[120] == null ? global::ala.atx.axe(120, 1881, 29) : global::ala.atx.axd[120];
        }

        public static string Bi() {
            return global::ala.atx.axd[121] == null ? global::ala.atx.axe(121, 1910, 13) : global::ala.atx.axd[121];
        }

        public static string BJ() {
            return global::ala.atx.axd[122] == null ? global::ala.atx.axe(122, 1923, 5) : global::ala.atx.axd[122];
        }

        public static string Bj() {
            return global::ala.atx.axd[123] == null ? global::ala.atx.axe(123, 1928, 25) : global::ala.atx.axd[123];
        }

        /// <summary>
        /// Slot 124: 24 bytes at 1953, and 1953 + 24 = 1977.
        /// </summary>
        public static string BK() {
            return global::ala.atx.axd[124] == null ? global::ala.atx.axe(124, 1953, 24) : global::ala.atx.axd[124];
        }

        public static string Bk() {
            return global::ala.atx.axd[125] == null ? global::ala.atx.axe(125, 1977, 8) : global::ala.atx.axd[125];
        }

        public static string BL() {
            return global::ala.atx.axd[126] == null ? global::ala.atx.axe(126, 1985, 16) : global::ala.atx.axd[126];
        }

        public static string Bl() {
            return global::ala.atx.axd[127] == null ? global::ala.atx.axe(127, 2001, 18) : global::ala.atx.axd[127];
        }

        public static string BM() {
            return global::ala.atx.axd[128] == null ? global::ala.atx.axe(128, 2019, 13) : global::ala.atx.axd[128];
        }

        public static string Bm() {
            return global::ala.atx.axd[129] == null ? global::ala.atx.axe(129, 2032, 19) : global::ala.atx.axd[129];
        }

        public static string BN() {
            return global::ala.atx.axd[130] == null ? global::ala.atx.axe(130, 2051, 14) : global::ala.atx.axd[130];
        }

        public static string Bn() {
            return global::ala.atx.axd[131] == null ? global::ala.atx.axe(131, 2065, 15) : global::ala.atx.axd[131];
        }

        public static string BO() {
            return global::ala.atx.axd[132] == null ? global::ala.atx.axe(132, 2080, 5) : global::ala.atx.axd[132];
        }

        public static string Bo() {
            return global::ala.atx.axd[133] == null ? global::ala.atx.axe(133, 2085, 12) : global::ala.atx.axd[133];
        }

        /// <summary>
        /// Slot 134 reads 46 bytes, 2097 through 2142, and slot 135 starts at 2143.
        /// </summary>
        public static string BP() {
            return global::ala.atx.axd[134] == null ? global::ala.atx.axe(134, 2097, 46) : global::ala.atx.axd[134];
        }

        public static string Bp() {
            return global::ala.atx.axd[135] == null ? global::ala.atx.axe(135, 2143, 32) : global::ala.atx.axd[135];
        }

        public static string BQ() {
            return global::ala.atx.axd[136] == null ? global::ala.atx.axe(136, 2175, 7) : global::ala.atx.axd[136];
        }

        public static string Bq() {
            return global::ala.atx.axd[137] == null ? global::ala.atx.axe(137, 2182, 5) : global::ala.atx.axd[137];
        }

        public static string BR() {
            return global::ala.atx.axd[138] == null ? global::ala.atx.axe(138, 2187, 24) : global::ala.atx.axd[138];
        }

        /// <summary>
        /// Slot 139 spans 49 bytes from 2211, ending before 2260.
        /// </summary>
        public static string Br() {
            return global::ala.atx.axd[139] == null ? global::ala.atx.axe(139, 2211, 49) : global::ala.atx.axd[139];
        }

        public static string BS() {
            return global::ala.atx.axd[140] == null ? global::ala.atx.axe(140, 2260, 20) : global::ala.atx.axd[140];
        }

        /// <summary>
        /// Slot 141 reads 2 bytes at 2280, so slot 142 begins at 2282.
        /// </summary>
        public static string Bs() {
            return global::ala.atx.axd[141] == null ? global::ala.atx.axe(141, 2280, 2) : global::ala.atx.axd[141];
        }

        /// <summary>
        /// Slot 142: 37 bytes from 2282, and the next range starts at 2319.
        /// </summary>
        public static string BT() {
            return global::ala.atx.axd[142] == null ? global::ala.atx.axe(142, 2282, 37) : global::ala.atx.axd[142];
        }

        public static string Bt() {
            return global::ala.atx.axd[143] == null ? global::ala.atx.axe(143, 2319, 17) : global::ala.atx.axd[143];
        }

        public static string BU() {
            return global::ala.atx.axd[144] == null ? global::ala.atx.axe(144, 2336, 17) : global::ala.atx.axd[144];
        }

        /// <summary>
        /// Slot 145 reads 38 bytes from 2353 and ends before 2391, where a 2-byte range follows.
        /// </summary>
        public static string Bu() {
            return global::ala.atx.axd[145] == null ? global::ala.atx.axe(145, 2353, 38) : global::ala.atx.axd[145];
        }

        /// <summary>
        /// Slot 146 reads 2 bytes at 2391, so slot 147 begins at 2393.
        /// </summary>
        public static string BV() {
            return global::ala.atx.axd[146] == null ? global::ala.atx.axe(146, 2391, 2) : global::ala.atx.axd[146];
        }

        public static string Bv() {
            return global::ala.atx.axd[147] == null ? global::ala.atx.axe(147, 2393, 10) : global::ala.atx.axd[147];
        }

        public static string BW() {
            return global::ala.atx.axd[148] == null ? global::ala.atx.axe(148, 2403, 23) : global::ala.atx.axd[148];
        }

        public static string Bw() {
            return global::ala.atx.axd[149] == null ? global::ala.atx.axe(149, 2426, 9) : global::ala.atx.axd[149];
        }

        public static string BX() {
            return global::ala.atx.axd[150] == null ? global::ala.atx.axe(150, 2435, 18) : global::ala.atx.axd[150];
        }

        public static string Bx() {
            return global::ala.atx.axd[151] == null ? global::ala.atx.axe(151, 2453, 12) : global::ala.atx.axd[151];
        }

        public static string BY() {
            return global::ala.atx.axd[152] == null ? global::ala.atx.axe(152, 2465, 13) : global::ala.atx.axd[152];
        }

        public static string By() {
            return global::ala.atx.axd[153] == null ? global::ala.atx.axe(153, 2478, 15) : global::ala.atx.axd[153];
        }

        public static string BZ() {
            return global::ala.atx.axd[154] == null ? global::ala.atx.axe(154, 2493, 12) : global::ala.atx.axd[154];
        }

        public static string Bz() {
            return global::ala.atx.axd[155] == null ? global::ala.atx.axe(155, 2505, 11) : global::ala.atx.axd[155];
        }

        public static string bA() {
            return global::ala.atx.axd[156] == null ? global::ala.atx.axe(156, 2516, 14) : global::ala.atx.axd[156];
        }

        public static string ba() {
            return global::ala.atx.axd[157] == null ? global::ala.atx.axe(157, 2530, 11) : global::ala.atx.axd[157];
        }

        public static string bB() {
            return global::ala.atx.axd[158] == null ? global::ala.atx.axe(158, 2541, 12) : global::ala.atx.axd[158];
        }

        public static string bb() {
            return global::ala.atx.axd[159] == null ? global::ala.atx.axe(159, 2553, 21) : global::ala.atx.axd[159];
        }

        public static string bC() {
            return global::ala.atx.axd[160] == null ? global::ala.atx.axe(160, 2574, 12) : global::ala.atx.axd[160];
        }

        /// <summary>
        /// Slot 161 spans 34 bytes from 2586, and 2586 + 34 = 2620.
        /// </summary>
        public static string bc() {
            return global::ala.atx.axd[161] == null ? global::ala.atx.axe(161, 2586, 34) : global::ala.atx.axd[161];
        }

        public static string bD() {
            return global::ala.atx.axd[162] == null ? global::ala.atx.axe(162, 2620, 22) : global::ala.atx.axd[162];
        }

        public static string bd() {
            return global::ala.atx.axd[163] == null ? global::ala.atx.axe(163, 2642, 4) : global::ala.atx.axd[163];
        }

        public static string bE() {
            return global::ala.atx.axd[164] == null ? global::ala.atx.axe(164, 2646, 8) : global::ala.atx.axd[164];
        }

        public static string be() {
            return global::ala.atx.axd[165] == null ? global::ala.atx.axe(165, 2654, 11) : global::ala.atx.axd[165];
        }

        /// <summary>
        /// Slot 166: 24 bytes at 2665, ending before 2689.
        /// </summary>
        public static string bF() {
            return global::ala.atx.axd[166] == null ? global::ala.atx.axe(166, 2665, 24) : global::ala.atx.axd[166];
        }

        /// <summary>
        /// Slot 167 reads 26 bytes from 2689, so slot 168 begins at 2715.
        /// </summary>
        public static string bf() {
            return global::ala.atx.axd[167] == null ? global::ala.atx.axe(167, 2689, 26) : global::ala.atx.axd[167];
        }

        /// <summary>
        /// Slot 168 is the longest range in the table at 541 bytes. It starts at 2715 and ends
        /// before 2715 + 541 = 3256. Its first call decodes the most bytes of any accessor here.
        /// </summary>
        public static string bG() {
            return global::ala.atx.axd[168] == null ? global::ala.atx.axe(168, 2715, 541) : global::ala.atx.axd[168];
        }

        /// <summary>
        /// Slot 169 spans 140 bytes from 3256, and slot 170 starts at 3396.
        /// </summary>
        public static string bg() {
            return global::ala.atx.axd[169] == null ? global::ala.atx.axe(169, 3256, 140) : global::ala.atx.axd[169];
        }

        /// <summary>
        /// Slot 170 reads 269 bytes from 3396 and ends before 3665.
        /// </summary>
        public static string bH() {
            return global::ala.atx.axd[170] == null ? global::ala.atx.axe(170, 3396, 269) : global::ala.atx.axd[170];
        }

        /// <summary>
        /// Slot 171: 85 bytes at 3665, and the next offset is 3750.
        /// </summary>
        public static string bh() {
            return global::ala.atx.axd[171] == null ? global::ala.atx.axe(171, 3665, 85) : global::ala.atx.axd[171];
        }

        public static string bI() {
            return global::ala.atx.axd[172] == null ? global::ala.atx.axe(172, 3750, 79) : global::ala.atx.axd[172];
        }

        public static string bi() {
            return global::ala.atx.axd[173] == null ? global::ala.atx.axe(173, 3829, 77) : global::ala.atx.axd[173];
        }

        public static string bJ() {
            return global::ala.atx.axd[174] == null ? global::ala.atx.axe(174, 3906, 21) : global::ala.atx.axd[174];
        }

        public static string bj() {
            return global::ala.atx.axd[175] == null ? global::ala.atx.axe(175, 3927, 17) : global::ala.atx.axd[175];
        }

        public static string bK() {
            return global::ala.atx.axd[176] == null ? global::ala.atx.axe(176, 3944, 17) : global::ala.atx.axd[176];
        }

        public static string bk() {
            return global::ala.atx.axd[177] == null ? global::ala.atx.axe(177, 3961, 19) : global::ala.atx.axd[177];
        }

        public static string bL() {
            return global::ala.atx.axd[178] == null ? global::ala.atx.axe(178, 3980, 19) : global::ala.atx.axd[178];
        }

        public static string bl() {
            return global::ala.atx.axd[179] == null ? global::ala.atx.axe(179, 3999, 12) : global::ala.atx.axd[179];
        }

        public static string bM() {
            return global::ala.atx.axd[180] == null ? global::ala.atx.axe(180, 4011, 20) : global::ala.atx.axd[180];
        }

        public static string bm() {
            return global::ala.atx.axd[181] == null ? global::ala.atx.axe(181, 4031, 16) : global::ala.atx.axd[181];
        }

        public static string bN() {
            return global::ala.atx.axd[182] == null ? global::ala.atx.axe(182, 4047, 24) : global::ala.atx.axd[182];
        }

        /// <summary>
        /// Slot 183 reads 68 bytes from 4071, and 4071 + 68 = 4139.
        /// </summary>
        public static string bn() {
            return global::ala.atx.axd[183] == null ? global::ala.atx.axe(183, 4071, 68) : global::ala.atx.axd[183];
        }

        /// <summary>
        /// Slot 184 is 2 bytes at 4139, so slot 185 begins at 4141.
        /// </summary>
        public static string bO() {
            return global::ala.atx.axd[184] == null ? global::ala.atx.axe(184, 4139, 2) : global::ala.atx.axd[184];
        }

        /// <summary>
        /// Slot 185 spans 71 bytes, 4141 through 4211.
        /// </summary>
        public static string bo() {
            return global::ala.atx.axd[185] == null ? global::ala.atx.axe(185, 4141, 71) : global::ala.atx.axd[185];
        }

        /// <summary>
        /// Slot 186 reads 99 bytes from 4212, ending before 4311.
        /// </summary>
        public static string bP() {
            return global::ala.atx.axd[186] == null ? global::ala.atx.axe(186, 4212, 99) : global::ala.atx.axd[186];
        }

        /// <summary>
        /// Slot 187 reads 2 bytes at 4311, and slot 188 starts at 4313.
        /// </summary>
        public static string bp() {
            return global::ala.atx.axd[187] == null ? global::ala.atx.axe(187, 4311, 2) : global::ala.atx.axd[187];
        }

        /// <summary>
        /// Slot 188 is another 2-byte range, at 4313, so slot 189 starts at 4315.
        /// </summary>
        public static string bQ() {
            return global::ala.atx.axd[188] == null ? global::ala.atx.axe(188, 4313, 2) : global::ala.atx.axd[188];
        }

        /// <summary>
        /// Slot 189 spans 102 bytes from 4315, and the next range begins at 4417.
        /// </summary>
        public static string bq() {
            return global::ala.atx.axd[189] == null ? global::ala.atx.axe(189, 4315, 102) : global::ala.atx.axd[189];
        }

        public static string bR() {
            return global::ala.atx.axd[190] == null ? global::ala.atx.axe(190, 4417, 21) : global::ala.atx.axd[190];
        }

        public static string br() {
            return global::ala.atx.axd[191] == null ? global::ala.atx.axe(191, 4438, 10) : global::ala.atx.axd[191];
        }

        public static string bS() {
            return global::ala.atx.axd[192] == null ? global::ala.atx.axe(192, 4448, 15) : global::ala.atx.axd[192];
        }

        public static string bs() {
            return global::ala.atx.axd[193] == null ? global::ala.atx.axe(193, 4463, 14) : global::ala.atx.axd[193];
        }

        /// <summary>
        /// Slot 194 reads 56 bytes from 4477 and ends before 4533.
        /// </summary>
        public static string bT() {
            return global::ala.atx.axd[194] == null ? global::ala.atx.axe(194, 4477, 56) : global::ala.atx.axd[194];
        }

        public static string bt() {
            return global::ala.atx.axd[195] == null ? global::ala.atx.axe(195, 4533, 13) : global::ala.atx.axd[195];
        }

        /// <summary>
        /// Slot 196: 63 bytes from 4546, and 4546 + 63 = 4609.
        /// </summary>
        public static string bU() {
            return global::ala.atx.axd[196] == null ? global::ala.atx.axe(196, 4546, 63) : global::ala.atx.axd[196];
        }

        public static string bu() {
            return global::ala.atx.axd[197] == null ? global::ala.atx.axe(197, 4609, 15) : global::ala.atx.axd[197];
        }

        public static string bV() {
            return global::ala.atx.axd[198] == null ? global::ala.atx.axe(198, 4624, 16) : global::ala.atx.axd[198];
        }

        public static string bv() {
            return global::ala.atx.axd[199] == null ? global::ala.atx.axe(199, 4640, 4) : global::ala.atx.axd[199];
        }

        /// <summary>
        /// Slot 200 reads 144 bytes from 4644, so slot 201 starts at 4788.
        /// </summary>
        public static string bW() {
            return global::ala.atx.axd[200] == null ? global::ala.atx.axe(200, 4644, 144) : global::ala.atx.axd[200];
        }

        public static string bw() {
            return global::ala.atx.axd[201] == null ? global::ala.atx.axe(201, 4788, 22) : global::ala.atx.axd[201];
        }

        public static string bX() {
            return global::ala.atx.axd[202] == null ? global::ala.atx.axe(202, 4810, 27) : global::ala.atx.axd[202];
        }

        public static string bx() {
            return global::ala.atx.axd[203] == null ? global::ala.atx.axe(203, 4837, 25) : global::ala.atx.axd[203];
        }

        public static string bY() {
            return global::ala.atx.axd[204] == null ? global::ala.atx.axe(204, 4862, 31) : global::ala.atx.axd[204];
        }

        public static string by() {
            return global::ala.atx.axd[205] == null ? global::ala.atx.axe(205, 4893, 28) : global::ala.atx.axd[205];
        }

        public static string bZ() {
            return global::ala.atx.axd[206] == null ? global::ala.atx.axe(206, 4921, 24) : global::ala.atx.axd[206];
        }

        /// <summary>
        /// Slot 207 spans 79 bytes from 4945 and ends before 5024.
        /// </summary>
        public static string bz() {
            return global::ala.atx.axd[207] == null ? global::ala.atx.axe(207, 4945, 79) : global::ala.atx.axd[207];
        }

        /// <summary>
        /// Slot 208 reads 123 bytes from 5024, and 5024 + 123 = 5147.
        /// </summary>
        public static string CA() {
            return global::ala.atx.axd[208] == null ? global::ala.atx.axe(208, 5024, 123) : global::ala.atx.axd[208];
        }

        public static string Ca() {
            return global::ala.atx.axd[209] == null ? global::ala.atx.axe(209, 5147, 7) : global::ala.atx.axd[209];
        }

        /// <summary>
        /// Slot 210 reads one byte at 5154, so slot 211 begins at 5155.
        /// </summary>
        public static string CB() {
            return global::ala.atx.axd[210] == null ? global::ala.atx.axe(210, 5154, 1) : global::ala.atx.axd[210];
        }

        /// <summary>
        /// Slot 211 has length 0. GetString returns an empty string that is not null, so the slot
        /// is filled on the first call and never decoded again. The call only needs 5155 to be
        /// within axc's length.
        /// </summary>
        public static string Cb() {
            return global::ala.atx.axd[211] == null ? global::ala.atx.axe(211, 5155, 0) : global::ala.atx.axd[211];
        }

        /// <summary>
        /// Slot 212 starts at 5155, the same offset as slot 211, because a zero-length range
        /// advances nothing. It reads 5 bytes, and slot 213 starts at 5160.
        /// </summary>
        public static string CC() {
            return global::ala.atx.axd[212] == null ? global::ala.atx.axe(212, 5155, 5) : global::ala.atx.axd[212];
        }

        public static string Cc() {
            return global::ala.atx.axd[213] == null ? global::ala.atx.axe(213, 5160, 2) : global::ala.atx.axd[213];
        }

        /// <summary>
        /// Slot 214: 25 bytes from 5162, ending before 5187.
        /// </summary>
        public static string CD() {
            return global::ala.atx.axd[214] == null ? global::ala.atx.axe(214, 5162, 25) : global::ala.atx.axd[214];
        }

        public static string Cd() {
            return global::ala.atx.axd[215] == null ? global::ala.atx.axe(215, 5187, 33) : global::ala.atx.axd[215];
        }

        public static string CE() {
            return global::ala.atx.axd[216] == null ? global::ala.atx.axe(216, 5220, 37) : global::ala.atx.axd[216];
        }

        public static string Ce() {
            return global::ala.atx.axd[217] == null ? global::ala.atx.axe(217, 5257, 40) : global::ala.atx.axd[217];
        }

        public static string CF() {
            return global::ala.atx.axd[218] == null ? global::ala.atx.axe(218, 5297, 33) : global::ala.atx.axd[218];
        }

        /// <summary>
        /// Slot 219 reads 132 bytes from 5330, and slot 220 starts at 5462.
        /// </summary>
        public static string Cf() {
            return global::ala.atx.axd[219] == null ? global::ala.atx.axe(219, 5330, 132) : global::ala.atx.axd[219];
        }

        /// <summary>
        /// Slot 220 spans 217 bytes from 5462 and ends before 5679.
        /// </summary>
        public static string CG() {
            return global::ala.atx.axd[220] == null ? global::ala.atx.axe(220, 5462, 217) : global::ala.atx.axd[220];
        }

        /// <summary>
        /// Slot 221 is 2 bytes at 5679, so slot 222 begins at 5681.
        /// </summary>
        public static string Cg() {
            return global::ala.atx.axd[221] == null ? global::ala.atx.axe(221, 5679, 2) : global::ala.atx.axd[221];
        }

        public static string CH() {
            return global::ala.atx.axd[222] == null ? global::ala.atx.axe(222, 5681, 23) : global::ala.atx.axd[222];
        }

        public static string Ch() {
            return global::ala.atx.axd[223] == null ? global::ala.atx.axe(223, 5704, 23) : global::ala.atx.axd[223];
        }

        public static string CI() {
            return global::ala.atx.axd[224] == null ? global::ala.atx.axe(224, 5727, 16) : global::ala.atx.axd[224];
        }

        public static string Ci() {
            return global::ala.atx.axd[225] == null ? global::ala.atx.axe(225, 5743, 4) : global::ala.atx.axd[225];
        }

        public static string CJ() {
            return global::ala.atx.axd[226] == null ? global::ala.atx.axe(226, 5747, 3) : global::ala.atx.axd[226];
        }

        public static string Cj() {
            return global::ala.atx.axd[227] == null ? global::ala.atx.axe(227, 5750, 6) : global::ala.atx.axd[227];
        }

        /// <summary>
        /// Slot 228 reads 26 bytes from 5756, and 5756 + 26 = 5782.
        /// </summary>
        public static string CK() {
            return global::ala.atx.axd[228] == null ? global::ala.atx.axe(228, 5756, 26) : global::ala.atx.axd[228];
        }

        public static string Ck() {
            return global::ala.atx.axd[229] == null ? global::ala.atx.axe(229, 5782, 18) : global::ala.atx.axd[229];
        }

        public static string CL() {
            return global::ala.atx.axd[230] == null ? global::ala.atx.axe(230, 5800, 3) : global::ala.atx.axd[230];
        }

        public static string Cl() {
            return global::ala.atx.axd[231] == null ? global::ala.atx.axe(231, 5803, 5) : global::ala.atx.axd[231];
        }

        public static string CM() {
            return global::ala.atx.axd[232] == null ? global::ala.atx.axe(232, 5808, 3) : global::ala.atx.axd[232];
        }

        public static string Cm() {
            return global::ala.atx.axd[233] == null ? global::ala.atx.axe(233, 5811, 11) : global::ala.atx.axd[233];
        }

        public static string CN() {
            return global::ala.atx.axd[234] == null ? global::ala.atx.axe(234, 5822, 34) : global::ala.atx.axd[234];
        }

        public static string Cn() {
            return global::ala.atx.axd[235] == null ? global::ala.atx.axe(235, 5856, 32) : global::ala.atx.axd[235];
        }

        /// <summary>
        /// Slot 236 spans 103 bytes from 5888 and ends before 5991.
        /// </summary>
        public static string CO() {
            return global::ala.atx.axd[236] == null ? global::ala.atx.axe(236, 5888, 103) : global::ala.atx.axd[236];
        }

        public static string Co() {
            return global::ala.atx.axd[237] == null ? global::ala.atx.axe(237, 5991, 19) : global::ala.atx.axd[237];
        }

        public static string CP() {
            return global::ala.atx.axd[238] == null ? global::ala.atx.axe(238, 6010, 6) : global::ala.atx.axd[238];
        }

        /// <summary>
        /// Slot 239 reads 235 bytes from 6016, so slot 240 starts at 6251.
        /// </summary>
        public static string Cp() {
            return global::ala.atx.axd[239] == null ? global::ala.atx.axe(239, 6016, 235) : global::ala.atx.axd[239];
        }

        public static string CQ() {
            return global::ala.atx.axd[240] == null ? global::ala.atx.axe(240, 6251, 10) : global::ala.atx.axd[240];
        }

        public static string Cq() {
            return global::ala.atx.axd[241] == null ? global::ala.atx.axe(241, 6261, 41) : global::ala.atx.axd[241];
        }

        public static string CR() {
            return global::ala.atx.axd[242] == null ? global::ala.atx.axe(242, 6302, 13) : global::ala.atx.axd[242];
        }

        public static string Cr() {
            return global::ala.atx.axd[243] == null ? global::ala.atx.axe(243, 6315, 8) : global::ala.atx.axd[243];
        }

        public static string CS() {
            return global::ala.atx.axd[244] == null ? global::ala.atx.axe(244, 6323, 19) : global::ala.atx.axd[244];
        }

        public static string Cs() {
            return global::ala.atx.axd[245] == null ? global::ala.atx.axe(245, 6342, 21) : global::ala.atx.axd[245];
        }

        /// <summary>
        /// Slot 246: 91 bytes from 6363, and the next offset is 6454.
        /// </summary>
        public static string CT() {
            return global::ala.atx.axd[246] == null ? global::ala.atx.axe(246, 6363, 91) : global::ala.atx.axd[246];
        }

        public static string Ct() {
            return global::ala.atx.axd[247] == null ? global::ala.atx.axe(247, 6454, 27) : global::ala.atx.axd[247];
        }

        public static string CU() {
            return global::ala.atx.axd[248] == null ? global::ala.atx.axe(248, 6481, 49) : global::ala.atx.axd[248];
        }

        public static string Cu() {
            return global::ala.atx.axd[249] == null ? global::ala.atx.axe(249, 6530, 6) : global::ala.atx.axd[249];
        }

        /// <summary>
        /// Slot 250 reads 40 bytes from 6536 and ends before 6576.
        /// </summary>
        public static string CV() {
            return global::ala.atx.axd[250] == null ? global::ala.atx.axe(250, 6536, 40) : global::ala.atx.axd[250];
        }

        public static string Cv() {
            return global::ala.atx.axd[251] == null ? global::ala.atx.axe(251, 6576, 33) : global::ala.atx.axd[251];
        }

        public static string CW() {
            return global::ala.atx.axd[252] == null ? global::ala.atx.axe(252, 6609, 40) : global::ala.atx.axd[252];
        }

        public static string Cw() {
            return global::ala.atx.axd[253] == null ? global::ala.atx.axe(253, 6649, 4) : global::ala.atx.axd[253];
        }

        public static string CX() {
            return global::ala.atx.axd[254] == null ? global::ala.atx.axe(254, 6653, 8) : global::ala.atx.axd[254];
        }

        public static string Cx() {
            return global::ala.atx.axd[255] == null ? global::ala.atx.axe(255, 6661, 7) : global::ala.atx.axd[255];
        }

        public static string CY() {
            return global::ala.atx.axd[256] == null ? global::ala.atx.axe(256, 6668, 25) : global::ala.atx.axd[256];
        }

        public static string Cy() {
            return global::ala.atx.axd[257] == null ? global::ala.atx.axe(257, 6693, 2) : global::ala.atx.axd[257];
        }

        public static string CZ() {
            return global::ala.atx.axd[258] == null ? global::ala.atx.axe(258, 6695, 38) : global::ala.atx.axd[258];
        }

        public static string Cz() {
            return global::ala.atx.axd[259] == null ? global::ala.atx.axe(259, 6733, 24) : global::ala.atx.axd[259];
        }

        public static string cA() {
            return global::ala.atx.axd[260] == null ? global::ala.atx.axe(260, 6757, 11) : global::ala.atx.axd[260];
        }

        public static string ca() {
            return global::ala.atx.axd[261] == null ? global::ala.atx.axe(261, 6768, 46) : global::ala.atx.axd[261];
        }

        public static string cB() {
            return global::ala.atx.axd[262] == null ? global::ala.atx.axe(262, 6814, 4) : global::ala.atx.axd[262];
        }

        public static string cb() {
            return global::ala.atx.axd[263] == null ? global::ala.atx.axe(263, 6818, 10) : global::ala.atx.axd[263];
        }

        public static string cC() {
            return global::ala.atx.axd[264] == null ? global::ala.atx.axe(264, 6828, 2) : global::ala.atx.axd[264];
        }

        /// <summary>
        /// Slot 265 spans 59 bytes from 6830, and 6830 + 59 = 6889.
        /// </summary>
        public static string cc() {
            return global::ala.atx.axd[265] == null ? global::ala.atx.axe(265, 6830, 59) : global::ala.atx.axd[265];
        }

        /// <summary>
        /// Slot 266 reads 2 bytes at 6889, and slot 267 follows at 6891.
        /// </summary>
        public static string cD() {
            return global::ala.atx.axd[266] == null ? global::ala.atx.axe(266, 6889, 2) : global::ala.atx.axd[266];
        }

        /// <summary>
        /// Slot 267 is another 2-byte range, so slot 268 begins at 6893.
        /// </summary>
        public static string cd() {
            return global::ala.atx.axd[267] == null ? global::ala.atx.axe(267, 6891, 2) : global::ala.atx.axd[267];
        }

        public static string cE() {
            return global::ala.atx.axd[268] == null ? global::ala.atx.axe(268, 6893, 4) : global::ala.atx.axd[268];
        }

        public static string ce() {
            return global::ala.atx.axd[269] == null ? global::ala.atx.axe(269, 6897, 16) : global::ala.atx.axd[269];
        }

        /// <summary>
        /// Slot 270 reads 110 bytes from 6913 and ends before 7023.
        /// </summary>
        public static string cF() {
            return global::ala.atx.axd[270] == null ? global::ala.atx.axe(270, 6913, 110) : global::ala.atx.axd[270];
        }

        public static string cf() {
            return global::ala.atx.axd[271] == null ? global::ala.atx.axe(271, 7023, 25) : global::ala.atx.axd[271];
        }

        /// <summary>
        /// Slot 272: 58 bytes from 7048, and slot 273 starts at 7106.
        /// </summary>
        public static string cG() {
            return global::ala.atx.axd[272] == null ? global::ala.atx.axe(272, 7048, 58) : global::ala.atx.axd[272];
        }

        public static string cg() {
            return global::ala.atx.axd[273] == null ? global::ala.atx.axe(273, 7106, 9) : global::ala.atx.axd[273];
        }

        public static string cH() {
            return global::ala.atx.axd[274] == null ? global::ala.atx.axe(274, 7115, 14) : global::ala.atx.axd[274];
        }

        /// <summary>
        /// Slot 275 spans 57 bytes from 7129, and 7129 + 57 = 7186.
        /// </summary>
        public static string ch() {
            return global::ala.atx.axd[275] == null ? global::ala.atx.axe(275, 7129, 57) : global::ala.atx.axd[275];
        }

        public static string cI() {
            return global::ala.atx.axd[276] == null ? global::ala.atx.axe(276, 7186, 2) : global::ala.atx.axd[276];
        }

        /// <summary>
        /// Slot 277 reads 54 bytes from 7188 and ends before 7242.
        /// </summary>
        public static string ci() {
            return global::ala.atx.axd[277] == null ? global::ala.atx.axe(277, 7188, 54) : global::ala.atx.axd[277];
        }

        public static string cJ() {
            return global::ala.atx.axd[278] == null ? global::ala.atx.axe(278, 7242, 10) : global::ala.atx.axd[278];
        }

        public static string cj() {
            return global::ala.atx.axd[279] == null ? global::ala.atx.axe(279, 7252, 6) : global::ala.atx.axd[279];
        }

        public static string cK() {
            return global::ala.atx.axd[280] == null ? global::ala.atx.axe(280, 7258, 5) : global::ala.atx.axd[280];
        }

        public static string ck() {
            return global::ala.atx.axd[281] == null ? global::ala.atx.axe(281, 7263, 21) : global::ala.atx.axd[281];
        }

        public static string cL() {
            return global::ala.atx.axd[282] == null ? global::ala.atx.axe(282, 7284, 12) : global::ala.atx.axd[282];
        }

        /// <summary>
        /// Slot 283 spans 60 bytes from 7296, and slot 284 starts at 7356.
        /// </summary>
        public static string cl() {
            return global::ala.atx.axd[283] == null ? global::ala.atx.axe(283, 7296, 60) : global::ala.atx.axd[283];
        }

        public static string cM() {
            return global::ala.atx.axd[284] == null ? global::ala.atx.axe(284, 7356, 14) : global::ala.atx.axd[284];
        }

        public static string cm() {
            return global::ala.atx.axd[285] == null ? global::ala.atx.axe(285, 7370, 10) : global::ala.atx.axd[285];
        }

        public static string cN() {
            return global::ala.atx.axd[286] == null ? global::ala.atx.axe(286, 7380, 10) : global::ala.atx.axd[286];
        }

        public static string cn() {
            return global::ala.atx.axd[287] == null ? global::ala.atx.axe(287, 7390, 40) : global::ala.atx.axd[287];
        }

        public static string cO() {
            return global::ala.atx.axd[288] == null ? global::ala.atx.axe(288, 7430, 16) : global::ala.atx.axd[288];
        }

        public static string co() {
            return global::ala.atx.axd[289] == null ? global::ala.atx.axe(289, 7446, 19) : global::ala.atx.axd[289];
        }

        /// <summary>
        /// Slot 290: 44 bytes from 7465, ending before 7509.
        /// </summary>
        public static string cP() {
            return global::ala.atx.axd[290] == null ? global::ala.atx.axe(290, 7465, 44) : global::ala.atx.axd[290];
        }

        public static string cp() {
            return global::ala.atx.axd[291] == null ? global::ala.atx.axe(291, 7509, 22) : global::ala.atx.axd[291];
        }

        public static string cQ() {
            return global::ala.atx.axd[292] == null ? global::ala.atx.axe(292, 7531, 2) : global::ala.atx.axd[292];
        }

        public static string cq() {
            return global::ala.atx.axd[293] == null ? global::ala.atx.axe(293, 7533, 7) : global::ala.atx.axd[293];
        }

        /// <summary>
        /// Slot 294 reads 70 bytes from 7540, and 7540 + 70 = 7610.
        /// </summary>
        public static string cR() {
            return global::ala.atx.axd[294] == null ? global::ala.atx.axe(294, 7540, 70) : global::ala.atx.axd[294];
        }

        public static string cr() {
            return global::ala.atx.axd[295] == null ? global::ala.atx.axe(295, 7610, 6) : global::ala.atx.axd[295];
        }

        public static string cS() {
            return global::ala.atx.axd[296] == null ? global::ala.atx.axe(296, 7616, 4) : global::ala.atx.axd[296];
        }

        public static string cs() {
            return global::ala.atx.axd[297] == null ? global::ala.atx.axe(297, 7620, 5) : global::ala.atx.axd[297];
        }

        public static string cT() {
            return global::ala.atx.axd[298] == null ? global::ala.atx.axe(298, 7625, 21) : global::ala.atx.axd[298];
        }

        public static string ct() {
            return global::ala.atx.axd[299] == null ? global::ala.atx.axe(299, 7646, 19) : global::ala.atx.axd[299];
        }

        public static string cU() {
            return global::ala.atx.axd[300] == null ? global::ala.atx.axe(300, 7665, 29) : global::ala.atx.axd[300];
        }

        public static string cu() {
            return global::ala.atx.axd[301] == null ? global::ala.atx.axe(301, 7694, 17) : global::ala.atx.axd[301];
        }

        public static string cV() {
            return global::ala.atx.axd[302] == null ? global::ala.atx.axe(302, 7711, 2) : global::ala.atx.axd[302];
        }

        /// <summary>
        /// Slot 303 spans 38 bytes from 7713, and slot 304 begins at 7751.
        /// </summary>
        public static string cv() {
            return global::ala.atx.axd[303] == null ? global::ala.atx.axe(303, 7713, 38) : global::ala.atx.axd[303];
        }

        public static string cW() {
            return global::ala.atx.axd[304] == null ? global::ala.atx.axe(304, 7751, 26) : global::ala.atx.axd[304];
        }

        public static string cw() {
            return global::ala.atx.axd[305] == null ? global::ala.atx.axe(305, 7777, 26) : global::ala.atx.axd[305];
        }

        /// <summary>
        /// Slot 306 reads 51 bytes from 7803 and ends before 7854.
        /// </summary>
        public static string cX() {
            return global::ala.atx.axd[306] == null ? global::ala.atx.axe(306, 7803, 51) : global::ala.atx.axd[306];
        }

        public static string cx() {
            return global::ala.atx.axd[307] == null ? global::ala.atx.axe(307, 7854, 18) : global::ala.atx.axd[307];
        }

        public static string cY() {
            return global::ala.atx.axd[308] == null ? global::ala.atx.axe(308, 7872, 19) : global::ala.atx.axd[308];
        }

        public static string cy() {
            return global::ala.atx.axd[309] == null ? global::ala.atx.axe(309, 7891, 27) : global::ala.atx.axd[309];
        }

        /// <summary>
        /// Slot 310: 52 bytes from 7918, and the next offset is 7970.
        /// </summary>
        public static string cZ() {
            return global::ala.atx.axd[310] == null ? global::ala.atx.axe(310, 7918, 52) : global::ala.atx.axd[310];
        }

        public static string cz() {
            return global::ala.atx.axd[311] == null ? global::ala.atx.axe(311, 7970, 18) : global::ala.atx.axd[311];
        }

        /// <summary>
        /// Slot 312 reads 164 bytes from 7988, and 7988 + 164 = 8152.
        /// </summary>
        public static string DA() {
            return global::ala.atx.axd[312] == null ? global::ala.atx.axe(312, 7988, 164) : global::ala.atx.axd[312];
        }

        /// <summary>
        /// Slot 313 spans 203 bytes from 8152 and ends before 8355.
        /// </summary>
        public static string Da() {
            return global::ala.atx.axd[313] == null ? global::ala.atx.axe(313, 8152, 203) : global::ala.atx.axd[313];
        }

        /// <summary>
        /// Slot 314 reads 106 bytes from 8355, so slot 315 starts at 8461.
        /// </summary>
        public static string DB() {
            return global::ala.atx.axd[314] == null ? global::ala.atx.axe(314, 8355, 106) : global::ala.atx.axd[314];
        }

        public static string Db() {
            return global::ala.atx.axd[315] == null ? global::ala.atx.axe(315, 8461, 10) : global::ala.atx.axd[315];
        }

        public static string DC() {
            return global::ala.atx.axd[316] == null ? global::ala.atx.axe(316, 8471, 15) : global::ala.atx.axd[316];
        }

        public static string Dc() {
            return global::ala.atx.axd[317] == null ? global::ala.atx.axe(317, 8486, 16) : global::ala.atx.axd[317];
        }

        public static string DD() {
            return global::ala.atx.axd[318] == null ? global::ala.atx.axe(318, 8502, 7) : global::ala.atx.axd[318];
        }

        /// <summary>
        /// Slot 319: 92 bytes from 8509, and slot 320 starts at 8601.
        /// </summary>
        public static string Dd() {
            return global::ala.atx.axd[319] == null ? global::ala.atx.axe(319, 8509, 92) : global::ala.atx.axd[319];
        }

        /// <summary>
        /// Slot 320 reads 111 bytes from 8601 and ends before 8712.
        /// </summary>
        public static string DE() {
            return global::ala.atx.axd[320] == null ? global::ala.atx.axe(320, 8601, 111) : global::ala.atx.axd[320];
        }

        /// <summary>
        /// Slot 321 spans 41 bytes from 8712, and 8712 + 41 = 8753.
        /// </summary>
        public static string De() {
            return global::ala.atx.axd[321] == null ? global::ala.atx.axe(321, 8712, 41) : global::ala.atx.axd[321];
        }

        /// <summary>
        /// Slot 322 reads 2 bytes at 8753, so slot 323 begins at 8755.
        /// </summary>
        public static string DF() {
            return global::ala.atx.axd[322] == null ? global::ala.atx.axe(322, 8753, 2) : global::ala.atx.axd[322];
        }

        /// <summary>
        /// Slot 323 spans 214 bytes from 8755 and ends before 8969.
        /// </summary>
        public static string Df() {
            return global::ala.atx.axd[323] == null ? global::ala.atx.axe(323, 8755, 214) : global::ala.atx.axd[323];
        }

        /// <summary>
        /// Slot 324 is 2 bytes at 8969, and slot 325 starts at 8971.
        /// </summary>
        public static string DG() {
            return global::ala.atx.axd[324] == null ? global::ala.atx.axe(324, 8969, 2) : global::ala.atx.axd[324];
        }

        /// <summary>
        /// Slot 325 reads 176 bytes from 8971, and 8971 + 176 = 9147.
        /// </summary>
        public static string Dg() {
            return global::ala.atx.axd[325] == null ? global::ala.atx.axe(325, 8971, 176) : global::ala.atx.axd[325];
        }

        /// <summary>
        /// Slot 326 is 2 bytes at 9147, so slot 327 begins at 9149.
        /// </summary>
        public static string DH() {
            return global::ala.atx.axd[326] == null ? global::ala.atx.axe(326, 9147, 2) : global::ala.atx.axd[326];
        }

        /// <summary>
        /// Slot 327 spans 241 bytes from 9149 and ends before 9390. It is the second-longest range
        /// after slot 168.
        /// </summary>
        public static string Dh() {
            return global::ala.atx.axd[327] == null ? global::ala.atx.axe(327, 9149, 241) : global::ala.atx.axd[327];
        }

        public static string DI() {
            return global::ala.atx.axd[328] == null ? global::ala.atx.axe(328, 9390, 42) : global::ala.atx.axd[328];
        }

        public static string Di() {
            return global::ala.atx.axd[329] == null ? global::ala.atx.axe(329, 9432, 43) : global::ala.atx.axd[329];
        }

        public static string DJ() {
            return global::ala.atx.axd[330] == null ? global::ala.atx.axe(330, 9475, 15) : global::ala.atx.axd[330];
        }

        public static string Dj() {
            return global::ala.atx.axd[331] == null ? global::ala.atx.axe(331, 9490, 43) : global::ala.atx.axd[331];
        }

        public static string DK() {
            return global::ala.atx.axd[332] == null ? global::ala.atx.axe(332, 9533, 39) : global::ala.atx.axd[332];
        }

        public static string Dk() {
            return global::ala.atx.axd[333] == null ? global::ala.atx.axe(333, 9572, 33) : global::ala.atx.axd[333];
        }

        public static string DL() {
            return global::ala.atx.axd[334] == null ? global::ala.atx.axe(334, 9605, 13) : global::ala.atx.axd[334];
        }

        /// <summary>
        /// Slot 335 reads 70 bytes from 9618, and slot 336 starts at 9688.
        /// </summary>
        public static string Dl() {
            return global::ala.atx.axd[335] == null ? global::ala.atx.axe(335, 9618, 70) : global::ala.atx.axd[335];
        }

        public static string DM() {
            return global::ala.atx.axd[336] == null ? global::ala.atx.axe(336, 9688, 15) : global::ala.atx.axd[336];
        }

        public static string Dm() {
            return global::ala.atx.axd[337] == null ? global::ala.atx.axe(337, 9703, 26) : global::ala.atx.axd[337];
        }

        public static string DN() {
            return global::ala.atx.axd[338] == null ? global::ala.atx.axe(338, 9729, 7) : global::ala.atx.axd[338];
        }

        public static string Dn() {
            return global::ala.atx.axd[339] == null ? global::ala.atx.axe(339, 9736, 20) : global::ala.atx.axd[339];
        }

        public static string DO() {
            return global::ala.atx.axd[340] == null ? global::ala.atx.axe(340, 9756, 19) : global::ala.atx.axd[340];
        }

        public static string Do() {
            return global::ala.atx.axd[341] == null ? global::ala.atx.axe(341, 9775, 8) : global::ala.atx.axd[341];
        }

        public static string DP() {
            return global::ala.atx.axd[342] == null ? global::ala.atx.axe(342, 9783, 8) : global::ala.atx.axd[342];
        }

        public static string Dp() {
            return global::ala.atx.axd[343] == null ? global::ala.atx.axe(343, 9791, 25) : global::ala.atx.axd[343];
        }

        public static string DQ() {
            return global::ala.atx.axd[344] == null ? global::ala.atx.axe(344, 9816, 21) : global::ala.atx.axd[344];
        }

        public static string Dq() {
            return global::ala.atx.axd[345] == null ? global::ala.atx.axe(345, 9837, 29) : global::ala.atx.axd[345];
        }

        public static string DR() {
            return global::ala.atx.axd[346] == null ? global::ala.atx.axe(346, 9866, 21) : global::ala.atx.axd[346];
        }

        public static string Dr() {
            return global::ala.atx.axd[347] == null ? global::ala.atx.axe(347, 9887, 30) : global::ala.atx.axd[347];
        }

        public static string DS() {
            return global::ala.atx.axd[348] == null ? global::ala.atx.axe(348, 9917, 11) : global::ala.atx.axd[348];
        }

        public static string Ds() {
            return global::ala.atx.axd[349] == null ? global::ala.atx.axe(349, 9928, 23) : global::ala.atx.axd[349];
        }

        public static string DT() {
            return global::ala.atx.axd[350] == null ? global::ala.atx.axe(350, 9951, 12) : global::ala.atx.axd[350];
        }

        /// <summary>
        /// Slot 351: 65 bytes from 9963, and 9963 + 65 = 10028.
        /// </summary>
        public static string Dt() {
            return global::ala.atx.axd[351] == null ? global::ala.atx.axe(351, 9963, 65) : global::ala.atx.axd[351];
        }

        /// <summary>
        /// Slot 352 spans 53 bytes from 10028 and ends before 10081.
        /// </summary>
        public static string DU() {
            return global::ala.atx.axd[352] == null ? global::ala.atx.axe(352, 10028, 53) : global::ala.atx.axd[352];
        }

        /// <summary>
        /// Slot 353 reads 56 bytes from 10081, so slot 354 starts at 10137.
        /// </summary>
        public static string Du() {
            return global::ala.atx.axd[353] == null ? global::ala.atx.axe(353, 10081, 56) : global::ala.atx.axd[353];
        }

        public static string DV() {
            return global::ala.atx.axd[354] == null ? global::ala.atx.axe(354, 10137, 7) : global::ala.atx.axd[354];
        }

        public static string Dv() {
            return global::ala.atx.axd[355] == null ? global::ala.atx.axe(355, 10144, 27) : global::ala.atx.axd[355];
        }

        public static string DW() {
            return global::ala.atx.axd[356] == null ? global::ala.atx.axe(356, 10171, 7) : global::ala.atx.axd[356];
        }

        public static string Dw() {
            return global::ala.atx.axd[357] == null ? global::ala.atx.axe(357, 10178, 5) : global::ala.atx.axd[357];
        }

        public static string DX() {
            return global::ala.atx.axd[358] == null ? global::ala.atx.axe(358, 10183, 20) : global::ala.atx.axd[358];
        }

        public static string Dx() {
            return global::ala.atx.axd[359] == null ? global::ala.atx.axe(359, 10203, 13) : global::ala.atx.axd[359];
        }

        /// <summary>
        /// Slot 360 spans 162 bytes from 10216, and 10216 + 162 = 10378.
        /// </summary>
        public static string DY() {
            return global::ala.atx.axd[360] == null ? global::ala.atx.axe(360, 10216, 162) : global::ala.atx.axd[360];
        }

        public static string Dy() {
            return global::ala.atx.axd[361] == null ? global::ala.atx.axe(361, 10378, 31) : global::ala.atx.axd[361];
        }

        public static string DZ() {
            return global::ala.atx.axd[362] == null ? global::ala.atx.axe(362, 10409, 26) : global::ala.atx.axd[362];
        }

        public static string Dz() {
            return global::ala.atx.axd[363] == null ? global::ala.atx.axe(363, 10435, 6) : global::ala.atx.axd[363];
        }

        /// <summary>
        /// Slot 364 reads 51 bytes from 10441 and ends before 10492.
        /// </summary>
        public static string dA() {
            return global::ala.atx.axd[364] == null ? global::ala.atx.axe(364, 10441, 51) : global::ala.atx.axd[364];
        }

        /// <summary>
        /// Slot 365: 69 bytes from 10492, and slot 366 starts at 10561.
        /// </summary>
        public static string da() {
            return global::ala.atx.axd[365] == null ? global::ala.atx.axe(365, 10492, 69) : global::ala.atx.axd[365];
        }

        public static string dB() {
            return global::ala.atx.axd[366] == null ? global::ala.atx.axe(366, 10561, 23) : global::ala.atx.axd[366];
        }

        public static string db() {
            return global::ala.atx.axd[367] == null ? global::ala.atx.axe(367, 10584, 45) : global::ala.atx.axd[367];
        }

        public static string dC() {
            return global::ala.atx.axd[368] == null ? global::ala.atx.axe(368, 10629, 36) : global::ala.atx.axd[368];
        }

        public static string dc() {
            return global::ala.atx.axd[369] == null ? global::ala.atx.axe(369, 10665, 42) : global::ala.atx.axd[369];
        }

        public static string dD() {
            return global::ala.atx.axd[370] == null ? global::ala.atx.axe(370, 10707, 44) : global::ala.atx.axd[370];
        }

        /// <summary>
        /// Slot 371 spans 74 bytes from 10751, and 10751 + 74 = 10825.
        /// </summary>
        public static string dd() {
            return global::ala.atx.axd[371] == null ? global::ala.atx.axe(371, 10751, 74) : global::ala.atx.axd[371];
        }

        /// <summary>
        /// Slot 372 reads 70 bytes from 10825 and ends before 10895.
        /// </summary>
        public static string dE() {
            return global::ala.atx.axd[372] == null ? global::ala.atx.axe(372, 10825, 70) : global::ala.atx.axd[372];
        }

        /// <summary>
        /// Slot 373 spans 40 bytes from 10895, so the last slot begins at 10935.
        /// </summary>
        public static string de() {
            return global::ala.atx.axd[373] == null ? global::ala.atx.axe(373, 10895, 40) : global::ala.atx.axd[373];
        }

        /// <summary>
        /// Slot 374 is the highest index, which is why axd needs 375 elements. Its 74 bytes from
        /// 10935 end at 11008, so axc must hold at least 11009 bytes. Changing any earlier length
        /// shifts this offset and all others after that slot.
        /// </summary>
        public static string dF() {
            return global::ala.atx.axd[374] == null ? global::ala.atx.axe(374, 10935, 74) : global::ala.atx.axd[374];
        }
    }
}
