// Stand-in for hidden strings: the driver keeps its own texts hidden from a reader, and this
// project decodes none of them. Each id gives a placeholder that only names it.
namespace SOLNOTEC.Support {
    /// <summary>
    /// Each id gives "lb" followed by the number, and each u8_ field holds its own name, so any
    /// text built from them shows which string stands where.
    /// </summary>
    public static class ae {
        public static string lb(int id) {
            return "lb" + id;
        }
    }

    public static class SOLNOTECLegacy {
        public static readonly string u8_152 = "u8_152";
        public static readonly string u8_341 = "u8_341";
        public static readonly string u8_511 = "u8_511";
        public static readonly string u8_645 = "u8_645";
        public static readonly string u8_947 = "u8_947";
        public static readonly string u8_999 = "u8_999";
        public static readonly string u8_1011 = "u8_1011";
        public static readonly string u8_1021 = "u8_1021";
        public static readonly string u8_1025 = "u8_1025";
        public static readonly string u8_1035 = "u8_1035";
        public static readonly string u8_1121 = "u8_1121";
        public static readonly string u8_1131 = "u8_1131";
        public static readonly string u8_1171 = "u8_1171";
        public static readonly string u8_1181 = "u8_1181";
        public static readonly string u8_1191 = "u8_1191";
        public static readonly string u8_1201 = "u8_1201";
        public static readonly string u8_1211 = "u8_1211";
        public static readonly string u8_1222 = "u8_1222";
        public static readonly string u8_1231 = "u8_1231";
        public static readonly string u8_1241 = "u8_1241";
        public static readonly string u8_1251 = "u8_1251";
        public static readonly string u8_1323 = "u8_1323";
        public static readonly string u8_1334 = "u8_1334";
        public static readonly string u8_1343 = "u8_1343";
        public static readonly string u8_1352 = "u8_1352";
        public static readonly string u8_1363 = "u8_1363";
        public static readonly string u8_1374 = "u8_1374";
        public static readonly string u8_1384 = "u8_1384";
        public static readonly string u8_1401 = "u8_1401";
        public static readonly string u8_1404 = "u8_1404";
        public static readonly string u8_1412 = "u8_1412";
        public static readonly string u8_1414 = "u8_1414";
        public static readonly string u8_1454 = "u8_1454";
        public static readonly string u8_1466 = "u8_1466";
        public static readonly string u8_1494 = "u8_1494";
        public static readonly string u8_1522 = "u8_1522";
    }
}
