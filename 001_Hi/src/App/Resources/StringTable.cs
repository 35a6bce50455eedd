/*
 * Returns numbered strings through static accessors. Each accessor reads its slot in CachedStrings
 * and, only when that slot is null, calls DecodeString with the same number followed by two
 * integers. In every accessor from 1116 to 1469, the number appears three times, in the method
 * name, the CachedStrings index and DecodeString's first argument, and all three agree. The two
 * trailing integers chain from one accessor to the next: CachedText1117 passes 49307, which is
 * 49291 + 16 from CachedText1116. CachedStrings is the only shared state the accessors touch.
 */
namespace App.Resources
{
    internal partial class StringTable
    {
        /// <summary>
        /// CachedText1116 is the lowest-numbered accessor here, and its call starts the chain at
        /// 49291. The 16 passed after it is what the next accessor adds: 49291 + 16 = 49307.
        /// </summary>
        public static string CachedText1116()
        {
            // The ?? operator evaluates DecodeString only when CachedStrings[1116] is null. A
            // non-null entry is returned as it stands, with no call at all.
            return CachedStrings[1116] ?? DecodeString(1116, 49291, 16);
        }

        /// <summary>
        /// The index 1117 is written twice in the body below, and the two must match. If they
        /// differ, the slot that is read and the number passed to DecodeString refer to different
        /// entries.
        /// </summary>
        public static string CachedText1117()
        {
            // This method never assigns CachedStrings[1117] itself. Whether a later call skips
            // DecodeString depends entirely on whatever else writes that slot.
            return CachedStrings[1117] ?? DecodeString(1117, 49307, 39);
        }

        public static string CachedText1118()
        {
            return CachedStrings[1118] ?? DecodeString(1118, 49346, 25);
        }

        public static string CachedText1119()
        {
            return CachedStrings[1119] ?? DecodeString(1119, 49371, 26);
        }

        /// <summary>
        /// The chain continues here: 49397 + 12 = 49409, which is the second argument used by
        /// CachedText1121.
        /// </summary>
        public static string CachedText1120()
        {
            return CachedStrings[1120] ?? DecodeString(1120, 49397, 12);
        }

        public static string CachedText1121()
        {
            return CachedStrings[1121] ?? DecodeString(1121, 49409, 14);
        }

        /// <summary>
        /// A third argument of 8 moves the chain from 49423 to 49431, the start passed by
        /// CachedText1123.
        /// </summary>
        public static string CachedText1122()
        {
            // As in every accessor, nothing on this line catches a failure from DecodeString. An
            // exception raised there reaches the caller unchanged.
            return CachedStrings[1122] ?? DecodeString(1122, 49423, 8);
        }

        public static string CachedText1123()
        {
            return CachedStrings[1123] ?? DecodeString(1123, 49431, 16);
        }

        public static string CachedText1124()
        {
            return CachedStrings[1124] ?? DecodeString(1124, 49447, 9);
        }

        public static string CachedText1125()
        {
            return CachedStrings[1125] ?? DecodeString(1125, 49456, 13);
        }

        public static string CachedText1126()
        {
            return CachedStrings[1126] ?? DecodeString(1126, 49469, 15);
        }

        public static string CachedText1127()
        {
            return CachedStrings[1127] ?? DecodeString(1127, 49484, 14);
        }

        public static string CachedText1128()
        {
            return CachedStrings[1128] ?? DecodeString(1128, 49498, 19);
        }

        public static string CachedText1129()
        {
            return CachedStrings[1129] ?? DecodeString(1129, 49517, 15);
        }

        /// <summary>
        /// The chain advances by 24 here: 49532 + 24 = 49556, the second argument of
        /// CachedText1131.
        /// </summary>
        public static string CachedText1130()
        {
            return CachedStrings[1130] ?? DecodeString(1130, 49532, 24);
        }

        public static string CachedText1131()
        {
            return CachedStrings[1131] ?? DecodeString(1131, 49556, 13);
        }

        public static string CachedText1132()
        {
            return CachedStrings[1132] ?? DecodeString(1132, 49569, 20);
        }

        public static string CachedText1133()
        {
            return CachedStrings[1133] ?? DecodeString(1133, 49589, 16);
        }

        public static string CachedText1134()
        {
            return CachedStrings[1134] ?? DecodeString(1134, 49605, 17);
        }

        public static string CachedText1135()
        {
            return CachedStrings[1135] ?? DecodeString(1135, 49622, 20);
        }

        public static string CachedText1136()
        {
            return CachedStrings[1136] ?? DecodeString(1136, 49642, 20);
        }

        public static string CachedText1137()
        {
            return CachedStrings[1137] ?? DecodeString(1137, 49662, 25);
        }

        public static string CachedText1138()
        {
            return CachedStrings[1138] ?? DecodeString(1138, 49687, 12);
        }

        public static string CachedText1139()
        {
            return CachedStrings[1139] ?? DecodeString(1139, 49699, 16);
        }

        /// <summary>
        /// With 14 after 49715, the next accessor, CachedText1141, receives 49729.
        /// </summary>
        public static string CachedText1140()
        {
            return CachedStrings[1140] ?? DecodeString(1140, 49715, 14);
        }

        public static string CachedText1141()
        {
            return CachedStrings[1141] ?? DecodeString(1141, 49729, 9);
        }

        public static string CachedText1142()
        {
            return CachedStrings[1142] ?? DecodeString(1142, 49738, 14);
        }

        public static string CachedText1143()
        {
            return CachedStrings[1143] ?? DecodeString(1143, 49752, 16);
        }

        public static string CachedText1144()
        {
            return CachedStrings[1144] ?? DecodeString(1144, 49768, 17);
        }

        public static string CachedText1145()
        {
            return CachedStrings[1145] ?? DecodeString(1145, 49785, 23);
        }

        public static string CachedText1146()
        {
            return CachedStrings[1146] ?? DecodeString(1146, 49808, 18);
        }

        public static string CachedText1147()
        {
            return CachedStrings[1147] ?? DecodeString(1147, 49826, 26);
        }

        public static string CachedText1148()
        {
            return CachedStrings[1148] ?? DecodeString(1148, 49852, 21);
        }

        public static string CachedText1149()
        {
            return CachedStrings[1149] ?? DecodeString(1149, 49873, 15);
        }

        /// <summary>
        /// 49888 + 25 gives 49913, which is where CachedText1151 begins its call.
        /// </summary>
        public static string CachedText1150()
        {
            return CachedStrings[1150] ?? DecodeString(1150, 49888, 25);
        }

        public static string CachedText1151()
        {
            return CachedStrings[1151] ?? DecodeString(1151, 49913, 30);
        }

        public static string CachedText1152()
        {
            return CachedStrings[1152] ?? DecodeString(1152, 49943, 24);
        }

        public static string CachedText1153()
        {
            return CachedStrings[1153] ?? DecodeString(1153, 49967, 29);
        }

        /// <summary>
        /// This call carries one of the larger thirds in the early part of the run: 49996 + 34 =
        /// 50030, used by CachedText1155.
        /// </summary>
        public static string CachedText1154()
        {
            return CachedStrings[1154] ?? DecodeString(1154, 49996, 34);
        }

        public static string CachedText1155()
        {
            return CachedStrings[1155] ?? DecodeString(1155, 50030, 29);
        }

        public static string CachedText1156()
        {
            return CachedStrings[1156] ?? DecodeString(1156, 50059, 29);
        }

        public static string CachedText1157()
        {
            return CachedStrings[1157] ?? DecodeString(1157, 50088, 27);
        }

        public static string CachedText1158()
        {
            return CachedStrings[1158] ?? DecodeString(1158, 50115, 26);
        }

        public static string CachedText1159()
        {
            return CachedStrings[1159] ?? DecodeString(1159, 50141, 28);
        }

        /// <summary>
        /// 50169 + 21 = 50190, the second argument in CachedText1161.
        /// </summary>
        public static string CachedText1160()
        {
            return CachedStrings[1160] ?? DecodeString(1160, 50169, 21);
        }

        public static string CachedText1161()
        {
            return CachedStrings[1161] ?? DecodeString(1161, 50190, 24);
        }

        public static string CachedText1162()
        {
            return CachedStrings[1162] ?? DecodeString(1162, 50214, 22);
        }

        public static string CachedText1163()
        {
            return CachedStrings[1163] ?? DecodeString(1163, 50236, 30);
        }

        public static string CachedText1164()
        {
            return CachedStrings[1164] ?? DecodeString(1164, 50266, 22);
        }

        public static string CachedText1165()
        {
            return CachedStrings[1165] ?? DecodeString(1165, 50288, 19);
        }

        public static string CachedText1166()
        {
            return CachedStrings[1166] ?? DecodeString(1166, 50307, 29);
        }

        public static string CachedText1167()
        {
            return CachedStrings[1167] ?? DecodeString(1167, 50336, 30);
        }

        public static string CachedText1168()
        {
            return CachedStrings[1168] ?? DecodeString(1168, 50366, 20);
        }

        public static string CachedText1169()
        {
            return CachedStrings[1169] ?? DecodeString(1169, 50386, 28);
        }

        /// <summary>
        /// The third argument of 34 here ties with CachedText1154. The chain moves from 50414 to
        /// 50448.
        /// </summary>
        public static string CachedText1170()
        {
            return CachedStrings[1170] ?? DecodeString(1170, 50414, 34);
        }

        public static string CachedText1171()
        {
            return CachedStrings[1171] ?? DecodeString(1171, 50448, 26);
        }

        public static string CachedText1172()
        {
            return CachedStrings[1172] ?? DecodeString(1172, 50474, 30);
        }

        public static string CachedText1173()
        {
            return CachedStrings[1173] ?? DecodeString(1173, 50504, 23);
        }

        public static string CachedText1174()
        {
            return CachedStrings[1174] ?? DecodeString(1174, 50527, 27);
        }

        public static string CachedText1175()
        {
            return CachedStrings[1175] ?? DecodeString(1175, 50554, 25);
        }

        public static string CachedText1176()
        {
            return CachedStrings[1176] ?? DecodeString(1176, 50579, 26);
        }

        public static string CachedText1177()
        {
            return CachedStrings[1177] ?? DecodeString(1177, 50605, 22);
        }

        public static string CachedText1178()
        {
            return CachedStrings[1178] ?? DecodeString(1178, 50627, 29);
        }

        public static string CachedText1179()
        {
            return CachedStrings[1179] ?? DecodeString(1179, 50656, 24);
        }

        public static string CachedText1180()
        {
            return CachedStrings[1180] ?? DecodeString(1180, 50680, 25);
        }

        public static string CachedText1181()
        {
            return CachedStrings[1181] ?? DecodeString(1181, 50705, 21);
        }

        public static string CachedText1182()
        {
            return CachedStrings[1182] ?? DecodeString(1182, 50726, 22);
        }

        public static string CachedText1183()
        {
            return CachedStrings[1183] ?? DecodeString(1183, 50748, 20);
        }

        /// <summary>
        /// Accessors 1184, 1185 and 1186 each pass 10 as the third argument, yet their second
        /// arguments differ (50768, 50778, 50788). Equal thirds do not mean shared starts.
        /// </summary>
        public static string CachedText1184()
        {
            // 50768 + 10 = 50778, the start passed by CachedText1185.
            return CachedStrings[1184] ?? DecodeString(1184, 50768, 10);
        }

        public static string CachedText1185()
        {
            return CachedStrings[1185] ?? DecodeString(1185, 50778, 10);
        }

        public static string CachedText1186()
        {
            return CachedStrings[1186] ?? DecodeString(1186, 50788, 10);
        }

        public static string CachedText1187()
        {
            return CachedStrings[1187] ?? DecodeString(1187, 50798, 11);
        }

        public static string CachedText1188()
        {
            return CachedStrings[1188] ?? DecodeString(1188, 50809, 13);
        }

        /// <summary>
        /// A third argument of 7 takes the chain from 50822 to 50829, the value CachedText1190
        /// uses.
        /// </summary>
        public static string CachedText1189()
        {
            return CachedStrings[1189] ?? DecodeString(1189, 50822, 7);
        }

        public static string CachedText1190()
        {
            return CachedStrings[1190] ?? DecodeString(1190, 50829, 17);
        }

        public static string CachedText1191()
        {
            return CachedStrings[1191] ?? DecodeString(1191, 50846, 15);
        }

        /// <summary>
        /// 103 is the first third argument above 100 in this run. The next start is 50861 + 103 =
        /// 50964.
        /// </summary>
        public static string CachedText1192()
        {
            return CachedStrings[1192] ?? DecodeString(1192, 50861, 103);
        }

        public static string CachedText1193()
        {
            return CachedStrings[1193] ?? DecodeString(1193, 50964, 15);
        }

        /// <summary>
        /// 50979 + 85 = 51064, the second argument of CachedText1195.
        /// </summary>
        public static string CachedText1194()
        {
            return CachedStrings[1194] ?? DecodeString(1194, 50979, 85);
        }

        public static string CachedText1195()
        {
            return CachedStrings[1195] ?? DecodeString(1195, 51064, 15);
        }

        public static string CachedText1196()
        {
            return CachedStrings[1196] ?? DecodeString(1196, 51079, 10);
        }

        public static string CachedText1197()
        {
            return CachedStrings[1197] ?? DecodeString(1197, 51089, 13);
        }

        public static string CachedText1198()
        {
            return CachedStrings[1198] ?? DecodeString(1198, 51102, 14);
        }

        public static string CachedText1199()
        {
            return CachedStrings[1199] ?? DecodeString(1199, 51116, 22);
        }

        /// <summary>
        /// 51138 + 15 = 51153, which CachedText1201 passes.
        /// </summary>
        public static string CachedText1200()
        {
            return CachedStrings[1200] ?? DecodeString(1200, 51138, 15);
        }

        public static string CachedText1201()
        {
            return CachedStrings[1201] ?? DecodeString(1201, 51153, 9);
        }

        public static string CachedText1202()
        {
            return CachedStrings[1202] ?? DecodeString(1202, 51162, 13);
        }

        public static string CachedText1203()
        {
            return CachedStrings[1203] ?? DecodeString(1203, 51175, 9);
        }

        public static string CachedText1204()
        {
            return CachedStrings[1204] ?? DecodeString(1204, 51184, 10);
        }

        public static string CachedText1205()
        {
            return CachedStrings[1205] ?? DecodeString(1205, 51194, 7);
        }

        public static string CachedText1206()
        {
            return CachedStrings[1206] ?? DecodeString(1206, 51201, 9);
        }

        public static string CachedText1207()
        {
            return CachedStrings[1207] ?? DecodeString(1207, 51210, 15);
        }

        public static string CachedText1208()
        {
            return CachedStrings[1208] ?? DecodeString(1208, 51225, 11);
        }

        public static string CachedText1209()
        {
            return CachedStrings[1209] ?? DecodeString(1209, 51236, 11);
        }

        /// <summary>
        /// 51247 + 25 = 51272, picked up by CachedText1211.
        /// </summary>
        public static string CachedText1210()
        {
            return CachedStrings[1210] ?? DecodeString(1210, 51247, 25);
        }

        public static string CachedText1211()
        {
            return CachedStrings[1211] ?? DecodeString(1211, 51272, 10);
        }

        public static string CachedText1212()
        {
            return CachedStrings[1212] ?? DecodeString(1212, 51282, 27);
        }

        /// <summary>
        /// A third of 33 moves the chain from 51309 to 51342, the start in CachedText1214.
        /// </summary>
        public static string CachedText1213()
        {
            return CachedStrings[1213] ?? DecodeString(1213, 51309, 33);
        }

        public static string CachedText1214()
        {
            return CachedStrings[1214] ?? DecodeString(1214, 51342, 9);
        }

        public static string CachedText1215()
        {
            return CachedStrings[1215] ?? DecodeString(1215, 51351, 29);
        }

        public static string CachedText1216()
        {
            return CachedStrings[1216] ?? DecodeString(1216, 51380, 32);
        }

        public static string CachedText1217()
        {
            return CachedStrings[1217] ?? DecodeString(1217, 51412, 28);
        }

        public static string CachedText1218()
        {
            return CachedStrings[1218] ?? DecodeString(1218, 51440, 32);
        }

        public static string CachedText1219()
        {
            return CachedStrings[1219] ?? DecodeString(1219, 51472, 9);
        }

        /// <summary>
        /// 51481 + 31 = 51512, used by CachedText1221.
        /// </summary>
        public static string CachedText1220()
        {
            return CachedStrings[1220] ?? DecodeString(1220, 51481, 31);
        }

        public static string CachedText1221()
        {
            return CachedStrings[1221] ?? DecodeString(1221, 51512, 23);
        }

        public static string CachedText1222()
        {
            return CachedStrings[1222] ?? DecodeString(1222, 51535, 8);
        }

        public static string CachedText1223()
        {
            return CachedStrings[1223] ?? DecodeString(1223, 51543, 21);
        }

        public static string CachedText1224()
        {
            return CachedStrings[1224] ?? DecodeString(1224, 51564, 22);
        }

        public static string CachedText1225()
        {
            return CachedStrings[1225] ?? DecodeString(1225, 51586, 8);
        }

        public static string CachedText1226()
        {
            return CachedStrings[1226] ?? DecodeString(1226, 51594, 20);
        }

        public static string CachedText1227()
        {
            return CachedStrings[1227] ?? DecodeString(1227, 51614, 16);
        }

        public static string CachedText1228()
        {
            return CachedStrings[1228] ?? DecodeString(1228, 51630, 8);
        }

        public static string CachedText1229()
        {
            return CachedStrings[1229] ?? DecodeString(1229, 51638, 30);
        }

        /// <summary>
        /// 51668 + 18 = 51686, the start of CachedText1231.
        /// </summary>
        public static string CachedText1230()
        {
            return CachedStrings[1230] ?? DecodeString(1230, 51668, 18);
        }

        public static string CachedText1231()
        {
            return CachedStrings[1231] ?? DecodeString(1231, 51686, 9);
        }

        public static string CachedText1232()
        {
            return CachedStrings[1232] ?? DecodeString(1232, 51695, 23);
        }

        public static string CachedText1233()
        {
            return CachedStrings[1233] ?? DecodeString(1233, 51718, 10);
        }

        public static string CachedText1234()
        {
            return CachedStrings[1234] ?? DecodeString(1234, 51728, 18);
        }

        public static string CachedText1235()
        {
            return CachedStrings[1235] ?? DecodeString(1235, 51746, 14);
        }

        public static string CachedText1236()
        {
            return CachedStrings[1236] ?? DecodeString(1236, 51760, 10);
        }

        /// <summary>
        /// Accessors 1237 to 1239 pass the short thirds 7, 7 and 5. Their starts step through
        /// 51770, 51777 and 51784, reaching 51789 at CachedText1240.
        /// </summary>
        public static string CachedText1237()
        {
            return CachedStrings[1237] ?? DecodeString(1237, 51770, 7);
        }

        public static string CachedText1238()
        {
            return CachedStrings[1238] ?? DecodeString(1238, 51777, 7);
        }

        /// <summary>
        /// 51784 + 5 = 51789, where CachedText1240 begins.
        /// </summary>
        public static string CachedText1239()
        {
            return CachedStrings[1239] ?? DecodeString(1239, 51784, 5);
        }

        public static string CachedText1240()
        {
            return CachedStrings[1240] ?? DecodeString(1240, 51789, 28);
        }

        public static string CachedText1241()
        {
            return CachedStrings[1241] ?? DecodeString(1241, 51817, 28);
        }

        /// <summary>
        /// A third argument of 2 advances the chain by only 2: 51845 + 2 = 51847, the start of
        /// CachedText1243.
        /// </summary>
        public static string CachedText1242()
        {
            return CachedStrings[1242] ?? DecodeString(1242, 51845, 2);
        }

        public static string CachedText1243()
        {
            return CachedStrings[1243] ?? DecodeString(1243, 51847, 14);
        }

        public static string CachedText1244()
        {
            return CachedStrings[1244] ?? DecodeString(1244, 51861, 33);
        }

        public static string CachedText1245()
        {
            return CachedStrings[1245] ?? DecodeString(1245, 51894, 6);
        }

        public static string CachedText1246()
        {
            return CachedStrings[1246] ?? DecodeString(1246, 51900, 35);
        }

        public static string CachedText1247()
        {
            return CachedStrings[1247] ?? DecodeString(1247, 51935, 7);
        }

        public static string CachedText1248()
        {
            return CachedStrings[1248] ?? DecodeString(1248, 51942, 9);
        }

        public static string CachedText1249()
        {
            return CachedStrings[1249] ?? DecodeString(1249, 51951, 13);
        }

        /// <summary>
        /// 51964 + 8 = 51972, the start used by CachedText1251.
        /// </summary>
        public static string CachedText1250()
        {
            return CachedStrings[1250] ?? DecodeString(1250, 51964, 8);
        }

        /// <summary>
        /// The third argument 4 here means CachedText1252 starts at 51972 + 4 = 51976.
        /// </summary>
        public static string CachedText1251()
        {
            return CachedStrings[1251] ?? DecodeString(1251, 51972, 4);
        }

        public static string CachedText1252()
        {
            return CachedStrings[1252] ?? DecodeString(1252, 51976, 16);
        }

        public static string CachedText1253()
        {
            return CachedStrings[1253] ?? DecodeString(1253, 51992, 12);
        }

        public static string CachedText1254()
        {
            return CachedStrings[1254] ?? DecodeString(1254, 52004, 16);
        }

        public static string CachedText1255()
        {
            return CachedStrings[1255] ?? DecodeString(1255, 52020, 25);
        }

        public static string CachedText1256()
        {
            return CachedStrings[1256] ?? DecodeString(1256, 52045, 26);
        }

        public static string CachedText1257()
        {
            return CachedStrings[1257] ?? DecodeString(1257, 52071, 30);
        }

        /// <summary>
        /// 52101 + 43 = 52144, which both appears in CachedText1259 and is passed on from there.
        /// </summary>
        public static string CachedText1258()
        {
            return CachedStrings[1258] ?? DecodeString(1258, 52101, 43);
        }

        public static string CachedText1259()
        {
            return CachedStrings[1259] ?? DecodeString(1259, 52144, 21);
        }

        public static string CachedText1260()
        {
            return CachedStrings[1260] ?? DecodeString(1260, 52165, 21);
        }

        public static string CachedText1261()
        {
            return CachedStrings[1261] ?? DecodeString(1261, 52186, 5);
        }

        public static string CachedText1262()
        {
            return CachedStrings[1262] ?? DecodeString(1262, 52191, 12);
        }

        public static string CachedText1263()
        {
            return CachedStrings[1263] ?? DecodeString(1263, 52203, 17);
        }

        /// <summary>
        /// Accessors 1264 and 1265 both pass 8, so their starts are 52220 and 52228, and
        /// CachedText1266 begins at 52236.
        /// </summary>
        public static string CachedText1264()
        {
            return CachedStrings[1264] ?? DecodeString(1264, 52220, 8);
        }

        public static string CachedText1265()
        {
            return CachedStrings[1265] ?? DecodeString(1265, 52228, 8);
        }

        public static string CachedText1266()
        {
            return CachedStrings[1266] ?? DecodeString(1266, 52236, 17);
        }

        public static string CachedText1267()
        {
            return CachedStrings[1267] ?? DecodeString(1267, 52253, 11);
        }

        public static string CachedText1268()
        {
            return CachedStrings[1268] ?? DecodeString(1268, 52264, 17);
        }

        public static string CachedText1269()
        {
            return CachedStrings[1269] ?? DecodeString(1269, 52281, 19);
        }

        /// <summary>
        /// 52300 + 17 = 52317, the second argument of CachedText1271.
        /// </summary>
        public static string CachedText1270()
        {
            return CachedStrings[1270] ?? DecodeString(1270, 52300, 17);
        }

        public static string CachedText1271()
        {
            return CachedStrings[1271] ?? DecodeString(1271, 52317, 21);
        }

        public static string CachedText1272()
        {
            return CachedStrings[1272] ?? DecodeString(1272, 52338, 19);
        }

        public static string CachedText1273()
        {
            return CachedStrings[1273] ?? DecodeString(1273, 52357, 15);
        }

        public static string CachedText1274()
        {
            return CachedStrings[1274] ?? DecodeString(1274, 52372, 14);
        }

        public static string CachedText1275()
        {
            return CachedStrings[1275] ?? DecodeString(1275, 52386, 18);
        }

        public static string CachedText1276()
        {
            return CachedStrings[1276] ?? DecodeString(1276, 52404, 9);
        }

        public static string CachedText1277()
        {
            return CachedStrings[1277] ?? DecodeString(1277, 52413, 14);
        }

        public static string CachedText1278()
        {
            return CachedStrings[1278] ?? DecodeString(1278, 52427, 11);
        }

        public static string CachedText1279()
        {
            return CachedStrings[1279] ?? DecodeString(1279, 52438, 11);
        }

        public static string CachedText1280()
        {
            return CachedStrings[1280] ?? DecodeString(1280, 52449, 10);
        }

        /// <summary>
        /// 52459 + 5 = 52464, the start passed by CachedText1282.
        /// </summary>
        public static string CachedText1281()
        {
            return CachedStrings[1281] ?? DecodeString(1281, 52459, 5);
        }

        public static string CachedText1282()
        {
            return CachedStrings[1282] ?? DecodeString(1282, 52464, 32);
        }

        /// <summary>
        /// The third argument 286 is one of the largest in the file. The chain jumps from 52496 to
        /// 52782, the start of CachedText1284.
        /// </summary>
        public static string CachedText1283()
        {
            return CachedStrings[1283] ?? DecodeString(1283, 52496, 286);
        }

        /// <summary>
        /// The third argument 1 is the smallest in this run: CachedText1285 starts at 52782 + 1 =
        /// 52783.
        /// </summary>
        public static string CachedText1284()
        {
            // The lookup and fallback have the same form here as in the accessors around it. A
            // third argument of 1 changes nothing in how the slot is read or when DecodeString
            // runs.
            return CachedStrings[1284] ?? DecodeString(1284, 52782, 1);
        }

        /// <summary>
        /// 52783 + 245 = 53028, where CachedText1286 continues the chain.
        /// </summary>
        public static string CachedText1285()
        {
            return CachedStrings[1285] ?? DecodeString(1285, 52783, 245);
        }

        public static string CachedText1286()
        {
            return CachedStrings[1286] ?? DecodeString(1286, 53028, 18);
        }

        public static string CachedText1287()
        {
            return CachedStrings[1287] ?? DecodeString(1287, 53046, 20);
        }

        public static string CachedText1288()
        {
            return CachedStrings[1288] ?? DecodeString(1288, 53066, 17);
        }

        public static string CachedText1289()
        {
            return CachedStrings[1289] ?? DecodeString(1289, 53083, 11);
        }

        /// <summary>
        /// 53094 + 16 = 53110, the start in CachedText1291.
        /// </summary>
        public static string CachedText1290()
        {
            return CachedStrings[1290] ?? DecodeString(1290, 53094, 16);
        }

        public static string CachedText1291()
        {
            return CachedStrings[1291] ?? DecodeString(1291, 53110, 12);
        }

        public static string CachedText1292()
        {
            return CachedStrings[1292] ?? DecodeString(1292, 53122, 16);
        }

        public static string CachedText1293()
        {
            return CachedStrings[1293] ?? DecodeString(1293, 53138, 9);
        }

        public static string CachedText1294()
        {
            return CachedStrings[1294] ?? DecodeString(1294, 53147, 13);
        }

        public static string CachedText1295()
        {
            return CachedStrings[1295] ?? DecodeString(1295, 53160, 12);
        }

        public static string CachedText1296()
        {
            return CachedStrings[1296] ?? DecodeString(1296, 53172, 11);
        }

        public static string CachedText1297()
        {
            return CachedStrings[1297] ?? DecodeString(1297, 53183, 15);
        }

        public static string CachedText1298()
        {
            return CachedStrings[1298] ?? DecodeString(1298, 53198, 20);
        }

        public static string CachedText1299()
        {
            return CachedStrings[1299] ?? DecodeString(1299, 53218, 11);
        }

        /// <summary>
        /// 53229 + 18 = 53247, the second argument of CachedText1301.
        /// </summary>
        public static string CachedText1300()
        {
            return CachedStrings[1300] ?? DecodeString(1300, 53229, 18);
        }

        public static string CachedText1301()
        {
            return CachedStrings[1301] ?? DecodeString(1301, 53247, 16);
        }

        public static string CachedText1302()
        {
            return CachedStrings[1302] ?? DecodeString(1302, 53263, 9);
        }

        public static string CachedText1303()
        {
            return CachedStrings[1303] ?? DecodeString(1303, 53272, 10);
        }

        public static string CachedText1304()
        {
            return CachedStrings[1304] ?? DecodeString(1304, 53282, 15);
        }

        /// <summary>
        /// 53297 + 47 = 53344, passed by CachedText1306.
        /// </summary>
        public static string CachedText1305()
        {
            return CachedStrings[1305] ?? DecodeString(1305, 53297, 47);
        }

        public static string CachedText1306()
        {
            return CachedStrings[1306] ?? DecodeString(1306, 53344, 18);
        }

        /// <summary>
        /// 53362 + 74 = 53436, which CachedText1308 uses.
        /// </summary>
        public static string CachedText1307()
        {
            return CachedStrings[1307] ?? DecodeString(1307, 53362, 74);
        }

        public static string CachedText1308()
        {
            return CachedStrings[1308] ?? DecodeString(1308, 53436, 10);
        }

        public static string CachedText1309()
        {
            return CachedStrings[1309] ?? DecodeString(1309, 53446, 49);
        }

        public static string CachedText1310()
        {
            return CachedStrings[1310] ?? DecodeString(1310, 53495, 18);
        }

        public static string CachedText1311()
        {
            return CachedStrings[1311] ?? DecodeString(1311, 53513, 57);
        }

        public static string CachedText1312()
        {
            return CachedStrings[1312] ?? DecodeString(1312, 53570, 31);
        }

        /// <summary>
        /// A third of exactly 100 gives 53601 + 100 = 53701, the start of CachedText1314.
        /// </summary>
        public static string CachedText1313()
        {
            return CachedStrings[1313] ?? DecodeString(1313, 53601, 100);
        }

        public static string CachedText1314()
        {
            return CachedStrings[1314] ?? DecodeString(1314, 53701, 34);
        }

        /// <summary>
        /// 53735 + 118 = 53853, the second argument of CachedText1316.
        /// </summary>
        public static string CachedText1315()
        {
            return CachedStrings[1315] ?? DecodeString(1315, 53735, 118);
        }

        public static string CachedText1316()
        {
            return CachedStrings[1316] ?? DecodeString(1316, 53853, 51);
        }

        public static string CachedText1317()
        {
            return CachedStrings[1317] ?? DecodeString(1317, 53904, 30);
        }

        public static string CachedText1318()
        {
            return CachedStrings[1318] ?? DecodeString(1318, 53934, 72);
        }

        public static string CachedText1319()
        {
            return CachedStrings[1319] ?? DecodeString(1319, 54006, 34);
        }

        /// <summary>
        /// 54040 + 92 = 54132, picked up by CachedText1321.
        /// </summary>
        public static string CachedText1320()
        {
            return CachedStrings[1320] ?? DecodeString(1320, 54040, 92);
        }

        public static string CachedText1321()
        {
            return CachedStrings[1321] ?? DecodeString(1321, 54132, 33);
        }

        public static string CachedText1322()
        {
            return CachedStrings[1322] ?? DecodeString(1322, 54165, 98);
        }

        public static string CachedText1323()
        {
            return CachedStrings[1323] ?? DecodeString(1323, 54263, 28);
        }

        public static string CachedText1324()
        {
            return CachedStrings[1324] ?? DecodeString(1324, 54291, 69);
        }

        public static string CachedText1325()
        {
            return CachedStrings[1325] ?? DecodeString(1325, 54360, 19);
        }

        public static string CachedText1326()
        {
            return CachedStrings[1326] ?? DecodeString(1326, 54379, 11);
        }

        public static string CachedText1327()
        {
            return CachedStrings[1327] ?? DecodeString(1327, 54390, 16);
        }

        public static string CachedText1328()
        {
            return CachedStrings[1328] ?? DecodeString(1328, 54406, 18);
        }

        public static string CachedText1329()
        {
            return CachedStrings[1329] ?? DecodeString(1329, 54424, 10);
        }

        public static string CachedText1330()
        {
            return CachedStrings[1330] ?? DecodeString(1330, 54434, 13);
        }

        public static string CachedText1331()
        {
            return CachedStrings[1331] ?? DecodeString(1331, 54447, 36);
        }

        public static string CachedText1332()
        {
            return CachedStrings[1332] ?? DecodeString(1332, 54483, 35);
        }

        /// <summary>
        /// A third of 4 moves the chain from 54518 to 54522, the start in CachedText1334.
        /// </summary>
        public static string CachedText1333()
        {
            return CachedStrings[1333] ?? DecodeString(1333, 54518, 4);
        }

        public static string CachedText1334()
        {
            return CachedStrings[1334] ?? DecodeString(1334, 54522, 16);
        }

        public static string CachedText1335()
        {
            return CachedStrings[1335] ?? DecodeString(1335, 54538, 9);
        }

        public static string CachedText1336()
        {
            return CachedStrings[1336] ?? DecodeString(1336, 54547, 7);
        }

        public static string CachedText1337()
        {
            return CachedStrings[1337] ?? DecodeString(1337, 54554, 47);
        }

        /// <summary>
        /// A third argument of 3 places CachedText1339 at 54601 + 3 = 54604.
        /// </summary>
        public static string CachedText1338()
        {
            return CachedStrings[1338] ?? DecodeString(1338, 54601, 3);
        }

        public static string CachedText1339()
        {
            return CachedStrings[1339] ?? DecodeString(1339, 54604, 29);
        }

        /// <summary>
        /// 54633 + 125 = 54758, the start passed by CachedText1341.
        /// </summary>
        public static string CachedText1340()
        {
            return CachedStrings[1340] ?? DecodeString(1340, 54633, 125);
        }

        public static string CachedText1341()
        {
            return CachedStrings[1341] ?? DecodeString(1341, 54758, 11);
        }

        public static string CachedText1342()
        {
            return CachedStrings[1342] ?? DecodeString(1342, 54769, 22);
        }

        /// <summary>
        /// 54791 + 127 = 54918, used by CachedText1344.
        /// </summary>
        public static string CachedText1343()
        {
            return CachedStrings[1343] ?? DecodeString(1343, 54791, 127);
        }

        public static string CachedText1344()
        {
            return CachedStrings[1344] ?? DecodeString(1344, 54918, 27);
        }

        public static string CachedText1345()
        {
            return CachedStrings[1345] ?? DecodeString(1345, 54945, 45);
        }

        public static string CachedText1346()
        {
            return CachedStrings[1346] ?? DecodeString(1346, 54990, 31);
        }

        public static string CachedText1347()
        {
            return CachedStrings[1347] ?? DecodeString(1347, 55021, 23);
        }

        public static string CachedText1348()
        {
            return CachedStrings[1348] ?? DecodeString(1348, 55044, 19);
        }

        public static string CachedText1349()
        {
            return CachedStrings[1349] ?? DecodeString(1349, 55063, 41);
        }

        /// <summary>
        /// 55104 + 6 = 55110, the start of CachedText1351.
        /// </summary>
        public static string CachedText1350()
        {
            return CachedStrings[1350] ?? DecodeString(1350, 55104, 6);
        }

        public static string CachedText1351()
        {
            return CachedStrings[1351] ?? DecodeString(1351, 55110, 57);
        }

        public static string CachedText1352()
        {
            return CachedStrings[1352] ?? DecodeString(1352, 55167, 28);
        }

        public static string CachedText1353()
        {
            return CachedStrings[1353] ?? DecodeString(1353, 55195, 20);
        }

        public static string CachedText1354()
        {
            return CachedStrings[1354] ?? DecodeString(1354, 55215, 26);
        }

        /// <summary>
        /// 55241 + 112 = 55353, passed on to CachedText1356.
        /// </summary>
        public static string CachedText1355()
        {
            return CachedStrings[1355] ?? DecodeString(1355, 55241, 112);
        }

        public static string CachedText1356()
        {
            return CachedStrings[1356] ?? DecodeString(1356, 55353, 32);
        }

        /// <summary>
        /// 345 is the largest third argument in the file. It carries the chain from 55385 to 55730,
        /// the start of CachedText1358.
        /// </summary>
        public static string CachedText1357()
        {
            // Even for this entry, a non-null CachedStrings[1357] short-circuits the call, so
            // DecodeString is not evaluated.
            return CachedStrings[1357] ?? DecodeString(1357, 55385, 345);
        }

        /// <summary>
        /// 55730 + 211 = 55941, the second argument of CachedText1359.
        /// </summary>
        public static string CachedText1358()
        {
            return CachedStrings[1358] ?? DecodeString(1358, 55730, 211);
        }

        public static string CachedText1359()
        {
            return CachedStrings[1359] ?? DecodeString(1359, 55941, 65);
        }

        public static string CachedText1360()
        {
            return CachedStrings[1360] ?? DecodeString(1360, 56006, 31);
        }

        public static string CachedText1361()
        {
            return CachedStrings[1361] ?? DecodeString(1361, 56037, 57);
        }

        public static string CachedText1362()
        {
            return CachedStrings[1362] ?? DecodeString(1362, 56094, 31);
        }

        /// <summary>
        /// 56125 + 273 = 56398, where CachedText1364 begins.
        /// </summary>
        public static string CachedText1363()
        {
            return CachedStrings[1363] ?? DecodeString(1363, 56125, 273);
        }

        public static string CachedText1364()
        {
            return CachedStrings[1364] ?? DecodeString(1364, 56398, 32);
        }

        /// <summary>
        /// 56430 + 224 = 56654, the start used by CachedText1366.
        /// </summary>
        public static string CachedText1365()
        {
            return CachedStrings[1365] ?? DecodeString(1365, 56430, 224);
        }

        public static string CachedText1366()
        {
            return CachedStrings[1366] ?? DecodeString(1366, 56654, 30);
        }

        /// <summary>
        /// 56684 + 160 = 56844, passed by CachedText1368.
        /// </summary>
        public static string CachedText1367()
        {
            return CachedStrings[1367] ?? DecodeString(1367, 56684, 160);
        }

        public static string CachedText1368()
        {
            return CachedStrings[1368] ?? DecodeString(1368, 56844, 26);
        }

        /// <summary>
        /// 56870 + 178 = 57048, the start of CachedText1370.
        /// </summary>
        public static string CachedText1369()
        {
            return CachedStrings[1369] ?? DecodeString(1369, 56870, 178);
        }

        public static string CachedText1370()
        {
            return CachedStrings[1370] ?? DecodeString(1370, 57048, 15);
        }

        public static string CachedText1371()
        {
            return CachedStrings[1371] ?? DecodeString(1371, 57063, 14);
        }

        public static string CachedText1372()
        {
            return CachedStrings[1372] ?? DecodeString(1372, 57077, 26);
        }

        public static string CachedText1373()
        {
            return CachedStrings[1373] ?? DecodeString(1373, 57103, 98);
        }

        public static string CachedText1374()
        {
            return CachedStrings[1374] ?? DecodeString(1374, 57201, 28);
        }

        public static string CachedText1375()
        {
            return CachedStrings[1375] ?? DecodeString(1375, 57229, 94);
        }

        public static string CachedText1376()
        {
            return CachedStrings[1376] ?? DecodeString(1376, 57323, 30);
        }

        public static string CachedText1377()
        {
            return CachedStrings[1377] ?? DecodeString(1377, 57353, 111);
        }

        public static string CachedText1378()
        {
            return CachedStrings[1378] ?? DecodeString(1378, 57464, 33);
        }

        public static string CachedText1379()
        {
            return CachedStrings[1379] ?? DecodeString(1379, 57497, 28);
        }

        /// <summary>
        /// 57525 + 42 = 57567, the second argument of CachedText1381.
        /// </summary>
        public static string CachedText1380()
        {
            return CachedStrings[1380] ?? DecodeString(1380, 57525, 42);
        }

        public static string CachedText1381()
        {
            return CachedStrings[1381] ?? DecodeString(1381, 57567, 15);
        }

        public static string CachedText1382()
        {
            return CachedStrings[1382] ?? DecodeString(1382, 57582, 11);
        }

        public static string CachedText1383()
        {
            return CachedStrings[1383] ?? DecodeString(1383, 57593, 23);
        }

        public static string CachedText1384()
        {
            return CachedStrings[1384] ?? DecodeString(1384, 57616, 74);
        }

        public static string CachedText1385()
        {
            return CachedStrings[1385] ?? DecodeString(1385, 57690, 13);
        }

        public static string CachedText1386()
        {
            return CachedStrings[1386] ?? DecodeString(1386, 57703, 76);
        }

        public static string CachedText1387()
        {
            return CachedStrings[1387] ?? DecodeString(1387, 57779, 35);
        }

        /// <summary>
        /// 57814 + 156 = 57970, where CachedText1389 starts.
        /// </summary>
        public static string CachedText1388()
        {
            return CachedStrings[1388] ?? DecodeString(1388, 57814, 156);
        }

        public static string CachedText1389()
        {
            return CachedStrings[1389] ?? DecodeString(1389, 57970, 31);
        }

        public static string CachedText1390()
        {
            return CachedStrings[1390] ?? DecodeString(1390, 58001, 107);
        }

        public static string CachedText1391()
        {
            return CachedStrings[1391] ?? DecodeString(1391, 58108, 30);
        }

        /// <summary>
        /// 58138 + 141 = 58279, used by CachedText1393.
        /// </summary>
        public static string CachedText1392()
        {
            return CachedStrings[1392] ?? DecodeString(1392, 58138, 141);
        }

        public static string CachedText1393()
        {
            return CachedStrings[1393] ?? DecodeString(1393, 58279, 27);
        }

        /// <summary>
        /// Accessors 1393 to 1398 pass thirds of 27, 59, 27, 61, 27 and 61. Here, 58392 + 61 =
        /// 58453 feeds CachedText1397.
        /// </summary>
        public static string CachedText1394()
        {
            return CachedStrings[1394] ?? DecodeString(1394, 58306, 59);
        }

        public static string CachedText1395()
        {
            return CachedStrings[1395] ?? DecodeString(1395, 58365, 27);
        }

        public static string CachedText1396()
        {
            return CachedStrings[1396] ?? DecodeString(1396, 58392, 61);
        }

        public static string CachedText1397()
        {
            return CachedStrings[1397] ?? DecodeString(1397, 58453, 27);
        }

        /// <summary>
        /// 58480 + 61 = 58541, the start of CachedText1399.
        /// </summary>
        public static string CachedText1398()
        {
            return CachedStrings[1398] ?? DecodeString(1398, 58480, 61);
        }

        public static string CachedText1399()
        {
            return CachedStrings[1399] ?? DecodeString(1399, 58541, 26);
        }

        /// <summary>
        /// 58567 + 74 = 58641, passed by CachedText1401.
        /// </summary>
        public static string CachedText1400()
        {
            return CachedStrings[1400] ?? DecodeString(1400, 58567, 74);
        }

        public static string CachedText1401()
        {
            return CachedStrings[1401] ?? DecodeString(1401, 58641, 22);
        }

        public static string CachedText1402()
        {
            return CachedStrings[1402] ?? DecodeString(1402, 58663, 12);
        }

        public static string CachedText1403()
        {
            return CachedStrings[1403] ?? DecodeString(1403, 58675, 11);
        }

        public static string CachedText1404()
        {
            return CachedStrings[1404] ?? DecodeString(1404, 58686, 11);
        }

        public static string CachedText1405()
        {
            return CachedStrings[1405] ?? DecodeString(1405, 58697, 20);
        }

        public static string CachedText1406()
        {
            return CachedStrings[1406] ?? DecodeString(1406, 58717, 12);
        }

        public static string CachedText1407()
        {
            return CachedStrings[1407] ?? DecodeString(1407, 58729, 12);
        }

        public static string CachedText1408()
        {
            return CachedStrings[1408] ?? DecodeString(1408, 58741, 19);
        }

        public static string CachedText1409()
        {
            return CachedStrings[1409] ?? DecodeString(1409, 58760, 17);
        }

        /// <summary>
        /// 58777 + 6 = 58783, the second argument in CachedText1411.
        /// </summary>
        public static string CachedText1410()
        {
            return CachedStrings[1410] ?? DecodeString(1410, 58777, 6);
        }

        public static string CachedText1411()
        {
            return CachedStrings[1411] ?? DecodeString(1411, 58783, 5);
        }

        public static string CachedText1412()
        {
            return CachedStrings[1412] ?? DecodeString(1412, 58788, 10);
        }

        public static string CachedText1413()
        {
            return CachedStrings[1413] ?? DecodeString(1413, 58798, 13);
        }

        public static string CachedText1414()
        {
            return CachedStrings[1414] ?? DecodeString(1414, 58811, 11);
        }

        public static string CachedText1415()
        {
            return CachedStrings[1415] ?? DecodeString(1415, 58822, 11);
        }

        /// <summary>
        /// 58833 + 54 = 58887, the start of CachedText1417.
        /// </summary>
        public static string CachedText1416()
        {
            return CachedStrings[1416] ?? DecodeString(1416, 58833, 54);
        }

        public static string CachedText1417()
        {
            return CachedStrings[1417] ?? DecodeString(1417, 58887, 7);
        }

        public static string CachedText1418()
        {
            return CachedStrings[1418] ?? DecodeString(1418, 58894, 4);
        }

        public static string CachedText1419()
        {
            return CachedStrings[1419] ?? DecodeString(1419, 58898, 8);
        }

        public static string CachedText1420()
        {
            return CachedStrings[1420] ?? DecodeString(1420, 58906, 7);
        }

        /// <summary>
        /// Another third of 2: 58913 + 2 = 58915, where CachedText1422 begins.
        /// </summary>
        public static string CachedText1421()
        {
            return CachedStrings[1421] ?? DecodeString(1421, 58913, 2);
        }

        public static string CachedText1422()
        {
            return CachedStrings[1422] ?? DecodeString(1422, 58915, 5);
        }

        public static string CachedText1423()
        {
            return CachedStrings[1423] ?? DecodeString(1423, 58920, 14);
        }

        public static string CachedText1424()
        {
            return CachedStrings[1424] ?? DecodeString(1424, 58934, 8);
        }

        public static string CachedText1425()
        {
            return CachedStrings[1425] ?? DecodeString(1425, 58942, 23);
        }

        public static string CachedText1426()
        {
            return CachedStrings[1426] ?? DecodeString(1426, 58965, 29);
        }

        /// <summary>
        /// 58994 + 198 = 59192, the start passed by CachedText1428.
        /// </summary>
        public static string CachedText1427()
        {
            return CachedStrings[1427] ?? DecodeString(1427, 58994, 198);
        }

        public static string CachedText1428()
        {
            return CachedStrings[1428] ?? DecodeString(1428, 59192, 79);
        }

        public static string CachedText1429()
        {
            return CachedStrings[1429] ?? DecodeString(1429, 59271, 22);
        }

        /// <summary>
        /// 59293 + 119 = 59412, used by CachedText1431.
        /// </summary>
        public static string CachedText1430()
        {
            return CachedStrings[1430] ?? DecodeString(1430, 59293, 119);
        }

        public static string CachedText1431()
        {
            return CachedStrings[1431] ?? DecodeString(1431, 59412, 72);
        }

        public static string CachedText1432()
        {
            return CachedStrings[1432] ?? DecodeString(1432, 59484, 29);
        }

        public static string CachedText1433()
        {
            return CachedStrings[1433] ?? DecodeString(1433, 59513, 33);
        }

        public static string CachedText1434()
        {
            return CachedStrings[1434] ?? DecodeString(1434, 59546, 21);
        }

        public static string CachedText1435()
        {
            return CachedStrings[1435] ?? DecodeString(1435, 59567, 33);
        }

        /// <summary>
        /// 59600 + 102 = 59702, the second argument of CachedText1437.
        /// </summary>
        public static string CachedText1436()
        {
            return CachedStrings[1436] ?? DecodeString(1436, 59600, 102);
        }

        public static string CachedText1437()
        {
            return CachedStrings[1437] ?? DecodeString(1437, 59702, 27);
        }

        public static string CachedText1438()
        {
            return CachedStrings[1438] ?? DecodeString(1438, 59729, 34);
        }

        public static string CachedText1439()
        {
            return CachedStrings[1439] ?? DecodeString(1439, 59763, 48);
        }

        public static string CachedText1440()
        {
            return CachedStrings[1440] ?? DecodeString(1440, 59811, 43);
        }

        public static string CachedText1441()
        {
            return CachedStrings[1441] ?? DecodeString(1441, 59854, 30);
        }

        public static string CachedText1442()
        {
            return CachedStrings[1442] ?? DecodeString(1442, 59884, 38);
        }

        /// <summary>
        /// 59922 + 143 = 60065, where CachedText1444 continues.
        /// </summary>
        public static string CachedText1443()
        {
            return CachedStrings[1443] ?? DecodeString(1443, 59922, 143);
        }

        public static string CachedText1444()
        {
            return CachedStrings[1444] ?? DecodeString(1444, 60065, 36);
        }

        public static string CachedText1445()
        {
            return CachedStrings[1445] ?? DecodeString(1445, 60101, 82);
        }

        public static string CachedText1446()
        {
            return CachedStrings[1446] ?? DecodeString(1446, 60183, 14);
        }

        /// <summary>
        /// Accessors 1447 and 1448 both pass 21, so the chain runs 60197, 60218, then 60239 at
        /// CachedText1449.
        /// </summary>
        public static string CachedText1447()
        {
            return CachedStrings[1447] ?? DecodeString(1447, 60197, 21);
        }

        public static string CachedText1448()
        {
            return CachedStrings[1448] ?? DecodeString(1448, 60218, 21);
        }

        /// <summary>
        /// Accessors 1449 and 1450 both pass 20, so the starts are 60239 and 60259, and
        /// CachedText1451 begins at 60279.
        /// </summary>
        public static string CachedText1449()
        {
            return CachedStrings[1449] ?? DecodeString(1449, 60239, 20);
        }

        public static string CachedText1450()
        {
            return CachedStrings[1450] ?? DecodeString(1450, 60259, 20);
        }

        public static string CachedText1451()
        {
            return CachedStrings[1451] ?? DecodeString(1451, 60279, 15);
        }

        public static string CachedText1452()
        {
            return CachedStrings[1452] ?? DecodeString(1452, 60294, 22);
        }

        public static string CachedText1453()
        {
            return CachedStrings[1453] ?? DecodeString(1453, 60316, 15);
        }

        public static string CachedText1454()
        {
            return CachedStrings[1454] ?? DecodeString(1454, 60331, 21);
        }

        /// <summary>
        /// Accessors 1455 and 1456 share a third of 14, with starts 60352 and 60366. CachedText1457
        /// follows at 60380.
        /// </summary>
        public static string CachedText1455()
        {
            return CachedStrings[1455] ?? DecodeString(1455, 60352, 14);
        }

        public static string CachedText1456()
        {
            return CachedStrings[1456] ?? DecodeString(1456, 60366, 14);
        }

        public static string CachedText1457()
        {
            return CachedStrings[1457] ?? DecodeString(1457, 60380, 21);
        }

        public static string CachedText1458()
        {
            return CachedStrings[1458] ?? DecodeString(1458, 60401, 23);
        }

        /// <summary>
        /// 60424 + 262 = 60686, the start of CachedText1460.
        /// </summary>
        public static string CachedText1459()
        {
            return CachedStrings[1459] ?? DecodeString(1459, 60424, 262);
        }

        public static string CachedText1460()
        {
            return CachedStrings[1460] ?? DecodeString(1460, 60686, 27);
        }

        public static string CachedText1461()
        {
            return CachedStrings[1461] ?? DecodeString(1461, 60713, 57);
        }

        public static string CachedText1462()
        {
            return CachedStrings[1462] ?? DecodeString(1462, 60770, 24);
        }

        public static string CachedText1463()
        {
            return CachedStrings[1463] ?? DecodeString(1463, 60794, 30);
        }

        public static string CachedText1464()
        {
            return CachedStrings[1464] ?? DecodeString(1464, 60824, 20);
        }

        public static string CachedText1465()
        {
            return CachedStrings[1465] ?? DecodeString(1465, 60844, 25);
        }

        public static string CachedText1466()
        {
            return CachedStrings[1466] ?? DecodeString(1466, 60869, 21);
        }

        public static string CachedText1467()
        {
            return CachedStrings[1467] ?? DecodeString(1467, 60890, 28);
        }

        public static string CachedText1468()
        {
            return CachedStrings[1468] ?? DecodeString(1468, 60918, 27);
        }

        /// <summary>
        /// CachedText1469 is the highest-numbered accessor here. Its call ends the chain at 60945 +
        /// 21 = 60966, a value no accessor in this class passes.
        /// </summary>
        public static string CachedText1469()
        {
            // As in the accessors before it, the index 1469 appears both as the CachedStrings slot
            // and as DecodeString's first argument. Changing one without the other would separate
            // the cached value from the decoded one.
            return CachedStrings[1469] ?? DecodeString(1469, 60945, 21);
        }
    }
}
