/*
 * Pure colour-palette logic: a built-in RAL Classic table parsed from embedded text, a lenient
 * delimited-text importer, search, material value arrays and property text rendering. Both parsers
 * read colour text through TryParseHex and produce ColorEntry objects. Only the built-in parser
 * sets a group, taken from the first digit of the code. Search folds the entry's code, compact
 * code, name, hex and group into one lowercase string and requires every query word to occur in
 * it. The built-in list is parsed on first access, cached in a static field and reused on later
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sofa.Core.Text;

namespace NorroBex.Modules.WorkTools
{
    // WorkTools Renkler. Saf mantık — palet ayrıştırma/arama/oran hesabı.
    internal static class ColorCatalog
    {
        public const string RalPaletteName = "RAL Classic";
        /// <summary>
        /// Cache for the built-in palette. It stays null until RalClassic is first read, and after
        /// that the same list instance is returned.
        /// </summary>
        static List<ColorEntry> _ral;

        /// <summary>
        /// Each data line is code|name|RRGGBB. Lines starting with # are section headings that
        /// Parse skips, and the leading newline only produces an empty first line, which is skipped
        /// too.
        /// </summary>
        private const string RalDataGenerated =
            "\n" +
            "# 1000 sarı / bej\n" +
            "1000|Green beige|CDBA88\n" +
            "1001|Beige|D0B084\n" +
            "1002|Sand yellow|D2AA6D\n" +
            "1003|Signal yellow|F9A900\n" +
            "1004|Golden yellow|E49E00\n" +
            "1005|Honey yellow|CB8F00\n" +
            "1006|Maize yellow|E19000\n" +
            "1007|Daffodil yellow|E88C00\n" +
            "1011|Brown beige|AF8050\n" +
            "1012|Lemon yellow|DDAF28\n" +
            "1013|Oyster white|E3D9C6\n" +
            "1014|Ivory|DDC49A\n" +
            "1015|Light ivory|E6D2B5\n" +
            "1016|Sulfur yellow|F1DD38\n" +
            "1017|Saffron yellow|F6A950\n" +
            "1018|Zinc yellow|FACA30\n" +
            "1019|Grey beige|A48F7A\n" +
            "1020|Olive yellow|A08F65\n" +
            "1021|Rape yellow|F6B600\n" +
            "1023|Traffic yellow|F7B500\n" +
            "1024|Ochre yellow|BA8F4C\n" +
            "1026|Luminous yellow|FFFF00\n" +
            "1027|Curry|A77F0E\n" +
            "1028|Melon yellow|FF9B00\n" +
            "1032|Broom yellow|E2A300\n" +
            "1033|Dahlia yellow|F99A1C\n" +
            "1034|Pastel yellow|EB9C52\n" +
            "1035|Pearl beige|908370\n" +
            "1036|Pearl gold|80643F\n" +
            "1037|Sun yellow|F09200\n" +
            "# 2000 turuncu\n" +
            "2000|Yellow orange|DA6E00\n" +
            "2001|Red orange|BA481B\n" +
            "2002|Vermilion|BF3922\n" +
            "2003|Pastel orange|F67828\n" +
            "2004|Pure orange|E25303\n" +
            "2005|Luminous orange|FF4D06\n" +
            "2007|Luminous bright orange|FFB200\n" +
            "2008|Bright red orange|ED6B21\n" +
            "2009|Traffic orange|DE5307\n" +
            "2010|Signal orange|D05D28\n" +
            "2011|Deep orange|E26E0E\n" +
            "2012|Salmon orange|D5654D\n" +
            "2013|Pearl orange|923E25\n" +
            "2017|RAL orange|FC5500\n" +
            "# 3000 kırmızı\n" +
            "3000|Flame red|A72920\n" +
            "3001|Signal red|9B2423\n" +
            "3002|Carmine red|9B2321\n" +
            "3003|Ruby red|861A22\n" +
            "3004|Purple red|6B1C23\n" +
            "3005|Wine red|59191F\n" +
            "3007|Black red|3E2022\n" +
            "3009|Oxide red|6D342D\n" +
            "3011|Brown red|782423\n" +
            "3012|Beige red|C5856D\n" +
            "3013|Tomato red|972E25\n" +
            "3014|Antique pink|CB7375\n" +
            "3015|Light pink|D8A0A6\n" +
            "3016|Coral red|A63D2F\n" +
            "3017|Rose|CB555D\n" +
            "3018|Strawberry red|C73F4A\n" +
            "3020|Traffic red|BB1E10\n" +
            "3022|Salmon pink|CF6955\n" +
            "3024|Luminous red|FF2D21\n" +
            "3026|Luminous bright red|FF2A1B\n" +
            "3027|Raspberry red|AB273C\n" +
            "3028|Pure red|CC2C24\n" +
            "3031|Orient red|A63437\n" +
            "3032|Pearl ruby red|701D23\n" +
            "3033|Pearl pink|A53A2D\n" +
            "# 4000 mor\n" +
            "4001|Red lilac|816183\n" +
            "4002|Red violet|8D3C4B\n" +
            "4003|Heather violet|C4618C\n" +
            "4004|Claret violet|651E38\n" +
            "4005|Blue lilac|76689A\n" +
            "4006|Traffic purple|903373\n" +
            "4007|Purple violet|47243C\n" +
            "4008|Signal violet|844C82\n" +
            "4009|Pastel violet|9D8692\n" +
            "4010|Telemagenta|BC4077\n" +
            "4011|Pearl violet|6E6387\n" +
            "4012|Pearl blackberry|6B6B7F\n" +
            "# 5000 mavi\n" +
            "5000|Violet blue|314F6F\n" +
            "5001|Green blue|0F4C64\n" +
            "5002|Ultramarine blue|00387B\n" +
            "5003|Sapphire blue|1F3855\n" +
            "5004|Black blue|191E28\n" +
            "5005|Signal blue|005387\n" +
            "5007|Brilliant blue|376B8C\n" +
            "5008|Grey blue|2B3A44\n" +
            "5009|Azure blue|215F78\n" +
            "5010|Gentian blue|004F7C\n" +
            "5011|Steel blue|1A2B3C\n" +
            "5012|Light blue|0089B6\n" +
            "5013|Cobalt blue|193153\n" +
            "5014|Pigeon blue|637D96\n" +
            "5015|Sky blue|007CAF\n" +
            "5017|Traffic blue|005B8C\n" +
            "5018|Turquoise blue|048B8C\n" +
            "5019|Capri blue|005E83\n" +
            "5020|Ocean blue|00414B\n" +
            "5021|Water blue|007577\n" +
            "5022|Night blue|222D5A\n" +
            "5023|Distant blue|42698C\n" +
            "5024|Pastel blue|6093AC\n" +
            "5025|Pearl gentian blue|21697C\n" +
            "5026|Pearl night blue|0F3052\n" +
            "# 6000 yeşil\n" +
            "6000|Patina green|3C7460\n" +
            "6001|Emerald green|366735\n" +
            "6002|Leaf green|325928\n" +
            "6003|Olive green|50533C\n" +
            "6004|Blue green|024442\n" +
            "6005|Moss green|114232\n" +
            "6006|Grey olive|3C392E\n" +
            "6007|Bottle green|2C3222\n" +
            "6008|Brown green|37342A\n" +
            "6009|Fir green|27352A\n" +
            "6010|Grass green|4D6F39\n" +
            "6011|Reseda green|6B7C59\n" +
            "6012|Black green|2F3D3A\n" +
            "6013|Reed green|7C765A\n" +
            "6014|Yellow olive|474135\n" +
            "6015|Black olive|3D3D36\n" +
            "6016|Turquoise green|00694C\n" +
            "6017|May green|587F40\n" +
            "6018|Yellow green|61993B\n" +
            "6019|Pastel green|B9CEAC\n" +
            "6020|Chrome green|37422F\n" +
            "6021|Pale green|8A9977\n" +
            "6022|Olive drab|3A3327\n" +
            "6024|Traffic green|008351\n" +
            "6025|Fern green|5E6E3B\n" +
            "6026|Opal green|005F4E\n" +
            "6027|Light green|7EBAB5\n" +
            "6028|Pine green|315442\n" +
            "6029|Mint green|006F3D\n" +
            "6032|Signal green|237F52\n" +
            "6033|Mint turquoise|46877F\n" +
            "6034|Pastel turquoise|7AACAC\n" +
            "6035|Pearl green|194D25\n" +
            "6036|Pearl opal green|04574B\n" +
            "6037|Pure green|008B29\n" +
            "6038|Luminous green|00B51A\n" +
            "6039|Fibrous green|B3C43E\n" +
            "# 7000 gri\n" +
            "7000|Squirrel grey|7A888E\n" +
            "7001|Silver grey|8C969D\n" +
            "7002|Olive grey|817863\n" +
            "7003|Moss grey|7A7669\n" +
            "7004|Signal grey|9B9B9B\n" +
            "7005|Mouse grey|6C6E6B\n" +
            "7006|Beige grey|766A5E\n" +
            "7008|Khaki grey|745E3D\n" +
            "7009|Green grey|5D6058\n" +
            "7010|Tarpaulin grey|585C56\n" +
            "7011|Iron grey|52595D\n" +
            "7012|Basalt grey|575D5E\n" +
            "7013|Brown grey|575044\n" +
            "7015|Slate grey|4F5358\n" +
            "7016|Anthracite grey|383E42\n" +
            "7021|Black grey|2F3234\n" +
            "7022|Umbra grey|4C4A44\n" +
            "7023|Concrete grey|808076\n" +
            "7024|Graphite grey|45494E\n" +
            "7026|Granite grey|374345\n" +
            "7030|Stone grey|928E85\n" +
            "7031|Blue grey|5B686D\n" +
            "7032|Pebble grey|B5B0A1\n" +
            "7033|Cement grey|7F8274\n" +
            "7034|Yellow grey|92886F\n" +
            "7035|Light grey|C5C7C4\n" +
            "7036|Platinum grey|979392\n" +
            "7037|Dusty grey|7A7B7A\n" +
            "7038|Agate grey|B0B0A9\n" +
            "7039|Quartz grey|6B665E\n" +
            "7040|Window grey|989EA1\n" +
            "7042|Traffic grey A|8E9291\n" +
            "7043|Traffic grey B|4F5250\n" +
            "7044|Silk grey|B7B3A8\n" +
            "7045|Telegrey 1|8D9295\n" +
            "7046|Telegrey 2|7E868A\n" +
            "7047|Telegrey 4|C8C8C7\n" +
            "7048|Pearl mouse grey|817B73\n" +
            "# 8000 kahverengi\n" +
            "8000|Green brown|89693F\n" +
            "8001|Ochre brown|9D622B\n" +
            "8002|Signal brown|794D3E\n" +
            "8003|Clay brown|7E4B27\n" +
            "8004|Copper brown|8D4931\n" +
            "8007|Fawn brown|70462B\n" +
            "8008|Olive brown|724A25\n" +
            "8011|Nut brown|5A3826\n" +
            "8012|Red brown|66332B\n" +
            "8014|Sepia brown|4A3526\n" +
            "8015|Chestnut brown|5E2F26\n" +
            "8016|Mahogany brown|4C2B20\n" +
            "8017|Chocolate brown|442F29\n" +
            "8019|Grey brown|3D3635\n" +
            "8022|Black brown|1A1718\n" +
            "8023|Orange brown|A45729\n" +
            "8024|Beige brown|795038\n" +
            "8025|Pale brown|755847\n" +
            "8028|Terra brown|513A2A\n" +
            "8029|Pearl copper|7F4031\n" +
            "# 9000 beyaz / siyah\n" +
            "9001|Cream|E9E0D2\n" +
            "9002|Grey white|D7D5CB\n" +
            "9003|Signal white|ECECE7\n" +
            "9004|Signal black|2B2B2C\n" +
            "9005|Jet black|0E0E10\n" +
            "9006|White aluminium|A1A1A0\n" +
            "9007|Grey aluminium|868581\n" +
            "9010|Pure white|F1EDE1\n" +
            "9011|Graphite black|27292B\n" +
            "9012|Cleanroom white|F8F2E1\n" +
            "9016|Traffic white|F1F1EA\n" +
            "9017|Traffic black|29292A\n" +
            "9018|Papyrus white|C8CBC4\n" +
            "9022|Pearl light grey|858583\n" +
            "9023|Pearl dark grey|797B7A\n";

        /// Gömülü RAL Classic paleti (9 grup).
        public static IReadOnlyList<ColorEntry> RalClassic
        {
            get
            {
                // The "RAL " prefix turns code 3020 into the entry code "RAL 3020", while the
                // group is still computed from the bare "3020".
                if (_ral == null) _ral = Parse(RalDataGenerated, "RAL ");
                return _ral;
            }
        }

        /// "code|ad|RRGGBB" satırları. Geçersiz satır ve '#' yorumları sessizce atlanır.
        public static List<ColorEntry> Parse(string data, string codePrefix)
        {
            var list = new List<ColorEntry>();
            // A null input is treated as empty, so the result is an empty list rather than an
            // exception.
            foreach (var raw in (data ?? "").Split('\n'))
            {
                // Trimming also removes a trailing carriage return, so data with CRLF line endings
                // still parses.
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var p = line.Split('|');
                // Lines with fewer than three pipe-separated fields, or whose third field is not
                // valid hex, are dropped without any report. Fields after the third are ignored.
                if (p.Length < 3) continue;
                if (!TryParseHex(p[2], out int r, out int g, out int b)) continue;
                // Grup = RAL kodunun İLK hanesi ("3022" → "3000", "9005" → "9000").
                string code = p[0].Trim();
                list.Add(new ColorEntry
                {
                    Code = codePrefix + code, Name = p[1].Trim(),
                    R = r, G = g, B = b, Group = GroupOf(code)
                });
            }
            return list;
        }

        static string GroupOf(string ralCode)
        {
            // Only the first character decides the group: 1019 gives "1000" and 9022 gives "9000".
            // An empty code, or one starting with anything other than 1-9, gets an empty group.
            if (ralCode.Length == 0) return "";
            switch (ralCode[0])
            {
                case '1': return "1000";
                case '2': return "2000";
                case '3': return "3000";
                case '4': return "4000";
                case '5': return "5000";
                case '6': return "6000";
                case '7': return "7000";
                case '8': return "8000";
                case '9': return "9000";
                default:  return "";
            }
        }

        public static bool TryParseHex(string s, out int r, out int g, out int b)
        {
            // The outputs are zeroed first, so a false return always leaves r, g and b at 0.
            r = g = b = 0;
            // Accepts #RRGGBB, 0xRRGGBB or bare RRGGBB in any letter case. TrimStart removes every
            // leading '#', so "##D05D28" is accepted as well.
            s = (s ?? "").Trim().TrimStart('#');
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
            // Exactly six digits are required, so short forms such as "#F00" are rejected, and any
            // six-digit value fits in an int.
            if (s.Length != 6) return false;
            int v;
            if (!int.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out v)) return false;
            // Example: "D05D28" parses to 13655336, giving r = 0xD0 = 208, g = 0x5D = 93 and b =
            // 0x28 = 40.
            r = (v >> 16) & 0xFF; g = (v >> 8) & 0xFF; b = v & 0xFF;
            return true;
        }

        /// Arama: alt dizgi, ASCII'ye katlanmış ve küçük harfli.
        /// Boşlukla ayrılmış tüm parçalar eşleşmeli.
        public static bool Matches(ColorEntry c, string query)
        {
            // A blank or whitespace-only query lets every entry pass.
            if (string.IsNullOrWhiteSpace(query)) return true;
            // The code appears both as written and with its spaces removed, so "RAL 3020" is found
            // by "ral3020" as well as "ral 3020". Because the group is included, a query of "3000"
            // matches every entry in that group.
            string hay = Fold(c.Code + " " + c.Code.Replace(" ", "") + " " + c.Name + " " +
                c.Hex + " " + c.Group);
            // The query words are combined with AND. Each word must occur as a substring of the
            // folded text, in any order, so "blue pearl" matches "Pearl gentian blue".
            foreach (var part in query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (hay.IndexOf(Fold(part), StringComparison.Ordinal) < 0) return false;
            return true;
        }

        /// ASCII'ye çevirip küçük harfe indirir.
        public static string Fold(string s)
        {
            // The searched text and every query word pass through this same fold, so both sides of
            // the substring test are normalized the same way.
            return TokenTemplate.ToAscii(s ?? "").ToLowerInvariant();
        }

        /// Sık listesi anahtarı: palet+kod.
        public static string FavoriteKey(string palette, ColorEntry c) { return palette + "|" + c.Code; }

        /// İçe aktarma: ayırıcı sekme, ';' veya ','. "#RRGGBB" alanı içeren satırlarda
        /// kalan ilk iki alan kod ve ad olur; aksi halde "KOD;R;G;B" ya da "KOD;AD;R;G;B",
        /// ya da "KOD;HEX" / "KOD;AD;HEX". '#' ile başlayıp ayırıcı içermeyen satır yorumdur.
        public static List<ColorEntry> ParseCsv(IEnumerable<string> lines, List<string> errors)
        {
            var list = new List<ColorEntry>();
            int n = 0;
            foreach (var raw in lines ?? Enumerable.Empty<string>())
            {
                // n counts every input line, including blank and comment lines, so reported
                // numbers are the 1-based line numbers of the source.
                n++;
                // Removing U+FEFF strips a byte-order mark that the first line of a file can carry
                // when it is read as text.
                string line = (raw ?? "").Trim().Trim('\uFEFF');
                if (line.Length == 0) continue;
                // A line starting with # is a comment only if it has no ';' and no ','. A line
                // such as "#D05D28;Signal orange" therefore continues and is parsed as data.
                if (line.StartsWith("#") && !line.Contains(";") && !line.Contains(",")) continue;
                // The separator is chosen separately for each line, with tab first, then ';', then
                // ','. A line containing none of them becomes a single field.
                char sep = line.Contains('\t') ? '\t' : line.Contains(';') ? ';' : ',';
                // Each field is trimmed and has surrounding double quotes removed before any
                // branch inspects it.
                var f = line.Split(sep).Select(x => x.Trim().Trim('"')).ToArray();
                ColorEntry e = null;
                // Only a field that starts with '#' can act as the hex anchor. A bare RRGGBB field
                // is left to the positional branches below.
                int hexIdx = Array.FindIndex(f, x =>
                    x.StartsWith("#") && TryParseHex(x, out _, out _, out _));
                if (hexIdx >= 0)
                {
                    // HEX çapası: kalan ilk iki boş olmayan alan kod ve ad.
                    TryParseHex(f[hexIdx], out int hr, out int hg, out int hb);
                    // Empty fields are dropped before the code and name are chosen. For
                    // "Red;;#CC2C24" the code becomes "Red" and the name is empty. When the hex
                    // field is alone, the hex text itself becomes the code.
                    var rest = f.Where((x, i) => i != hexIdx && x.Length > 0).ToList();
                    e = new ColorEntry
                    {
                        Code = rest.Count > 0 ? rest[0] : f[hexIdx],
                        Name = rest.Count > 1 ? rest[1] : "", R = hr, G = hg, B = hb
                    };
                }
                else if (f.Length >= 4)
                {
                    // Son üç alan = R,G,B; (5+ alan → kod;ad;R;G;B)
                    int L = f.Length;
                    // Only the last three fields are read as channels, each an integer from 0 to
                    // 255. "5015;Sky blue;0;124;175" gives code 5015 and name "Sky blue". With
                    // exactly four fields the name stays empty, and any fields between the name
                    // and R are ignored.
                    if (TryByte(f[L - 3], out int r) && TryByte(f[L - 2], out int g) &&
                        TryByte(f[L - 1], out int b))
                        e = new ColorEntry
                        {
                            Code = f[0], Name = L >= 5 ? f[1] : "", R = r, G = g, B = b
                        };
                }
                else if (f.Length >= 2 && TryParseHex(f[f.Length - 1], out int hr, out int hg, out int hb))
                {
                    // 2-3 alan: kod;HEX veya kod;ad;HEX.
                    e = new ColorEntry
                    {
                        Code = f[0], Name = f.Length >= 3 ? f[1] : "", R = hr, G = hg, B = hb
                    };
                }
                // Reached when no branch built an entry. Examples are a line of four or more
                // fields whose last three are not all valid bytes, such as "a;b;c;FF0000", and a
                // two- or three-field line whose last field is not hex.
                if (e == null)
                {
                    // A failed first line is not reported. Later failures are added as "number:
                    // text", and a null errors list means they are just skipped.
                    if (n != 1) errors?.Add(n + ": " + line); // satır 1 başlık olabilir
                    continue;
                }
                // Only the positional branches can leave the code empty, for example ";255;0;0" or
                // ";FF0000". The anchor branch always has non-empty text to use as the code.
                if (string.IsNullOrWhiteSpace(e.Code)) e.Code = e.Hex; // kodsuz → hex damgası
                list.Add(e);
            }
            return list;
        }

        static bool TryByte(string s, out int v)
        {
            // Non-integers and values outside 0-255 are rejected rather than clamped, so a single
            // 256 or -1 makes the whole row fail.
            v = 0;
            if (!int.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out v)) return false;
            return v >= 0 && v <= 255;
        }

        /// Malzeme değerleri: 0-2 renk (0-1). 3-8, mevcut dizi geçerliyse (en az 9 öğe,
        /// [3] >= 0) aynen korunur; yoksa ayarlardan 0-1 aralığına sınırlanarak alınır.
        public static double[] MaterialValues(ColorEntry c, WtSettings s, double[] existing = null)
        {
            // The array has nine slots. Slots 0-2 are the entry's channels scaled to 0-1, so R =
            // 204 gives 0.8. Slots 3-8 are taken as one block from a single source.
            var v = new double[9];
            // Only index 3 is checked. A negative value there, a short array or null switches the
            // whole block 3-8 to settings. Otherwise slots 4-8 are copied without inspection, and
            // only the colour slots change.
            bool same = existing != null && existing.Length >= 9 && existing[3] >= 0;
            v[0] = c.R / 255.0; v[1] = c.G / 255.0; v[2] = c.B / 255.0;
            // Values from settings are clamped, so a shininess of 1.5 becomes 1 and -0.2 becomes
            // 0. Values copied from existing are not clamped.
            v[3] = same ? existing[3] : Clamp(s.ColorAmbient);
            v[4] = same ? existing[4] : Clamp(s.ColorDiffuse);
            v[5] = same ? existing[5] : Clamp(s.ColorSpecular);
            v[6] = same ? existing[6] : Clamp(s.ColorShininess);
            v[7] = same ? existing[7] : Clamp(s.ColorTransparency);
            v[8] = same ? existing[8] : Clamp(s.ColorEmission);
            return v;
        }

        static double Clamp(double d) { return d < 0 ? 0 : d > 1 ? 1 : d; }

        /// Özellik şablonu: {Code} {Name} {Hex} {R} {G} {B} {Palette}.
        /// Boş şablon → {Code}.
        public static string RenderProperty(string template, ColorEntry c, string palette)
        {
            // Token names are lowercased before matching, so {NAME} and {name} give the same
            // value. For any other name the callback returns null, leaving the output to
            // TokenTemplate.Render. The final Trim removes spaces left at the edges when edge
            // tokens resolve to empty text.
            return TokenTemplate.Render(
                string.IsNullOrWhiteSpace(template) ? "{Code}" : template,
                (n, a) =>
                {
                    switch ((n ?? "").ToLowerInvariant())
                    {
                        case "code": return c.Code;
                        case "name": return c.Name;
                        case "hex": return c.Hex;
                        // The channels are formatted with the invariant culture, so the text does
                        // not depend on the user's locale.
                        case "r": return c.R.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        case "g": return c.G.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        case "b": return c.B.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        case "palette": return palette;
                    }
                    return null;
                }).Trim();
        }
    }
}
