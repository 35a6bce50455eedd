// The hidden string table's cache and blank pool, and the accessors that callers use beside those
// of atx.cs. Each accessor's slot is the index its name encodes in the table's own naming order
// (A, a, B, b, ... z, then two and three letters, base 52); no data for these entries exists here,
// so they take offset 0 and length 0.
namespace ala {
    internal partial class atx {
        /// <summary>
        /// It runs before the first call to any accessor, so axd and axc exist whenever an accessor
        /// reads them.
        /// </summary>
        static atx() {
            // Blank placeholder pool, as long as the last entry's end (10935 + 74).
            global::ala.atx.axc = new byte[11009];
            // There are 3160 slots, so the highest valid index is 3159, the one aEt uses. An
            // accessor with a larger index would throw IndexOutOfRangeException.
            global::ala.atx.axd = new string[3160];
        }

        public static string df() {
            // A non-null slot is returned without calling axe. While the slot stays null, every
            // call passes this index with offset 0 and length 0 again. Every accessor below
            // follows the same pattern, and each uses its own index.
            return global::ala.atx.axd[375] == null ? global::ala.atx.axe(375, 0, 0) : global::ala.atx.axd[375];
        }

        public static string dG() {
            return global::ala.atx.axd[376] == null ? global::ala.atx.axe(376, 0, 0) : global::ala.atx.axd[376];
        }

        public static string dg() {
            return global::ala.atx.axd[377] == null ? global::ala.atx.axe(377, 0, 0) : global::ala.atx.axd[377];
        }

        public static string dH() {
            return global::ala.atx.axd[378] == null ? global::ala.atx.axe(378, 0, 0) : global::ala.atx.axd[378];
        }

        public static string Eb() {
            return global::ala.atx.axd[419] == null ? global::ala.atx.axe(419, 0, 0) : global::ala.atx.axd[419];
        }

        public static string EZ() {
            return global::ala.atx.axd[466] == null ? global::ala.atx.axe(466, 0, 0) : global::ala.atx.axd[466];
        }

        public static string Ff() {
            return global::ala.atx.axd[531] == null ? global::ala.atx.axe(531, 0, 0) : global::ala.atx.axd[531];
        }

        public static string fo() {
            return global::ala.atx.axd[601] == null ? global::ala.atx.axe(601, 0, 0) : global::ala.atx.axd[601];
        }

        public static string fP() {
            return global::ala.atx.axd[602] == null ? global::ala.atx.axe(602, 0, 0) : global::ala.atx.axd[602];
        }

        public static string fp() {
            return global::ala.atx.axd[603] == null ? global::ala.atx.axe(603, 0, 0) : global::ala.atx.axd[603];
        }

        public static string fQ() {
            return global::ala.atx.axd[604] == null ? global::ala.atx.axe(604, 0, 0) : global::ala.atx.axd[604];
        }

        public static string fq() {
            return global::ala.atx.axd[605] == null ? global::ala.atx.axe(605, 0, 0) : global::ala.atx.axd[605];
        }

        public static string fR() {
            return global::ala.atx.axd[606] == null ? global::ala.atx.axe(606, 0, 0) : global::ala.atx.axd[606];
        }

        public static string fr() {
            return global::ala.atx.axd[607] == null ? global::ala.atx.axe(607, 0, 0) : global::ala.atx.axd[607];
        }

        public static string fS() {
            return global::ala.atx.axd[608] == null ? global::ala.atx.axe(608, 0, 0) : global::ala.atx.axd[608];
        }

        public static string fs() {
            return global::ala.atx.axd[609] == null ? global::ala.atx.axe(609, 0, 0) : global::ala.atx.axd[609];
        }

        public static string fT() {
            return global::ala.atx.axd[610] == null ? global::ala.atx.axe(610, 0, 0) : global::ala.atx.axd[610];
        }

        public static string ft() {
            return global::ala.atx.axd[611] == null ? global::ala.atx.axe(611, 0, 0) : global::ala.atx.axd[611];
        }

        public static string fU() {
            return global::ala.atx.axd[612] == null ? global::ala.atx.axe(612, 0, 0) : global::ala.atx.axd[612];
        }

        public static string fu() {
            return global::ala.atx.axd[613] == null ? global::ala.atx.axe(613, 0, 0) : global::ala.atx.axd[613];
        }

        public static string fV() {
            return global::ala.atx.axd[614] == null ? global::ala.atx.axe(614, 0, 0) : global::ala.atx.axd[614];
        }

        public static string fv() {
            return global::ala.atx.axd[615] == null ? global::ala.atx.axe(615, 0, 0) : global::ala.atx.axd[615];
        }

        public static string fW() {
            return global::ala.atx.axd[616] == null ? global::ala.atx.axe(616, 0, 0) : global::ala.atx.axd[616];
        }

        public static string fw() {
            return global::ala.atx.axd[617] == null ? global::ala.atx.axe(617, 0, 0) : global::ala.atx.axd[617];
        }

        public static string fX() {
            return global::ala.atx.axd[618] == null ? global::ala.atx.axe(618, 0, 0) : global::ala.atx.axd[618];
        }

        public static string fx() {
            return global::ala.atx.axd[619] == null ? global::ala.atx.axe(619, 0, 0) : global::ala.atx.axd[619];
        }

        public static string fY() {
            return global::ala.atx.axd[620] == null ? global::ala.atx.axe(620, 0, 0) : global::ala.atx.axd[620];
        }

        public static string fy() {
            return global::ala.atx.axd[621] == null ? global::ala.atx.axe(621, 0, 0) : global::ala.atx.axd[621];
        }

        public static string fZ() {
            return global::ala.atx.axd[622] == null ? global::ala.atx.axe(622, 0, 0) : global::ala.atx.axd[622];
        }

        public static string fz() {
            return global::ala.atx.axd[623] == null ? global::ala.atx.axe(623, 0, 0) : global::ala.atx.axd[623];
        }

        public static string GA() {
            return global::ala.atx.axd[624] == null ? global::ala.atx.axe(624, 0, 0) : global::ala.atx.axd[624];
        }

        public static string Ga() {
            return global::ala.atx.axd[625] == null ? global::ala.atx.axe(625, 0, 0) : global::ala.atx.axd[625];
        }

        public static string GB() {
            return global::ala.atx.axd[626] == null ? global::ala.atx.axe(626, 0, 0) : global::ala.atx.axd[626];
        }

        public static string Gb() {
            return global::ala.atx.axd[627] == null ? global::ala.atx.axe(627, 0, 0) : global::ala.atx.axd[627];
        }

        public static string GC() {
            return global::ala.atx.axd[628] == null ? global::ala.atx.axe(628, 0, 0) : global::ala.atx.axd[628];
        }

        public static string Gc() {
            return global::ala.atx.axd[629] == null ? global::ala.atx.axe(629, 0, 0) : global::ala.atx.axd[629];
        }

        public static string GD() {
            return global::ala.atx.axd[630] == null ? global::ala.atx.axe(630, 0, 0) : global::ala.atx.axd[630];
        }

        public static string Gd() {
            return global::ala.atx.axd[631] == null ? global::ala.atx.axe(631, 0, 0) : global::ala.atx.axd[631];
        }

        public static string GE() {
            return global::ala.atx.axd[632] == null ? global::ala.atx.axe(632, 0, 0) : global::ala.atx.axd[632];
        }

        public static string Ge() {
            return global::ala.atx.axd[633] == null ? global::ala.atx.axe(633, 0, 0) : global::ala.atx.axd[633];
        }

        public static string GF() {
            return global::ala.atx.axd[634] == null ? global::ala.atx.axe(634, 0, 0) : global::ala.atx.axd[634];
        }

        public static string Gf() {
            return global::ala.atx.axd[635] == null ? global::ala.atx.axe(635, 0, 0) : global::ala.atx.axd[635];
        }

        public static string JP() {
            return global::ala.atx.axd[966] == null ? global::ala.atx.axe(966, 0, 0) : global::ala.atx.axd[966];
        }

        public static string MS() {
            return global::ala.atx.axd[1284] == null ? global::ala.atx.axe(1284, 0, 0) : global::ala.atx.axd[1284];
        }

        public static string mD() {
            return global::ala.atx.axd[1306] == null ? global::ala.atx.axe(1306, 0, 0) : global::ala.atx.axd[1306];
        }

        public static string Pl() {
            return global::ala.atx.axd[1583] == null ? global::ala.atx.axe(1583, 0, 0) : global::ala.atx.axd[1583];
        }

        public static string Pn() {
            return global::ala.atx.axd[1587] == null ? global::ala.atx.axe(1587, 0, 0) : global::ala.atx.axd[1587];
        }

        public static string PO() {
            return global::ala.atx.axd[1588] == null ? global::ala.atx.axe(1588, 0, 0) : global::ala.atx.axd[1588];
        }

        public static string Po() {
            return global::ala.atx.axd[1589] == null ? global::ala.atx.axe(1589, 0, 0) : global::ala.atx.axd[1589];
        }

        public static string PP() {
            return global::ala.atx.axd[1590] == null ? global::ala.atx.axe(1590, 0, 0) : global::ala.atx.axd[1590];
        }

        public static string Pp() {
            return global::ala.atx.axd[1591] == null ? global::ala.atx.axe(1591, 0, 0) : global::ala.atx.axd[1591];
        }

        public static string PQ() {
            return global::ala.atx.axd[1592] == null ? global::ala.atx.axe(1592, 0, 0) : global::ala.atx.axd[1592];
        }

        public static string Pq() {
            return global::ala.atx.axd[1593] == null ? global::ala.atx.axe(1593, 0, 0) : global::ala.atx.axd[1593];
        }

        public static string PR() {
            return global::ala.atx.axd[1594] == null ? global::ala.atx.axe(1594, 0, 0) : global::ala.atx.axd[1594];
        }

        public static string Pr() {
            return global::ala.atx.axd[1595] == null ? global::ala.atx.axe(1595, 0, 0) : global::ala.atx.axd[1595];
        }

        public static string PS() {
            return global::ala.atx.axd[1596] == null ? global::ala.atx.axe(1596, 0, 0) : global::ala.atx.axd[1596];
        }

        public static string Ps() {
            return global::ala.atx.axd[1597] == null ? global::ala.atx.axe(1597, 0, 0) : global::ala.atx.axd[1597];
        }

        public static string PT() {
            return global::ala.atx.axd[1598] == null ? global::ala.atx.axe(1598, 0, 0) : global::ala.atx.axd[1598];
        }

        public static string Pt() {
            return global::ala.atx.axd[1599] == null ? global::ala.atx.axe(1599, 0, 0) : global::ala.atx.axd[1599];
        }

        public static string PU() {
            return global::ala.atx.axd[1600] == null ? global::ala.atx.axe(1600, 0, 0) : global::ala.atx.axd[1600];
        }

        public static string Pu() {
            return global::ala.atx.axd[1601] == null ? global::ala.atx.axe(1601, 0, 0) : global::ala.atx.axd[1601];
        }

        public static string PV() {
            return global::ala.atx.axd[1602] == null ? global::ala.atx.axe(1602, 0, 0) : global::ala.atx.axd[1602];
        }

        public static string Pv() {
            return global::ala.atx.axd[1603] == null ? global::ala.atx.axe(1603, 0, 0) : global::ala.atx.axd[1603];
        }

        public static string PW() {
            return global::ala.atx.axd[1604] == null ? global::ala.atx.axe(1604, 0, 0) : global::ala.atx.axd[1604];
        }

        public static string QY() {
            return global::ala.atx.axd[1712] == null ? global::ala.atx.axe(1712, 0, 0) : global::ala.atx.axd[1712];
        }

        public static string Qy() {
            return global::ala.atx.axd[1713] == null ? global::ala.atx.axe(1713, 0, 0) : global::ala.atx.axd[1713];
        }

        public static string RR() {
            return global::ala.atx.axd[1802] == null ? global::ala.atx.axe(1802, 0, 0) : global::ala.atx.axd[1802];
        }

        public static string Rr() {
            return global::ala.atx.axd[1803] == null ? global::ala.atx.axe(1803, 0, 0) : global::ala.atx.axd[1803];
        }

        public static string RS() {
            return global::ala.atx.axd[1804] == null ? global::ala.atx.axe(1804, 0, 0) : global::ala.atx.axd[1804];
        }

        public static string Rt() {
            return global::ala.atx.axd[1807] == null ? global::ala.atx.axe(1807, 0, 0) : global::ala.atx.axd[1807];
        }

        public static string RU() {
            return global::ala.atx.axd[1808] == null ? global::ala.atx.axe(1808, 0, 0) : global::ala.atx.axd[1808];
        }

        public static string Ru() {
            return global::ala.atx.axd[1809] == null ? global::ala.atx.axe(1809, 0, 0) : global::ala.atx.axd[1809];
        }

        public static string RV() {
            return global::ala.atx.axd[1810] == null ? global::ala.atx.axe(1810, 0, 0) : global::ala.atx.axd[1810];
        }

        public static string Rv() {
            return global::ala.atx.axd[1811] == null ? global::ala.atx.axe(1811, 0, 0) : global::ala.atx.axd[1811];
        }

        public static string RW() {
            return global::ala.atx.axd[1812] == null ? global::ala.atx.axe(1812, 0, 0) : global::ala.atx.axd[1812];
        }

        public static string Rw() {
            return global::ala.atx.axd[1813] == null ? global::ala.atx.axe(1813, 0, 0) : global::ala.atx.axd[1813];
        }

        public static string RX() {
            return global::ala.atx.axd[1814] == null ? global::ala.atx.axe(1814, 0, 0) : global::ala.atx.axd[1814];
        }

        public static string Rx() {
            return global::ala.atx.axd[1815] == null ? global::ala.atx.axe(1815, 0, 0) : global::ala.atx.axd[1815];
        }

        public static string RY() {
            return global::ala.atx.axd[1816] == null ? global::ala.atx.axe(1816, 0, 0) : global::ala.atx.axd[1816];
        }

        public static string Ry() {
            return global::ala.atx.axd[1817] == null ? global::ala.atx.axe(1817, 0, 0) : global::ala.atx.axd[1817];
        }

        public static string RZ() {
            return global::ala.atx.axd[1818] == null ? global::ala.atx.axe(1818, 0, 0) : global::ala.atx.axd[1818];
        }

        public static string Rz() {
            return global::ala.atx.axd[1819] == null ? global::ala.atx.axe(1819, 0, 0) : global::ala.atx.axd[1819];
        }

        public static string rA() {
            return global::ala.atx.axd[1820] == null ? global::ala.atx.axe(1820, 0, 0) : global::ala.atx.axd[1820];
        }

        public static string ra() {
            return global::ala.atx.axd[1821] == null ? global::ala.atx.axe(1821, 0, 0) : global::ala.atx.axd[1821];
        }

        public static string rB() {
            return global::ala.atx.axd[1822] == null ? global::ala.atx.axe(1822, 0, 0) : global::ala.atx.axd[1822];
        }

        public static string rf() {
            return global::ala.atx.axd[1831] == null ? global::ala.atx.axe(1831, 0, 0) : global::ala.atx.axd[1831];
        }

        public static string rG() {
            return global::ala.atx.axd[1832] == null ? global::ala.atx.axe(1832, 0, 0) : global::ala.atx.axd[1832];
        }

        public static string rh() {
            return global::ala.atx.axd[1835] == null ? global::ala.atx.axe(1835, 0, 0) : global::ala.atx.axd[1835];
        }

        public static string Sb() {
            return global::ala.atx.axd[1875] == null ? global::ala.atx.axe(1875, 0, 0) : global::ala.atx.axd[1875];
        }

        public static string SC() {
            return global::ala.atx.axd[1876] == null ? global::ala.atx.axe(1876, 0, 0) : global::ala.atx.axd[1876];
        }

        public static string Sc() {
            return global::ala.atx.axd[1877] == null ? global::ala.atx.axe(1877, 0, 0) : global::ala.atx.axd[1877];
        }

        public static string SD() {
            return global::ala.atx.axd[1878] == null ? global::ala.atx.axe(1878, 0, 0) : global::ala.atx.axd[1878];
        }

        public static string Sd() {
            return global::ala.atx.axd[1879] == null ? global::ala.atx.axe(1879, 0, 0) : global::ala.atx.axd[1879];
        }

        public static string SE() {
            return global::ala.atx.axd[1880] == null ? global::ala.atx.axe(1880, 0, 0) : global::ala.atx.axd[1880];
        }

        public static string Se() {
            return global::ala.atx.axd[1881] == null ? global::ala.atx.axe(1881, 0, 0) : global::ala.atx.axd[1881];
        }

        public static string SF() {
            return global::ala.atx.axd[1882] == null ? global::ala.atx.axe(1882, 0, 0) : global::ala.atx.axd[1882];
        }

        public static string Sf() {
            return global::ala.atx.axd[1883] == null ? global::ala.atx.axe(1883, 0, 0) : global::ala.atx.axd[1883];
        }

        public static string SG() {
            return global::ala.atx.axd[1884] == null ? global::ala.atx.axe(1884, 0, 0) : global::ala.atx.axd[1884];
        }

        public static string Sg() {
            return global::ala.atx.axd[1885] == null ? global::ala.atx.axe(1885, 0, 0) : global::ala.atx.axd[1885];
        }

        public static string SH() {
            return global::ala.atx.axd[1886] == null ? global::ala.atx.axe(1886, 0, 0) : global::ala.atx.axd[1886];
        }

        public static string Sh() {
            return global::ala.atx.axd[1887] == null ? global::ala.atx.axe(1887, 0, 0) : global::ala.atx.axd[1887];
        }

        public static string SI() {
            return global::ala.atx.axd[1888] == null ? global::ala.atx.axe(1888, 0, 0) : global::ala.atx.axd[1888];
        }

        public static string Si() {
            return global::ala.atx.axd[1889] == null ? global::ala.atx.axe(1889, 0, 0) : global::ala.atx.axd[1889];
        }

        public static string SJ() {
            return global::ala.atx.axd[1890] == null ? global::ala.atx.axe(1890, 0, 0) : global::ala.atx.axd[1890];
        }

        public static string Sj() {
            return global::ala.atx.axd[1891] == null ? global::ala.atx.axe(1891, 0, 0) : global::ala.atx.axd[1891];
        }

        public static string SK() {
            return global::ala.atx.axd[1892] == null ? global::ala.atx.axe(1892, 0, 0) : global::ala.atx.axd[1892];
        }

        public static string Sk() {
            return global::ala.atx.axd[1893] == null ? global::ala.atx.axe(1893, 0, 0) : global::ala.atx.axd[1893];
        }

        public static string SL() {
            return global::ala.atx.axd[1894] == null ? global::ala.atx.axe(1894, 0, 0) : global::ala.atx.axd[1894];
        }

        public static string Sl() {
            return global::ala.atx.axd[1895] == null ? global::ala.atx.axe(1895, 0, 0) : global::ala.atx.axd[1895];
        }

        public static string SM() {
            return global::ala.atx.axd[1896] == null ? global::ala.atx.axe(1896, 0, 0) : global::ala.atx.axd[1896];
        }

        public static string Sm() {
            return global::ala.atx.axd[1897] == null ? global::ala.atx.axe(1897, 0, 0) : global::ala.atx.axd[1897];
        }

        public static string SN() {
            return global::ala.atx.axd[1898] == null ? global::ala.atx.axe(1898, 0, 0) : global::ala.atx.axd[1898];
        }

        public static string Sn() {
            return global::ala.atx.axd[1899] == null ? global::ala.atx.axe(1899, 0, 0) : global::ala.atx.axd[1899];
        }

        public static string SO() {
            return global::ala.atx.axd[1900] == null ? global::ala.atx.axe(1900, 0, 0) : global::ala.atx.axd[1900];
        }

        public static string So() {
            return global::ala.atx.axd[1901] == null ? global::ala.atx.axe(1901, 0, 0) : global::ala.atx.axd[1901];
        }

        public static string SP() {
            return global::ala.atx.axd[1902] == null ? global::ala.atx.axe(1902, 0, 0) : global::ala.atx.axd[1902];
        }

        public static string Sx() {
            return global::ala.atx.axd[1919] == null ? global::ala.atx.axe(1919, 0, 0) : global::ala.atx.axd[1919];
        }

        public static string SY() {
            return global::ala.atx.axd[1920] == null ? global::ala.atx.axe(1920, 0, 0) : global::ala.atx.axd[1920];
        }

        public static string Sz() {
            return global::ala.atx.axd[1923] == null ? global::ala.atx.axe(1923, 0, 0) : global::ala.atx.axd[1923];
        }

        public static string Xx() {
            return global::ala.atx.axd[2439] == null ? global::ala.atx.axe(2439, 0, 0) : global::ala.atx.axd[2439];
        }

        public static string XY() {
            return global::ala.atx.axd[2440] == null ? global::ala.atx.axe(2440, 0, 0) : global::ala.atx.axd[2440];
        }

        public static string xC() {
            return global::ala.atx.axd[2448] == null ? global::ala.atx.axe(2448, 0, 0) : global::ala.atx.axd[2448];
        }

        public static string xc() {
            return global::ala.atx.axd[2449] == null ? global::ala.atx.axe(2449, 0, 0) : global::ala.atx.axd[2449];
        }

        public static string xf() {
            return global::ala.atx.axd[2455] == null ? global::ala.atx.axe(2455, 0, 0) : global::ala.atx.axd[2455];
        }

        public static string xn() {
            return global::ala.atx.axd[2471] == null ? global::ala.atx.axe(2471, 0, 0) : global::ala.atx.axd[2471];
        }

        public static string xO() {
            return global::ala.atx.axd[2472] == null ? global::ala.atx.axe(2472, 0, 0) : global::ala.atx.axd[2472];
        }

        public static string xo() {
            return global::ala.atx.axd[2473] == null ? global::ala.atx.axe(2473, 0, 0) : global::ala.atx.axd[2473];
        }

        public static string xP() {
            return global::ala.atx.axd[2474] == null ? global::ala.atx.axe(2474, 0, 0) : global::ala.atx.axd[2474];
        }

        public static string xp() {
            return global::ala.atx.axd[2475] == null ? global::ala.atx.axe(2475, 0, 0) : global::ala.atx.axd[2475];
        }

        public static string xQ() {
            return global::ala.atx.axd[2476] == null ? global::ala.atx.axe(2476, 0, 0) : global::ala.atx.axd[2476];
        }

        public static string xq() {
            return global::ala.atx.axd[2477] == null ? global::ala.atx.axe(2477, 0, 0) : global::ala.atx.axd[2477];
        }

        public static string xR() {
            return global::ala.atx.axd[2478] == null ? global::ala.atx.axe(2478, 0, 0) : global::ala.atx.axd[2478];
        }

        public static string xr() {
            return global::ala.atx.axd[2479] == null ? global::ala.atx.axe(2479, 0, 0) : global::ala.atx.axd[2479];
        }

        public static string xS() {
            return global::ala.atx.axd[2480] == null ? global::ala.atx.axe(2480, 0, 0) : global::ala.atx.axd[2480];
        }

        public static string xs() {
            return global::ala.atx.axd[2481] == null ? global::ala.atx.axe(2481, 0, 0) : global::ala.atx.axd[2481];
        }

        public static string xT() {
            return global::ala.atx.axd[2482] == null ? global::ala.atx.axe(2482, 0, 0) : global::ala.atx.axd[2482];
        }

        public static string xt() {
            return global::ala.atx.axd[2483] == null ? global::ala.atx.axe(2483, 0, 0) : global::ala.atx.axd[2483];
        }

        public static string xU() {
            return global::ala.atx.axd[2484] == null ? global::ala.atx.axe(2484, 0, 0) : global::ala.atx.axd[2484];
        }

        public static string xu() {
            return global::ala.atx.axd[2485] == null ? global::ala.atx.axe(2485, 0, 0) : global::ala.atx.axd[2485];
        }

        public static string xV() {
            return global::ala.atx.axd[2486] == null ? global::ala.atx.axe(2486, 0, 0) : global::ala.atx.axd[2486];
        }

        public static string xv() {
            return global::ala.atx.axd[2487] == null ? global::ala.atx.axe(2487, 0, 0) : global::ala.atx.axd[2487];
        }

        public static string xW() {
            return global::ala.atx.axd[2488] == null ? global::ala.atx.axe(2488, 0, 0) : global::ala.atx.axd[2488];
        }

        public static string xw() {
            return global::ala.atx.axd[2489] == null ? global::ala.atx.axe(2489, 0, 0) : global::ala.atx.axd[2489];
        }

        public static string xX() {
            return global::ala.atx.axd[2490] == null ? global::ala.atx.axe(2490, 0, 0) : global::ala.atx.axd[2490];
        }

        public static string xx() {
            return global::ala.atx.axd[2491] == null ? global::ala.atx.axe(2491, 0, 0) : global::ala.atx.axd[2491];
        }

        public static string xY() {
            return global::ala.atx.axd[2492] == null ? global::ala.atx.axe(2492, 0, 0) : global::ala.atx.axd[2492];
        }

        public static string xy() {
            return global::ala.atx.axd[2493] == null ? global::ala.atx.axe(2493, 0, 0) : global::ala.atx.axd[2493];
        }

        public static string xZ() {
            return global::ala.atx.axd[2494] == null ? global::ala.atx.axe(2494, 0, 0) : global::ala.atx.axd[2494];
        }

        public static string xz() {
            return global::ala.atx.axd[2495] == null ? global::ala.atx.axe(2495, 0, 0) : global::ala.atx.axd[2495];
        }

        public static string YA() {
            return global::ala.atx.axd[2496] == null ? global::ala.atx.axe(2496, 0, 0) : global::ala.atx.axd[2496];
        }

        public static string Ya() {
            return global::ala.atx.axd[2497] == null ? global::ala.atx.axe(2497, 0, 0) : global::ala.atx.axd[2497];
        }

        public static string YB() {
            return global::ala.atx.axd[2498] == null ? global::ala.atx.axe(2498, 0, 0) : global::ala.atx.axd[2498];
        }

        public static string Yb() {
            return global::ala.atx.axd[2499] == null ? global::ala.atx.axe(2499, 0, 0) : global::ala.atx.axd[2499];
        }

        public static string YC() {
            return global::ala.atx.axd[2500] == null ? global::ala.atx.axe(2500, 0, 0) : global::ala.atx.axd[2500];
        }

        public static string Yc() {
            return global::ala.atx.axd[2501] == null ? global::ala.atx.axe(2501, 0, 0) : global::ala.atx.axd[2501];
        }

        public static string YD() {
            return global::ala.atx.axd[2502] == null ? global::ala.atx.axe(2502, 0, 0) : global::ala.atx.axd[2502];
        }

        public static string Yd() {
            return global::ala.atx.axd[2503] == null ? global::ala.atx.axe(2503, 0, 0) : global::ala.atx.axd[2503];
        }

        public static string YE() {
            return global::ala.atx.axd[2504] == null ? global::ala.atx.axe(2504, 0, 0) : global::ala.atx.axd[2504];
        }

        public static string Ye() {
            return global::ala.atx.axd[2505] == null ? global::ala.atx.axe(2505, 0, 0) : global::ala.atx.axd[2505];
        }

        public static string YF() {
            return global::ala.atx.axd[2506] == null ? global::ala.atx.axe(2506, 0, 0) : global::ala.atx.axd[2506];
        }

        public static string Yf() {
            return global::ala.atx.axd[2507] == null ? global::ala.atx.axe(2507, 0, 0) : global::ala.atx.axd[2507];
        }

        public static string YG() {
            return global::ala.atx.axd[2508] == null ? global::ala.atx.axe(2508, 0, 0) : global::ala.atx.axd[2508];
        }

        public static string Yg() {
            return global::ala.atx.axd[2509] == null ? global::ala.atx.axe(2509, 0, 0) : global::ala.atx.axd[2509];
        }

        public static string YH() {
            return global::ala.atx.axd[2510] == null ? global::ala.atx.axe(2510, 0, 0) : global::ala.atx.axd[2510];
        }

        public static string Yh() {
            return global::ala.atx.axd[2511] == null ? global::ala.atx.axe(2511, 0, 0) : global::ala.atx.axd[2511];
        }

        public static string YI() {
            return global::ala.atx.axd[2512] == null ? global::ala.atx.axe(2512, 0, 0) : global::ala.atx.axd[2512];
        }

        public static string Yi() {
            return global::ala.atx.axd[2513] == null ? global::ala.atx.axe(2513, 0, 0) : global::ala.atx.axd[2513];
        }

        public static string YJ() {
            return global::ala.atx.axd[2514] == null ? global::ala.atx.axe(2514, 0, 0) : global::ala.atx.axd[2514];
        }

        public static string Yj() {
            return global::ala.atx.axd[2515] == null ? global::ala.atx.axe(2515, 0, 0) : global::ala.atx.axd[2515];
        }

        public static string YK() {
            return global::ala.atx.axd[2516] == null ? global::ala.atx.axe(2516, 0, 0) : global::ala.atx.axd[2516];
        }

        public static string Yk() {
            return global::ala.atx.axd[2517] == null ? global::ala.atx.axe(2517, 0, 0) : global::ala.atx.axd[2517];
        }

        public static string YL() {
            return global::ala.atx.axd[2518] == null ? global::ala.atx.axe(2518, 0, 0) : global::ala.atx.axd[2518];
        }

        public static string Yl() {
            return global::ala.atx.axd[2519] == null ? global::ala.atx.axe(2519, 0, 0) : global::ala.atx.axd[2519];
        }

        public static string YM() {
            return global::ala.atx.axd[2520] == null ? global::ala.atx.axe(2520, 0, 0) : global::ala.atx.axd[2520];
        }

        public static string Ym() {
            return global::ala.atx.axd[2521] == null ? global::ala.atx.axe(2521, 0, 0) : global::ala.atx.axd[2521];
        }

        public static string YN() {
            return global::ala.atx.axd[2522] == null ? global::ala.atx.axe(2522, 0, 0) : global::ala.atx.axd[2522];
        }

        public static string Yn() {
            return global::ala.atx.axd[2523] == null ? global::ala.atx.axe(2523, 0, 0) : global::ala.atx.axd[2523];
        }

        public static string YO() {
            return global::ala.atx.axd[2524] == null ? global::ala.atx.axe(2524, 0, 0) : global::ala.atx.axd[2524];
        }

        public static string Yo() {
            return global::ala.atx.axd[2525] == null ? global::ala.atx.axe(2525, 0, 0) : global::ala.atx.axd[2525];
        }

        public static string YP() {
            return global::ala.atx.axd[2526] == null ? global::ala.atx.axe(2526, 0, 0) : global::ala.atx.axd[2526];
        }

        public static string Yp() {
            return global::ala.atx.axd[2527] == null ? global::ala.atx.axe(2527, 0, 0) : global::ala.atx.axd[2527];
        }

        public static string YQ() {
            return global::ala.atx.axd[2528] == null ? global::ala.atx.axe(2528, 0, 0) : global::ala.atx.axd[2528];
        }

        public static string Yq() {
            return global::ala.atx.axd[2529] == null ? global::ala.atx.axe(2529, 0, 0) : global::ala.atx.axd[2529];
        }

        public static string YR() {
            return global::ala.atx.axd[2530] == null ? global::ala.atx.axe(2530, 0, 0) : global::ala.atx.axd[2530];
        }

        public static string Yr() {
            return global::ala.atx.axd[2531] == null ? global::ala.atx.axe(2531, 0, 0) : global::ala.atx.axd[2531];
        }

        public static string YS() {
            return global::ala.atx.axd[2532] == null ? global::ala.atx.axe(2532, 0, 0) : global::ala.atx.axd[2532];
        }

        public static string Ys() {
            return global::ala.atx.axd[2533] == null ? global::ala.atx.axe(2533, 0, 0) : global::ala.atx.axd[2533];
        }

        public static string YT() {
            return global::ala.atx.axd[2534] == null ? global::ala.atx.axe(2534, 0, 0) : global::ala.atx.axd[2534];
        }

        public static string Yt() {
            return global::ala.atx.axd[2535] == null ? global::ala.atx.axe(2535, 0, 0) : global::ala.atx.axd[2535];
        }

        public static string YU() {
            return global::ala.atx.axd[2536] == null ? global::ala.atx.axe(2536, 0, 0) : global::ala.atx.axd[2536];
        }

        public static string Yu() {
            return global::ala.atx.axd[2537] == null ? global::ala.atx.axe(2537, 0, 0) : global::ala.atx.axd[2537];
        }

        public static string YV() {
            return global::ala.atx.axd[2538] == null ? global::ala.atx.axe(2538, 0, 0) : global::ala.atx.axd[2538];
        }

        public static string Yv() {
            return global::ala.atx.axd[2539] == null ? global::ala.atx.axe(2539, 0, 0) : global::ala.atx.axd[2539];
        }

        public static string YW() {
            return global::ala.atx.axd[2540] == null ? global::ala.atx.axe(2540, 0, 0) : global::ala.atx.axd[2540];
        }

        public static string Yw() {
            return global::ala.atx.axd[2541] == null ? global::ala.atx.axe(2541, 0, 0) : global::ala.atx.axd[2541];
        }

        public static string YX() {
            return global::ala.atx.axd[2542] == null ? global::ala.atx.axe(2542, 0, 0) : global::ala.atx.axd[2542];
        }

        public static string Yx() {
            return global::ala.atx.axd[2543] == null ? global::ala.atx.axe(2543, 0, 0) : global::ala.atx.axd[2543];
        }

        public static string YY() {
            return global::ala.atx.axd[2544] == null ? global::ala.atx.axe(2544, 0, 0) : global::ala.atx.axd[2544];
        }

        public static string Yy() {
            return global::ala.atx.axd[2545] == null ? global::ala.atx.axe(2545, 0, 0) : global::ala.atx.axd[2545];
        }

        public static string YZ() {
            return global::ala.atx.axd[2546] == null ? global::ala.atx.axe(2546, 0, 0) : global::ala.atx.axd[2546];
        }

        public static string Yz() {
            return global::ala.atx.axd[2547] == null ? global::ala.atx.axe(2547, 0, 0) : global::ala.atx.axd[2547];
        }

        public static string aBi() {
            return global::ala.atx.axd[2825] == null ? global::ala.atx.axe(2825, 0, 0) : global::ala.atx.axd[2825];
        }

        public static string act() {
            return global::ala.atx.axd[3003] == null ? global::ala.atx.axe(3003, 0, 0) : global::ala.atx.axd[3003];
        }

        public static string acU() {
            return global::ala.atx.axd[3004] == null ? global::ala.atx.axe(3004, 0, 0) : global::ala.atx.axd[3004];
        }

        public static string acu() {
            return global::ala.atx.axd[3005] == null ? global::ala.atx.axe(3005, 0, 0) : global::ala.atx.axd[3005];
        }

        public static string acV() {
            return global::ala.atx.axd[3006] == null ? global::ala.atx.axe(3006, 0, 0) : global::ala.atx.axd[3006];
        }

        public static string acv() {
            return global::ala.atx.axd[3007] == null ? global::ala.atx.axe(3007, 0, 0) : global::ala.atx.axd[3007];
        }

        public static string acW() {
            return global::ala.atx.axd[3008] == null ? global::ala.atx.axe(3008, 0, 0) : global::ala.atx.axd[3008];
        }

        public static string acw() {
            return global::ala.atx.axd[3009] == null ? global::ala.atx.axe(3009, 0, 0) : global::ala.atx.axd[3009];
        }

        public static string acX() {
            return global::ala.atx.axd[3010] == null ? global::ala.atx.axe(3010, 0, 0) : global::ala.atx.axd[3010];
        }

        public static string acx() {
            return global::ala.atx.axd[3011] == null ? global::ala.atx.axe(3011, 0, 0) : global::ala.atx.axd[3011];
        }

        public static string acY() {
            return global::ala.atx.axd[3012] == null ? global::ala.atx.axe(3012, 0, 0) : global::ala.atx.axd[3012];
        }

        public static string acy() {
            return global::ala.atx.axd[3013] == null ? global::ala.atx.axe(3013, 0, 0) : global::ala.atx.axd[3013];
        }

        public static string acZ() {
            return global::ala.atx.axd[3014] == null ? global::ala.atx.axe(3014, 0, 0) : global::ala.atx.axd[3014];
        }

        public static string acz() {
            return global::ala.atx.axd[3015] == null ? global::ala.atx.axe(3015, 0, 0) : global::ala.atx.axd[3015];
        }

        public static string aDA() {
            return global::ala.atx.axd[3016] == null ? global::ala.atx.axe(3016, 0, 0) : global::ala.atx.axd[3016];
        }

        public static string aDa() {
            return global::ala.atx.axd[3017] == null ? global::ala.atx.axe(3017, 0, 0) : global::ala.atx.axd[3017];
        }

        public static string aDB() {
            return global::ala.atx.axd[3018] == null ? global::ala.atx.axe(3018, 0, 0) : global::ala.atx.axd[3018];
        }

        public static string aDb() {
            return global::ala.atx.axd[3019] == null ? global::ala.atx.axe(3019, 0, 0) : global::ala.atx.axd[3019];
        }

        public static string aDC() {
            return global::ala.atx.axd[3020] == null ? global::ala.atx.axe(3020, 0, 0) : global::ala.atx.axd[3020];
        }

        public static string aDc() {
            return global::ala.atx.axd[3021] == null ? global::ala.atx.axe(3021, 0, 0) : global::ala.atx.axd[3021];
        }

        public static string aDD() {
            return global::ala.atx.axd[3022] == null ? global::ala.atx.axe(3022, 0, 0) : global::ala.atx.axd[3022];
        }

        public static string aDd() {
            return global::ala.atx.axd[3023] == null ? global::ala.atx.axe(3023, 0, 0) : global::ala.atx.axd[3023];
        }

        public static string aDE() {
            return global::ala.atx.axd[3024] == null ? global::ala.atx.axe(3024, 0, 0) : global::ala.atx.axd[3024];
        }

        public static string aDe() {
            return global::ala.atx.axd[3025] == null ? global::ala.atx.axe(3025, 0, 0) : global::ala.atx.axd[3025];
        }

        public static string aDF() {
            return global::ala.atx.axd[3026] == null ? global::ala.atx.axe(3026, 0, 0) : global::ala.atx.axd[3026];
        }

        public static string aDG() {
            return global::ala.atx.axd[3028] == null ? global::ala.atx.axe(3028, 0, 0) : global::ala.atx.axd[3028];
        }

        public static string aDg() {
            return global::ala.atx.axd[3029] == null ? global::ala.atx.axe(3029, 0, 0) : global::ala.atx.axd[3029];
        }

        public static string aDH() {
            return global::ala.atx.axd[3030] == null ? global::ala.atx.axe(3030, 0, 0) : global::ala.atx.axd[3030];
        }

        public static string aDh() {
            return global::ala.atx.axd[3031] == null ? global::ala.atx.axe(3031, 0, 0) : global::ala.atx.axd[3031];
        }

        public static string aDI() {
            return global::ala.atx.axd[3032] == null ? global::ala.atx.axe(3032, 0, 0) : global::ala.atx.axd[3032];
        }

        public static string aDi() {
            return global::ala.atx.axd[3033] == null ? global::ala.atx.axe(3033, 0, 0) : global::ala.atx.axd[3033];
        }

        public static string aDJ() {
            return global::ala.atx.axd[3034] == null ? global::ala.atx.axe(3034, 0, 0) : global::ala.atx.axd[3034];
        }

        public static string aDj() {
            return global::ala.atx.axd[3035] == null ? global::ala.atx.axe(3035, 0, 0) : global::ala.atx.axd[3035];
        }

        public static string aDK() {
            return global::ala.atx.axd[3036] == null ? global::ala.atx.axe(3036, 0, 0) : global::ala.atx.axd[3036];
        }

        public static string aDk() {
            return global::ala.atx.axd[3037] == null ? global::ala.atx.axe(3037, 0, 0) : global::ala.atx.axd[3037];
        }

        public static string aDL() {
            return global::ala.atx.axd[3038] == null ? global::ala.atx.axe(3038, 0, 0) : global::ala.atx.axd[3038];
        }

        public static string aDl() {
            return global::ala.atx.axd[3039] == null ? global::ala.atx.axe(3039, 0, 0) : global::ala.atx.axd[3039];
        }

        public static string aDM() {
            return global::ala.atx.axd[3040] == null ? global::ala.atx.axe(3040, 0, 0) : global::ala.atx.axd[3040];
        }

        public static string aDm() {
            return global::ala.atx.axd[3041] == null ? global::ala.atx.axe(3041, 0, 0) : global::ala.atx.axd[3041];
        }

        public static string aDN() {
            return global::ala.atx.axd[3042] == null ? global::ala.atx.axe(3042, 0, 0) : global::ala.atx.axd[3042];
        }

        public static string aDn() {
            return global::ala.atx.axd[3043] == null ? global::ala.atx.axe(3043, 0, 0) : global::ala.atx.axd[3043];
        }

        public static string aDO() {
            return global::ala.atx.axd[3044] == null ? global::ala.atx.axe(3044, 0, 0) : global::ala.atx.axd[3044];
        }

        public static string aDo() {
            return global::ala.atx.axd[3045] == null ? global::ala.atx.axe(3045, 0, 0) : global::ala.atx.axd[3045];
        }

        public static string aDP() {
            return global::ala.atx.axd[3046] == null ? global::ala.atx.axe(3046, 0, 0) : global::ala.atx.axd[3046];
        }

        public static string aDp() {
            return global::ala.atx.axd[3047] == null ? global::ala.atx.axe(3047, 0, 0) : global::ala.atx.axd[3047];
        }

        public static string aDQ() {
            return global::ala.atx.axd[3048] == null ? global::ala.atx.axe(3048, 0, 0) : global::ala.atx.axd[3048];
        }

        public static string aDq() {
            return global::ala.atx.axd[3049] == null ? global::ala.atx.axe(3049, 0, 0) : global::ala.atx.axd[3049];
        }

        public static string aDR() {
            return global::ala.atx.axd[3050] == null ? global::ala.atx.axe(3050, 0, 0) : global::ala.atx.axd[3050];
        }

        public static string aDr() {
            return global::ala.atx.axd[3051] == null ? global::ala.atx.axe(3051, 0, 0) : global::ala.atx.axd[3051];
        }

        public static string aDS() {
            return global::ala.atx.axd[3052] == null ? global::ala.atx.axe(3052, 0, 0) : global::ala.atx.axd[3052];
        }

        public static string aDs() {
            return global::ala.atx.axd[3053] == null ? global::ala.atx.axe(3053, 0, 0) : global::ala.atx.axd[3053];
        }

        public static string aDT() {
            return global::ala.atx.axd[3054] == null ? global::ala.atx.axe(3054, 0, 0) : global::ala.atx.axd[3054];
        }

        public static string aDt() {
            return global::ala.atx.axd[3055] == null ? global::ala.atx.axe(3055, 0, 0) : global::ala.atx.axd[3055];
        }

        public static string aDU() {
            return global::ala.atx.axd[3056] == null ? global::ala.atx.axe(3056, 0, 0) : global::ala.atx.axd[3056];
        }

        public static string aDu() {
            return global::ala.atx.axd[3057] == null ? global::ala.atx.axe(3057, 0, 0) : global::ala.atx.axd[3057];
        }

        public static string adw() {
            return global::ala.atx.axd[3113] == null ? global::ala.atx.axe(3113, 0, 0) : global::ala.atx.axd[3113];
        }

        public static string adX() {
            return global::ala.atx.axd[3114] == null ? global::ala.atx.axe(3114, 0, 0) : global::ala.atx.axd[3114];
        }

        public static string adx() {
            return global::ala.atx.axd[3115] == null ? global::ala.atx.axe(3115, 0, 0) : global::ala.atx.axd[3115];
        }

        public static string adY() {
            return global::ala.atx.axd[3116] == null ? global::ala.atx.axe(3116, 0, 0) : global::ala.atx.axd[3116];
        }

        public static string ady() {
            return global::ala.atx.axd[3117] == null ? global::ala.atx.axe(3117, 0, 0) : global::ala.atx.axd[3117];
        }

        public static string adZ() {
            return global::ala.atx.axd[3118] == null ? global::ala.atx.axe(3118, 0, 0) : global::ala.atx.axd[3118];
        }

        public static string adz() {
            return global::ala.atx.axd[3119] == null ? global::ala.atx.axe(3119, 0, 0) : global::ala.atx.axd[3119];
        }

        public static string aEA() {
            return global::ala.atx.axd[3120] == null ? global::ala.atx.axe(3120, 0, 0) : global::ala.atx.axd[3120];
        }

        public static string aEa() {
            return global::ala.atx.axd[3121] == null ? global::ala.atx.axe(3121, 0, 0) : global::ala.atx.axd[3121];
        }

        public static string aEB() {
            return global::ala.atx.axd[3122] == null ? global::ala.atx.axe(3122, 0, 0) : global::ala.atx.axd[3122];
        }

        public static string aEb() {
            return global::ala.atx.axd[3123] == null ? global::ala.atx.axe(3123, 0, 0) : global::ala.atx.axd[3123];
        }

        public static string aEC() {
            return global::ala.atx.axd[3124] == null ? global::ala.atx.axe(3124, 0, 0) : global::ala.atx.axd[3124];
        }

        public static string aEc() {
            return global::ala.atx.axd[3125] == null ? global::ala.atx.axe(3125, 0, 0) : global::ala.atx.axd[3125];
        }

        public static string aED() {
            return global::ala.atx.axd[3126] == null ? global::ala.atx.axe(3126, 0, 0) : global::ala.atx.axd[3126];
        }

        public static string aEd() {
            return global::ala.atx.axd[3127] == null ? global::ala.atx.axe(3127, 0, 0) : global::ala.atx.axd[3127];
        }

        public static string aEE() {
            return global::ala.atx.axd[3128] == null ? global::ala.atx.axe(3128, 0, 0) : global::ala.atx.axd[3128];
        }

        public static string aEe() {
            return global::ala.atx.axd[3129] == null ? global::ala.atx.axe(3129, 0, 0) : global::ala.atx.axd[3129];
        }

        public static string aEF() {
            return global::ala.atx.axd[3130] == null ? global::ala.atx.axe(3130, 0, 0) : global::ala.atx.axd[3130];
        }

        public static string aEf() {
            return global::ala.atx.axd[3131] == null ? global::ala.atx.axe(3131, 0, 0) : global::ala.atx.axd[3131];
        }

        public static string aEG() {
            return global::ala.atx.axd[3132] == null ? global::ala.atx.axe(3132, 0, 0) : global::ala.atx.axd[3132];
        }

        public static string aEg() {
            return global::ala.atx.axd[3133] == null ? global::ala.atx.axe(3133, 0, 0) : global::ala.atx.axd[3133];
        }

        public static string aEH() {
            return global::ala.atx.axd[3134] == null ? global::ala.atx.axe(3134, 0, 0) : global::ala.atx.axd[3134];
        }

        public static string aEh() {
            return global::ala.atx.axd[3135] == null ? global::ala.atx.axe(3135, 0, 0) : global::ala.atx.axd[3135];
        }

        public static string aEI() {
            return global::ala.atx.axd[3136] == null ? global::ala.atx.axe(3136, 0, 0) : global::ala.atx.axd[3136];
        }

        public static string aEi() {
            return global::ala.atx.axd[3137] == null ? global::ala.atx.axe(3137, 0, 0) : global::ala.atx.axd[3137];
        }

        public static string aEJ() {
            return global::ala.atx.axd[3138] == null ? global::ala.atx.axe(3138, 0, 0) : global::ala.atx.axd[3138];
        }

        public static string aEj() {
            return global::ala.atx.axd[3139] == null ? global::ala.atx.axe(3139, 0, 0) : global::ala.atx.axd[3139];
        }

        public static string aEK() {
            return global::ala.atx.axd[3140] == null ? global::ala.atx.axe(3140, 0, 0) : global::ala.atx.axd[3140];
        }

        public static string aEk() {
            return global::ala.atx.axd[3141] == null ? global::ala.atx.axe(3141, 0, 0) : global::ala.atx.axd[3141];
        }

        public static string aEL() {
            return global::ala.atx.axd[3142] == null ? global::ala.atx.axe(3142, 0, 0) : global::ala.atx.axd[3142];
        }

        public static string aEl() {
            return global::ala.atx.axd[3143] == null ? global::ala.atx.axe(3143, 0, 0) : global::ala.atx.axd[3143];
        }

        public static string aEM() {
            return global::ala.atx.axd[3144] == null ? global::ala.atx.axe(3144, 0, 0) : global::ala.atx.axd[3144];
        }

        public static string aEm() {
            return global::ala.atx.axd[3145] == null ? global::ala.atx.axe(3145, 0, 0) : global::ala.atx.axd[3145];
        }

        public static string aEN() {
            return global::ala.atx.axd[3146] == null ? global::ala.atx.axe(3146, 0, 0) : global::ala.atx.axd[3146];
        }

        public static string aEn() {
            return global::ala.atx.axd[3147] == null ? global::ala.atx.axe(3147, 0, 0) : global::ala.atx.axd[3147];
        }

        public static string aEO() {
            return global::ala.atx.axd[3148] == null ? global::ala.atx.axe(3148, 0, 0) : global::ala.atx.axd[3148];
        }

        public static string aEo() {
            return global::ala.atx.axd[3149] == null ? global::ala.atx.axe(3149, 0, 0) : global::ala.atx.axd[3149];
        }

        public static string aEP() {
            return global::ala.atx.axd[3150] == null ? global::ala.atx.axe(3150, 0, 0) : global::ala.atx.axd[3150];
        }

        public static string aEp() {
            return global::ala.atx.axd[3151] == null ? global::ala.atx.axe(3151, 0, 0) : global::ala.atx.axd[3151];
        }

        public static string aEQ() {
            return global::ala.atx.axd[3152] == null ? global::ala.atx.axe(3152, 0, 0) : global::ala.atx.axd[3152];
        }

        public static string aEq() {
            return global::ala.atx.axd[3153] == null ? global::ala.atx.axe(3153, 0, 0) : global::ala.atx.axd[3153];
        }

        public static string aER() {
            return global::ala.atx.axd[3154] == null ? global::ala.atx.axe(3154, 0, 0) : global::ala.atx.axd[3154];
        }

        public static string aEr() {
            return global::ala.atx.axd[3155] == null ? global::ala.atx.axe(3155, 0, 0) : global::ala.atx.axd[3155];
        }

        public static string aES() {
            return global::ala.atx.axd[3156] == null ? global::ala.atx.axe(3156, 0, 0) : global::ala.atx.axd[3156];
        }

        public static string aEs() {
            return global::ala.atx.axd[3157] == null ? global::ala.atx.axe(3157, 0, 0) : global::ala.atx.axd[3157];
        }

        public static string aET() {
            return global::ala.atx.axd[3158] == null ? global::ala.atx.axe(3158, 0, 0) : global::ala.atx.axd[3158];
        }

        public static string aEt() {
            // This is the last slot in axd. Adding an entry after it means enlarging the array in
            // the static constructor.
            return global::ala.atx.axd[3159] == null ? global::ala.atx.axe(3159, 0, 0) : global::ala.atx.axd[3159];
        }
    }
}
