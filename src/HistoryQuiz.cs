/*
 * Keeps a bank of time/event pairs, imports them from spreadsheets, judges typed times and can
 * replace its own executable with a newer download. Importer.Read turns a CSV, TXT or xlsx file
 * into a row matrix. Bank.Validate then picks the columns, cleans and rejects rows, and produces
 * QItem objects plus error messages. Bank.Save writes items as TSV under the application data
 * folder, and Bank.Load reads them back, falling back to the built-in sample. Answer.Normalize is
 * used both by validation, to test whether a cell holds a time, and by answer checking; Updater
 * renames the running exe during an update, and the next start deletes that leftover copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;

namespace HistoryQuiz {
    static class Program {
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();
        [STAThread]
        static void Main() {
            // Any exception from the native DPI call is swallowed, so startup continues without
            // DPI awareness instead of failing.
            try { SetProcessDPIAware(); } catch { }
            // 较旧的运行环境默认可能不启用 TLS 1.2，检查更新时需要它
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            // A renamed running executable can't be deleted while its process lives, so the ".old"
            // copy left by an update is removed here on the next start.
            Updater.CleanupOld();
            Application.EnableVisualStyles();
            // Windows Forms requires this call before the first window is created, so it must stay
            // ahead of new MainForm().
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// One time/event pair; both strings are kept exactly as written, and normalization happens
    /// only when answers are compared.
    /// </summary>
    public class QItem {
        public string Time, Event;
        public QItem(string t, string e) { Time = t; Event = e; }
    }

    // ============================ 题库 / 导入 ============================
    public static class Bank {
        /// <summary>
        /// Validate reports too few items only when it found no other problem, so a short list is
        /// not flagged twice.
        /// </summary>
        public const int MinItems = 10;

        static string Dir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HistoryQuiz"); }
        }
        static string FilePath {
            get { return Path.Combine(Dir, "bank.tsv"); }
        }

        /// <summary>
        /// Goes through the same ParseTsv as the stored file, so each line is time, tab, event;
        /// Load returns it whenever no usable saved bank exists.
        /// </summary>
        public static List<QItem> Sample() {
            return ParseTsv(
                "1840年\t鸦片战争爆发\n" +
                "1842年\t中英《南京条约》签订\n" +
                "1843年\t中英《虎门条约》签订\n" +
                "1844年\t中美《望厦条约》、中法《黄埔条约》签订\n" +
                "1851年\t金田起义，建号太平天国\n" +
                "1856—1860年\t第二次鸦片战争\n" +
                "1858年\t中俄《瑷珲条约》签订\n" +
                "1858年\t中英、中法《天津条约》签订\n" +
                "1860年\t中英、中法《北京条约》签订\n" +
                "1860年\t中俄《北京条约》签订\n" +
                "1864年\t天京陷落，太平天国运动失败\n" +
                "19世纪60—90年代\t洋务运动\n" +
                "1883—1885年\t中法战争\n" +
                "1894—1895年\t甲午中日战争\n" +
                "1895年\t中日《马关条约》签订\n" +
                "1895年5—10月\t台湾义勇军和刘永福留台清军武装反抗日本占据台湾\n" +
                "1895年11月\t“三国干涉还辽”\n" +
                "1898年\t戊戌变法运动\n" +
                "1900年\t义和团运动达到高潮；八国联军侵华\n" +
                "1901年\t《辛丑条约》签订\n" +
                "1905年\t中国同盟会成立\n" +
                "1906年\t清政府预备立宪\n" +
                "1911年10月10日\t武昌起义，辛亥革命爆发\n" +
                "1912年1月1日\t中华民国临时政府在南京成立\n" +
                "1912年1月1日\t孙中山就任中华民国临时大总统\n" +
                "1912年2月12日\t清帝退位\n" +
                "1912年3月11日\t《中华民国临时约法》颁布\n" +
                "1915年9月\t陈独秀创办《青年杂志》，新文化运动开始\n" +
                "1915年12月\t袁世凯复辟帝制，次年初失败\n" +
                "1917年6月\t张勋复辟\n" +
                "1917年8月\t护法运动开始\n" +
                "1917年8月14日\t中国加入第一次世界大战协约国方面\n" +
                "1919年5月4日\t五四运动爆发\n" +
                "1921年7月23日\t中国共产党第一次全国代表大会举行\n" +
                "1921年7月23日\t中国共产党成立\n" +
                "1924年1月\t中国国民党第一次全国代表大会召开\n" +
                "1924年1月\t第一次国共合作正式形成\n" +
                "1926年\t国共两党合作北伐，国民革命取得重大进展\n" +
                "1927年4月12日\t蒋介石发动四一二反革命政变\n" +
                "1927年7月15日\t汪精卫“分共”，国民革命失败\n" +
                "1927年秋\t宁汉合流，国民党专制统治确立\n" +
                "1927年8月1日\t南昌起义爆发\n" +
                "1927年8月7日\t八七会议召开\n" +
                "1927年9月\t湘赣边秋收起义爆发\n" +
                "1927年10月\t毛泽东在井冈山创建革命根据地\n" +
                "1928年4月\t毛泽东、朱德在井冈山会师\n" +
                "1928年12月\t张学良改易旗帜，国民政府在形式上基本统一全国\n" +
                "1929年12月\t古田会议召开\n" +
                "1930年10月\t蒋介石向革命根据地发动“围剿”\n" +
                "1931年9月18日\t九一八事变爆发，中国局部抗战开始\n" +
                "1931年11月\t中华苏维埃共和国临时中央政府成立\n" +
                "1932年1月28日\t一·二八事变爆发\n" +
                "1932年3月\t伪满洲国成立\n" +
                "1934年10月\t中央红军被迫战略转移，开始长征\n" +
                "1935年1月\t遵义会议召开\n" +
                "1935年10月\t中国工农红军第一方面军到达陕北\n" +
                "1935年12月9日\t一二·九运动爆发\n" +
                "1936年10月\t红军三大主力在甘肃会宁等地会师，长征结束\n" +
                "1936年12月12日\t西安事变\n" +
                "1937年7月7日\t卢沟桥事变爆发，全国抗战开始\n" +
                "1937年8月13日\t八一三事变爆发，淞沪会战开始\n" +
                "1937年8月22日\t洛川会议召开\n" +
                "1937年9月\t国共第二次合作实现，平型关大捷，忻口会战\n" +
                "1937年12月\t南京大屠杀\n" +
                "1938年1—5月\t徐州会战，台儿庄大捷\n" +
                "1938年5月\t毛泽东发表《论持久战》\n" +
                "1938年6—10月\t武汉会战\n" +
                "1940年3月\t汪精卫在南京成立伪国民政府\n" +
                "1940年8月\t百团大战开始\n" +
                "1941年1月\t皖南事变\n" +
                "1941年12月\t第三次长沙会战开始\n" +
                "1942年1月\t国际反法西斯统一战线正式建立\n" +
                "1945年4—6月\t中国共产党第七次全国代表大会举行\n" +
                "1945年4—6月\t确立毛泽东思想为党的指导思想\n" +
                "1945年8月15日\t日本无条件投降\n" +
                "1945年8月底\t重庆谈判开始\n" +
                "1945年9月2日\t日本投降签字仪式举行\n" +
                "1945年9月2日\t中国14年抗日战争和世界反法西斯战争胜利结束\n" +
                "1945年10月10日\t“双十协定”签订\n" +
                "1945年10月25日\t台湾光复\n" +
                "1946年6月\t国民党发动全面内战，人民解放战争开始\n" +
                "1947年\t《中国土地法大纲》颁布\n" +
                "1948年9—11月\t辽沈战役，东北全境解放\n" +
                "1948年11月—1949年1月\t淮海战役，平津战役\n" +
                "1949年3月\t中共七届二中全会召开\n" +
                "1949年4月21日\t渡江战役开始\n" +
                "1949年4月23日\t人民解放军解放南京，国民党反动统治覆灭\n" +
                "1949年4月23日\t中华民国时期结束\n" +
                "1949年9月\t中国人民政治协商会议第一届全体会议召开\n" +
                "1949年9月\t通过《中国人民政治协商会议共同纲领》\n");
        }

        /// <summary>
        /// A saved file is used only if it parses to at least one item; any exception while reading
        /// falls through to the sample with its default label.
        /// </summary>
        public static List<QItem> Load(out string source) {
            try {
                if (File.Exists(FilePath)) {
                    string text = File.ReadAllText(FilePath, Encoding.UTF8);
                    var items = ParseTsv(text);
                    if (items.Count > 0) {
                        // Multiline lets ^ and $ match at line breaks, and only the first
                        // "#source" line counts; Trim drops a trailing \r, since $ matches before
                        // \n only. ParseTsv skips this line because it starts with '#'.
                        var m = Regex.Match(text, "^#source\\t(.*)$", RegexOptions.Multiline);
                        source = m.Success ? m.Groups[1].Value.Trim() : "已导入题库";
                        return items;
                    }
                }
            } catch { }
            source = "示例题库";
            return Sample();
        }
        /// <summary>
        /// ParseTsv splits at the first tab and at every \n, so a Time with a tab or any value with
        /// a newline would not read back the same; Validate turns those into spaces beforehand.
        /// </summary>
        public static void Save(List<QItem> items, string source) {
            Directory.CreateDirectory(Dir);
            var sb = new StringBuilder();
            sb.Append("#source\t").Append(source).Append("\n");
            foreach (var it in items) sb.Append(it.Time).Append('\t').Append(it.Event).Append('\n');
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
        }
        /// <summary>
        /// After deletion Load finds no file and returns the sample; a failed delete is ignored.
        /// </summary>
        public static void Reset() {
            try { File.Delete(FilePath); } catch { }
        }

        /// <summary>
        /// CRLF files work because \r is trimmed after splitting on \n. Blank lines, '#' lines and
        /// lines with no tab or a leading tab (empty time) are skipped. "1840年\tX\tY" gives Time
        /// "1840年" and Event "X\tY".
        /// </summary>
        static List<QItem> ParseTsv(string text) {
            var list = new List<QItem>();
            foreach (var raw in text.Split('\n')) {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int i = line.IndexOf('\t');
                if (i <= 0) continue;
                list.Add(new QItem(line.Substring(0, i), line.Substring(i + 1)));
            }
            return list;
        }

        // ---- 表格导入的清洗与校验 ----
        static readonly Regex TimeHeader = new Regex("时间|年份|日期|年代");
        static readonly Regex EventHeader = new Regex("事件|内容|史事");

        /// <summary>
        /// Keeps quoted cell text in error messages to 20 characters plus an ellipsis.
        /// </summary>
        static string Short(string s) {
            return s.Length <= 20 ? s : (s.Substring(0, 20) + "…");
        }

        /// <summary>从单元格矩阵里挑出“时间 / 事件”：先按第一行非空行的表头定位（与列的先后无关），
        /// 找不到表头就假设第 1 列=时间、第 2 列=事件。</summary>
        public static List<QItem> Validate(List<string[]> rows, List<string> errors) {
            int timeCol = 0, evCol = 1, start = 0;
            // Rows that are entirely blank or whitespace are ignored when looking for the header
            // row.
            int firstNonEmpty = rows.FindIndex(r => r.Any(c => !string.IsNullOrWhiteSpace(c)));
            if (firstNonEmpty < 0) { errors.Add("文件中没有数据"); return new List<QItem>(); }
            var header = rows[firstNonEmpty];
            int hT = -1, hE = -1;
            // Because of else-if, a cell matching both patterns counts only as the time column.
            // Both headers must be found; otherwise the header row is treated as data and columns
            // 0/1 are read from row 0.
            for (int i = 0; i < header.Length; i++) {
                string c = (header[i] ?? "").Trim();
                if (hT < 0 && TimeHeader.IsMatch(c)) hT = i;
                else if (hE < 0 && EventHeader.IsMatch(c)) hE = i;
            }
            if (hT >= 0 && hE >= 0) { timeCol = hT; evCol = hE; start = firstNonEmpty + 1; }

            var items = new List<QItem>();
            // A column beyond the row's length or a null cell reads as an empty string, so short
            // rows never throw.
            Func<string[], int, string> Cell = (row, c) => (c < row.Length ? (row[c] ?? "") : "").Trim();

            // 兜底判断：列放反了
            int total = 0, timeLike = 0;
            // Swap check: a row looks reversed when its time cell normalizes to no digits while
            // its event cell normalizes to only digits, dots and "~". With 10 nonblank rows, 5
            // such rows trigger the error (5*2 >= 10) and nothing is imported.
            for (int r = start; r < rows.Count; r++) {
                string t = Cell(rows[r], timeCol), e = Cell(rows[r], evCol);
                if (t.Length == 0 && e.Length == 0) continue;
                total++;
                if (t.Length > 0 && !Regex.IsMatch(Answer.Normalize(t), @"\d") && Regex.IsMatch(Answer.Normalize(e), @"^[\d.~]+$")) timeLike++;
            }
            if (timeLike > 0 && timeLike * 2 >= total) {
                errors.Add("两列的顺序似乎反了：第一列应为时间、第二列应为事件（或在第一行加上“时间 / 事件”表头）");
                return items;
            }

            var seen = new Dictionary<string, int>();
            string prevTime = "";
            int problems = 0; const int MaxErrors = 12;
            // Every problem is counted, but only the first 12 messages are recorded; the rest are
            // summarized after the loop.
            Action<string> Add = m => { if (++problems <= MaxErrors) errors.Add(m); };

            for (int r = start; r < rows.Count; r++) {
                string time = Regex.Replace(Cell(rows[r], timeCol), "[\\t\\r\\n]+", " ");
                // 末尾的标点易由 CSV 粘贴带入：只清末尾，不动句中
                string ev = Regex.Replace(Cell(rows[r], evCol), @"[，,。;；、\s]+$", "");
                ev = Regex.Replace(ev, "[\\t\\r\\n]+", " ");
                if (time.Length == 0 && ev.Length == 0) continue;
                // Rows keep their spreadsheet positions (Importer pads missing rows), so r + 1 is
                // the row number the user sees.
                int num = r + 1;
                if (ev.Length == 0) { Add("第 " + num + " 行：有时间“" + Short(time) + "”但缺少事件"); continue; }
                // A blank time reuses the last time seen, so several events can share one time. A
                // blank time before any time is an error, and a rejected row's time still carries
                // forward.
                if (time.Length > 0) prevTime = time;
                else if (prevTime.Length == 0) { Add("第 " + num + " 行：缺少时间"); continue; }
                // The inherited time is tested for a digit after normalization, so "1840年" or
                // "一八四〇年" passes and text like "晚清" does not.
                if (!Regex.IsMatch(Answer.Normalize(prevTime), @"\d")) { Add("第 " + num + " 行：时间“" + Short(prevTime) + "”不是有效的时间"); continue; }
                if (Regex.IsMatch(Answer.Normalize(ev), @"^[\d.~]+$")) { Add("第 " + num + " 行：事件“" + Short(ev) + "”看起来是时间，请检查列的顺序（时间在前、事件在后）"); continue; }
                // Duplicates are found by exact cleaned event text; only accepted rows enter seen,
                // so the message names the first accepted row.
                if (seen.TryGetValue(ev, out var first)) { Add("第 " + num + " 行：事件“" + Short(ev) + "”与第 " + first + " 行重复"); continue; }
                seen[ev] = num;
                items.Add(new QItem(prevTime, ev));
            }
            if (problems > MaxErrors) errors.Add("……另外还有 " + (problems - MaxErrors) + " 处问题");
            // Example: 8 clean rows with no problems give the minimum-count error, while 8 rows
            // plus one bad row report only the bad row.
            if (problems == 0 && items.Count < MinItems)
                errors.Add("有效数据只有 " + items.Count + " 条，至少需要 " + MinItems + " 条才能出一轮题");
            return items;
        }
    }

    // ============================ 读取表格文件 ============================
    public static class Importer {
        static readonly XNamespace X = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        /// <summary>读出第一张工作表：每行一个数组，空行也保留，单元格按列号放。</summary>
        public static List<string[]> Read(string path) {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".csv" || ext == ".txt") return ParseText(Decode(File.ReadAllBytes(path)));
            using (var fs = File.OpenRead(path))
            using (var zip = new ZipArchive(fs)) {
                var wb = Xml(zip, "xl/workbook.xml");
                string id = (string)wb.Descendants(X + "sheet").First().Attribute(R + "id");
                string target = (string)Xml(zip, "xl/_rels/workbook.xml.rels").Root.Elements()
                    .First(e => (string)e.Attribute("Id") == id).Attribute("Target");
                // Relationship targets are relative to the xl/ folder unless they start with "/",
                // which makes them relative to the package root.
                target = target.StartsWith("/") ? target.Substring(1) : "xl/" + target;
                var shared = new List<string>();
                // sharedStrings.xml is optional; workbooks with only inline or numeric cells have
                // none.
                if (zip.GetEntry("xl/sharedStrings.xml") != null)
                    foreach (var si in Xml(zip, "xl/sharedStrings.xml").Root.Elements(X + "si")) shared.Add(Text(si));

                var rows = new List<string[]>();
                foreach (var row in Xml(zip, target).Descendants(X + "row")) {
                    // 没有内容的行文件里不写，按行号补上空行
                    int r = (int?)row.Attribute("r") ?? rows.Count + 1;
                    while (rows.Count < r - 1) rows.Add(new string[0]);
                    var cells = new List<string>();
                    foreach (var c in row.Elements(X + "c")) {
                        string cref = (string)c.Attribute("r");
                        // Column letters give the cell's index, and empty strings fill skipped
                        // columns so every value sits at its true column index.
                        int col = cref == null ? cells.Count : Column(cref);
                        while (cells.Count < col) cells.Add("");
                        string t = (string)c.Attribute("t"), v = (string)c.Element(X + "v");
                        // Type "s" indexes the shared string list, and "inlineStr" reads the
                        // embedded text. Other types give the stored value text, so a
                        // date-formatted cell yields its underlying serial number.
                        cells.Add(t == "s" ? shared[int.Parse(v)] : t == "inlineStr" ? Text(c.Element(X + "is")) : (v ?? ""));
                    }
                    rows.Add(cells.ToArray());
                }
                return rows;
            }
        }

        static XDocument Xml(ZipArchive zip, string name) {
            using (var s = zip.GetEntry(name).Open()) return XDocument.Load(s);
        }

        // 富文本的各段连起来；注音（rPh）不算
        static string Text(XElement e) {
            // Joins every text run in the element, skipping runs inside phonetic (rPh) blocks.
            return string.Concat(e.Descendants(X + "t").Where(t => t.Parent.Name != X + "rPh").Select(t => t.Value));
        }

        /// <summary>
        /// Base-26 with no zero digit: "B3" gives 2, returned as 1; "AA1" gives 1*26+1 = 27,
        /// returned as 26.
        /// </summary>
        static int Column(string cref) {
            int col = 0;
            foreach (char ch in cref.TakeWhile(char.IsLetter)) col = col * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            return col - 1;
        }

        // UTF-8（可带 BOM）；不是合法 UTF-8 的按 GBK 读（中文 Excel 另存的 CSV）
        static string Decode(byte[] bytes) {
            // The throwing UTF-8 decoder rejects invalid bytes instead of substituting, and a BOM
            // decodes to U+FEFF, which TrimStart removes. Any invalid sequence switches the whole
            // file to code page 936.
            try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(936).GetString(bytes); }
        }

        static List<string[]> ParseText(string text) {
            var rows = new List<string[]>();
            var lines = text.Replace("\r\n", "\n").Split('\n');
            // A trailing newline leaves one empty final element: "a\nb\n" splits to three parts,
            // but n is 2.
            int n = lines.Length > 0 && lines[lines.Length - 1].Length == 0 ? lines.Length - 1 : lines.Length;
            for (int i = 0; i < n; i++) {
                string line = lines[i];
                // 引号里的换行属于同一格：接上下一行
                while (line.Count(ch => ch == '"') % 2 == 1 && i + 1 < n) line += "\n" + lines[++i];
                // 含制表符的行按 Excel 粘贴的格式拆，其余按逗号
                rows.Add(SplitLine(line, line.IndexOf('\t') >= 0 ? '\t' : ','));
            }
            return rows;
        }

        /// <summary>
        /// A quote starts a quoted span even mid-cell; inside it, "" yields one literal quote, and
        /// separators are kept as text. The last cell is always added, so "a,b," gives three cells
        /// and an empty line gives one.
        /// </summary>
        static string[] SplitLine(string line, char sep) {
            var cells = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++) {
                char ch = line[i];
                if (quoted) {
                    if (ch != '"') cell.Append(ch);
                    else if (i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                } else if (ch == '"') quoted = true;
                else if (ch == sep) { cells.Add(cell.ToString()); cell.Clear(); }
                else cell.Append(ch);
            }
            cells.Add(cell.ToString());
            return cells.ToArray();
        }
    }

    // ============================ 判题 ============================
    public static class Answer {
        // 把各种时间写法规范成统一形式：全角转半角、中文数字转阿拉伯数字、年月日转为点分、区间统一为“~”

        const string CnDigits = "〇一二三四五六七八九";
        /// <summary>
        /// Returns -1 for any character that is not a Chinese digit, including 十; CnNumber uses
        /// that to leave the run unchanged.
        /// </summary>
        static int CnDigit(char c) { return c == '零' ? 0 : CnDigits.IndexOf(c); }
        /// <summary>
        /// Without 十 each character maps to one digit: 一八四〇 gives "1840". With one 十 and at most
        /// three characters: 十 gives 10, 十二 gives 12, 二十 gives 20 and 二十一 gives 21.
        /// </summary>
        static string CnNumber(string run) {
            int p = run.IndexOf('十');
            if (p < 0) { var sb = new StringBuilder(); foreach (char c in run) sb.Append(CnDigit(c)); return sb.ToString(); }
            if (run.Length > 3 || run.IndexOf('十', p + 1) >= 0) return run;           // 超过三个字、或两个“十”：原样保留
            int tens = p == 0 ? 1 : CnDigit(run[0]);
            int units = p == run.Length - 1 ? 0 : CnDigit(run[p + 1]);
            return (tens < 0 || units < 0) ? run : ((tens * 10) + units).ToString();   // 十 / 十二 / 二十 / 二十一
        }
        /// <summary>
        /// Only checks ranges (month 1–12, day 1–31), so a day such as 2月30日 is still converted.
        /// </summary>
        static bool ValidMD(string m, string d) {
            int mm = int.Parse(m); if (mm < 1 || mm > 12) return false;
            if (d == null) return true;                                                 // 年月：只需月份合法
            int dd = int.Parse(d); return dd >= 1 && dd <= 31;
        }
        /// <summary>
        /// Round-trips through int to drop leading zeros: "06" gives "6".
        /// </summary>
        static string N(string digits) { return int.Parse(digits).ToString(); }

        public static string Normalize(string s) {
            if (s == null) return "";
            var c = new StringBuilder(s.Length);
            // Full-width ASCII (U+FF01–U+FF5E) maps to ASCII by subtracting 0xFEE0, so '１' becomes
            // '1'.
            foreach (char ch in s) c.Append((ch >= '\uFF01' && ch <= '\uFF5E') ? (char)(ch - 0xFEE0) : ch);   // 全角 → 半角
            s = c.ToString();
            s = Regex.Replace(s, @"\s+", "").Replace("公元", "").Replace("号", "日");
            // Numerals are converted before the date patterns, which match only \d.
            s = Regex.Replace(s, "[〇零一二三四五六七八九十]+", m => CnNumber(m.Value));

            // 区间：－ – — ― ~ ～ 〜 至 到 都是“~”
            s = Regex.Replace(s, "[－–—―~～〜]+|至|到", "~");

            // 年月日 1840年6月28日、年月 1840年6月 → 1840.6.28、1840.6
            // 数字间的分隔符 1840.6.28 / 1840/6/28 / 1840-6-28 / 1840-6 → 1840.6.28、1840.6
            // 连写八位 18400628 → 1840.6.28
            s = Regex.Replace(s, @"(\d{3,4})年(\d{1,2})月(\d{1,2})日?",
                m => ValidMD(m.Groups[2].Value, m.Groups[3].Value) ? N(m.Groups[1].Value) + "." + N(m.Groups[2].Value) + "." + N(m.Groups[3].Value) : m.Value);
            // Runs after the full-date pattern so 1840年6月28日 is already converted and only
            // year-month forms remain.
            s = Regex.Replace(s, @"(\d{3,4})年(\d{1,2})月",
                m => ValidMD(m.Groups[2].Value, null) ? N(m.Groups[1].Value) + "." + N(m.Groups[2].Value) : m.Value);
            // The \2 backreference demands the same separator twice, so 1840/6-28 is not accepted;
            // (?!\d) keeps it from cutting a longer digit run.
            s = Regex.Replace(s, @"(\d{4})([./\-])(\d{1,2})\2(\d{1,2})(?!\d)",
                m => ValidMD(m.Groups[3].Value, m.Groups[4].Value) ? N(m.Groups[1].Value) + "." + N(m.Groups[3].Value) + "." + N(m.Groups[4].Value) : m.Value);
            // Anchored to the whole string, so eight digits inside other text are left alone.
            s = Regex.Replace(s, @"^(\d{4})(\d{2})(\d{2})$",
                m => ValidMD(m.Groups[2].Value, m.Groups[3].Value) ? N(m.Groups[1].Value) + "." + N(m.Groups[2].Value) + "." + N(m.Groups[3].Value) : m.Value);
            // (?![\d.]) stops "1840.6.28" from matching as year-month, and also rejects
            // "1856-1860" because no one- or two-digit month can end before a digit.
            s = Regex.Replace(s, @"(\d{4})[./\-](\d{1,2})(?![\d.])",
                m => ValidMD(m.Groups[2].Value, null) ? N(m.Groups[1].Value) + "." + N(m.Groups[2].Value) : m.Value);
            s = s.Replace("-", "~");                                                        // 区间里剩下的连写号
            // 区间前或末尾的“年”（1856—1860年）去掉，其余的“年”成为分隔点
            s = Regex.Replace(s, @"年(?=~|$)", "");
            // Trace "1895年5—10月": the range step gives "1895年5~10月"; here "1895.5~10月"; 月 gives
            // "1895.5~10."; and the trailing-dot rule gives "1895.5~10".
            s = Regex.Replace(s, @"年(?!代)", ".");                                         // 年代保留
            s = s.Replace("月", ".").Replace("日", "");
            // 句号、顿号、斜杠都算作年月日之间的分隔点
            s = Regex.Replace(s, @"[.。．、/]+", ".");
            // 去掉非数字前和末尾的点，以及开头的点
            s = Regex.Replace(s, @"\.(?=\D|$)", "");
            s = Regex.Replace(s, @"^\.", "");
            // 规范每一个数字串的前导零（1840.06.28 ≡ 1840.6.28）
            s = Regex.Replace(s, @"\d+", m => Regex.Replace(m.Value, @"^0+(?=\d)", ""));
            // Lowercasing makes any letters compare regardless of case.
            return s.ToLowerInvariant();
        }

        // 是否判为正确：输入全是空白时判为错误
        public static bool IsRight(string input, string expected) {
            // Whitespace-only input is wrong even when the expected time also normalizes to an
            // empty string.
            return input.Trim().Length > 0 && Normalize(input) == Normalize(expected);
        }
    }

    // ============================ 检查更新 ============================
    public static class Updater {
        // 环境变量 HISTORYQUIZ_UPDATE_BASE 可把更新站点指向别处（如本机的测试服务器）
        static string Base {
            // The override wins over the built-in base, and the trailing slash is normalized, so
            // "x" and "x/" both become "x/".
            get { return (Environment.GetEnvironmentVariable("HISTORYQUIZ_UPDATE_BASE") ?? AppInfo.UpdateBase).TrimEnd('/') + "/"; }
        }
        static string Exe {
            get { return Application.ExecutablePath; }
        }

        // 删除上次更新留下的旧程序
        public static void CleanupOld() {
            // Deleting a file that does not exist does not throw; other failures are ignored.
            try { File.Delete(Exe + ".old"); } catch { }
        }

        /// <summary>manual：用户点了“检查更新”，结果和失败都显示在状态栏；启动时的检查只在有新版本时出声。</summary>
        public static async void CheckAsync(MainForm owner, bool manual) {
            try {
                string latest;
                using (var wc = new WebClient()) latest = (await wc.DownloadStringTaskAsync(Base + "version.txt")).Trim();
                // Version compares numerically part by part, so 1.10 is newer than 1.9; text that
                // does not parse throws and lands in the catch.
                if (new Version(latest) <= new Version(AppInfo.Version)) {
                    if (manual) owner.SetStatus("已是最新版本 " + AppInfo.Version, Color.FromArgb(31, 154, 62));
                    return;
                }
                if (MessageBox.Show(owner, "发现新版本 " + latest + "（当前 " + AppInfo.Version + "），现在更新吗？", "检查更新",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                owner.SetStatus("正在下载新版本 " + latest + "……", Color.DimGray);
                string fresh = Exe + ".new";
                using (var wc = new WebClient()) await wc.DownloadFileTaskAsync(Base + "HistoryQuiz.exe", fresh);
                // 运行中的程序先挪开，新程序放到原处再启动
                File.Delete(Exe + ".old");
                // Windows allows renaming a running executable but not overwriting it, which is
                // why the old file is moved aside before the new one takes its name.
                File.Move(Exe, Exe + ".old");
                File.Move(fresh, Exe);
                Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = false });
                owner.Close();
            } catch (Exception ex) {
                if (manual) owner.SetStatus("检查更新失败：" + ex.Message, Color.FromArgb(210, 48, 48));
            }
        }
    }
}
