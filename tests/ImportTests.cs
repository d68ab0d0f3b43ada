/*
 * Tests bank import end to end. It hand-builds a minimal xlsx package and CSV/TSV files in UTF-8
 * with BOM and code page 936, all in a per-instance temp folder, and reads them back with
 * Importer.Read. It then checks Bank.Validate's error messages and saving, loading and resetting
 * the bank. Ui.Isolate runs first so the bank is stored under a temporary config folder.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace HistoryQuiz.Tests
{
    public class ImportTests
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test writes into its own random folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ImportTests()
        {
            // This forces Ui's static constructor to run before any Bank call.
            Ui.Isolate();
            Directory.CreateDirectory(dir);
        }

        private static List<string[]> Rows(int n)
        {
            // i = 2 gives {"1842年", "事件C"}.
            return Enumerable.Range(0, n).Select(i => new[] { (1840 + i) + "年", "事件" + (char)('A' + i) }).ToList();
        }

        private static void Entry(ZipArchive zip, string name, string xml)
        {
            using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(xml);
        }

        private string WriteXlsx()
        {
            const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            // 表头：事件在 B 列、时间在 D 列；第 8 行空着；事件用共享字符串，时间用内联字符串和数值
            StringBuilder sheet = new StringBuilder("<worksheet " + ns + "><sheetData>")
                .Append("<row r=\"1\"><c r=\"B1\" t=\"s\"><v>0</v></c><c r=\"D1\" t=\"inlineStr\"><is><t>时间</t></is></c></row>");
            StringBuilder shared = new StringBuilder("<sst " + ns + "><si><t>事件</t></si>");
            for (int i = 0; i < 12; i++)
            {
                // Items 0–5 go to rows 2–7 and items 6–11 to rows 9–14, which skips row 8; for
                // example, i = 6 lands in row 9.
                int r = i < 6 ? i + 2 : i + 3;
                // Each string is split over two runs and carries a phonetic run, so the reader
                // must join the runs and drop the phonetic text to yield "事件0" and so on.
                shared.Append("<si><r><t>事件</t></r><r><t>" + i + "</t></r><rPh><t>じけん</t></rPh></si>");
                // Item 0's time is the numeric cell 1840; the others are inline strings such as
                // "1841年".
                string time = i == 0 ? "<c r=\"D2\"><v>1840</v></c>" : "<c r=\"D" + r + "\" t=\"inlineStr\"><is><t>" + (1840 + i) + "年</t></is></c>";
                // The shared index is i + 1 because index 0 holds the header text.
                sheet.Append("<row r=\"" + r + "\"><c r=\"B" + r + "\" t=\"s\"><v>" + (i + 1) + "</v></c>" + time + "</row>");
            }
            string path = Path.Combine(dir, "近代史.xlsx");
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Entry(zip, "xl/workbook.xml", "<workbook " + ns + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                    "<sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                // rId2 is listed before rId1, so picking the sheet by its position in this list
                // would land on the shared strings.
                Entry(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId2\" Target=\"sharedStrings.xml\"/><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                Entry(zip, "xl/sharedStrings.xml", shared.Append("</sst>").ToString());
                Entry(zip, "xl/worksheets/sheet1.xml", sheet.Append("</sheetData></worksheet>").ToString());
            }
            return path;
        }

        [Fact]
        public void ImportXlsxSaveAndLoad()
        {
            List<string[]> rows = Importer.Read(WriteXlsx());
            // 14 rows come back because the highest row number is 14. Row 8 becomes the empty
            // array at index 7, and the unused columns A and C become empty strings.
            Assert.Equal(14, rows.Count);
            Assert.Equal(new[] { "", "事件0", "", "1840" }, rows[1]);
            Assert.Empty(rows[7]);

            List<string> errors = new List<string>();
            // Validate must pull the event and time out of four-column rows and skip the header
            // and the empty row.
            List<QItem> items = Bank.Validate(rows, errors);
            Assert.Empty(errors);
            Assert.Equal(12, items.Count);
            Assert.Equal("1851年", items[11].Time);
            Assert.Equal("事件11", items[11].Event);

            Bank.Save(items, "近代史");
            string source;
            Assert.Equal(12, Bank.Load(out source).Count);
            Assert.Equal("近代史", source);

            // 恢复示例题库
            Bank.Reset();
            Assert.Equal(90, Bank.Load(out source).Count);
            Assert.Equal("示例题库", source);
        }

        [Fact]
        public void TextFilesInUtf8GbkAndTabs()
        {
            // The quoted field holds a comma, doubled quotes and a bare newline, and all of them
            // must survive parsing.
            string csv = "时间,事件\r\n1840年,\"鸦片战争爆发,\"\"南京\"\"\"\r\n1895年,\"两行\n事件\"\r\n";
            string utf8 = Path.Combine(dir, "a.csv"), gbk = Path.Combine(dir, "b.csv"), tsv = Path.Combine(dir, "c.txt");
            File.WriteAllText(utf8, csv, new UTF8Encoding(true));
            File.WriteAllBytes(gbk, Encoding.GetEncoding(936).GetBytes(csv));
            // Only the three separating commas become tabs; the comma inside the quoted event
            // stays.
            File.WriteAllText(tsv, csv.Replace(",\"鸦", "\t\"鸦").Replace("时间,", "时间\t").Replace("1895年,", "1895年\t"));

            string[][] expected =
            {
                new[] { "时间", "事件" }, new[] { "1840年", "鸦片战争爆发,\"南京\"" }, new[] { "1895年", "两行\n事件" },
            };
            Assert.Equal(expected, Importer.Read(utf8));
            Assert.Equal(expected, Importer.Read(gbk));
            Assert.Equal(expected, Importer.Read(tsv));
        }

        [Fact]
        public void FileThatIsNoZipThrowsInvalidData()
        {
            string path = Path.Combine(dir, "text.xlsx");
            // Text saved under an xlsx name must fail as invalid data rather than be read as CSV.
            File.WriteAllText(path, "时间,事件\n1840年,鸦片战争爆发\n");
            Assert.Throws<InvalidDataException>(() => Importer.Read(path));
        }

        [Fact]
        public void ValidateRules()
        {
            List<string> errors = new List<string>();

            // 没有表头、两列放反
            Bank.Validate(Rows(12).Select(r => new[] { r[1], "1840" }).ToList(), errors);
            Assert.Contains("两列的顺序似乎反了", errors.Single());

            // 空时间沿用上一行的时间；第一行就缺时间则报错
            errors.Clear();
            List<string[]> rows = Rows(12);
            rows[3][0] = "";
            List<QItem> items = Bank.Validate(rows, errors);
            Assert.Empty(errors);
            Assert.Equal("1842年", items[3].Time);
            rows[0][0] = "";
            Bank.Validate(rows, errors);
            Assert.Equal("第 1 行：缺少时间", errors.Single());

            // 重复事件
            errors.Clear();
            rows = Rows(12);
            // The trailing full stop is ignored when looking for duplicates, so this row matches
            // row 3.
            rows[5][1] = "事件C。";
            Bank.Validate(rows, errors);
            Assert.Equal("第 6 行：事件“事件C”与第 3 行重复", errors.Single());

            // 少于 10 条
            errors.Clear();
            Bank.Validate(Rows(9), errors);
            Assert.Equal("有效数据只有 9 条，至少需要 10 条才能出一轮题", errors.Single());

            // 最多列出 12 处问题
            errors.Clear();
            rows = Rows(15);
            rows.ForEach(r => r[1] = "");
            Bank.Validate(rows, errors);
            // Twelve problems are listed, and the thirteenth line counts the remaining three.
            Assert.Equal(13, errors.Count);
            Assert.Equal("……另外还有 3 处问题", errors[12]);
        }
    }
}
