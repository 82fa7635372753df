/*
 * Runs the built program end to end in a fresh folder per test and inspects the .xls workbooks it
 * writes, using NPOI. Each test calls CopyProgram, prepares its inputs there (source workbooks
 * from WriteXls, a hand-built template, or nothing), then calls Run, and finally checks the result
 * through Read and Text. No state is shared between tests, because each copy lives in its own
 * Guid-named folder. Inputs must exist before Run, since the program reads them while it runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

// Each test copies the built program (src/bin/Debug/net48) to a temp folder, writes its own
// setdb.ini and input there, and runs it under Mono as the README's start command does.
public class ProgramTests
{
    /// <summary>
    /// Climbs four levels from the test output folder and enters the program's build output;
    /// GetFullPath resolves the ".." parts so that GetRelativePath gets a plain base.
    /// </summary>
    private static readonly string Built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48"));

    private static string CopyProgram()
    {
        // The "N" format gives 32 hex digits with no dashes, so repeated or parallel runs never
        // share a folder; nothing here deletes it afterwards.
        string dir = Path.Combine(Path.GetTempPath(), "DataToExcel-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories))
        {
            // Rebuilds each file's subfolder path under the copy, so nested folders such as 导出格式,
            // which the fixed-count test writes into, exist in the copy too.
            string target = Path.Combine(dir, Path.GetRelativePath(Built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return dir;
    }

    private static void Run(string dir, params string[] setdb)
    {
        // With no lines given, no setdb.ini is written, so the copied build's own files decide the
        // run.
        if (setdb.Length > 0)
        {
            File.WriteAllLines(Path.Combine(dir, "setdb.ini"), setdb);
        }
        // The -a flag lets xvfb-run choose a free virtual X display, so the program runs without a
        // real screen.
        var start = new ProcessStartInfo("xvfb-run", "-a mono DataToExcel.exe") { WorkingDirectory = dir };
        start.Environment["LANG"] = "C.UTF-8";
        start.Environment["MONO_IOMAP"] = "all";
        using Process process = Process.Start(start);
        // The limit is 120000 ms, which is two minutes. Kill(true) ends the whole process tree,
        // including mono under xvfb-run, before the test fails.
        if (!process.WaitForExit(120000))
        {
            process.Kill(true);
            Assert.Fail("the program did not end");
        }
    }

    /// <summary>
    /// HSSFWorkbook reads only the older .xls format; the returned workbook is used after the
    /// stream is disposed.
    /// </summary>
    private static HSSFWorkbook Read(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return new HSSFWorkbook(stream);
    }

    /// <summary>
    /// Builds a three-row source: a short cell in row 0, the test text in column 1 of row 1 (whose
    /// width is set), and a last row, plus the print settings the merge must keep.
    /// </summary>
    private static void WriteXls(string path, bool landscape, short paperSize, int width, string text)
    {
        var workbook = new HSSFWorkbook();
        ISheet sheet = workbook.CreateSheet("S");
        sheet.PrintSetup.Landscape = landscape;
        sheet.PrintSetup.PaperSize = paperSize;
        sheet.SetMargin(MarginType.LeftMargin, 1.25);
        sheet.SetColumnWidth(1, width);
        sheet.CreateRow(0).CreateCell(0).SetCellValue("短");
        sheet.CreateRow(1).CreateCell(1).SetCellValue(text);
        sheet.CreateRow(2).CreateCell(0).SetCellValue("末行");
        using FileStream stream = File.Create(path);
        workbook.Write(stream);
    }

    /// <summary>
    /// The ?. turns a missing cell into null, but a missing row still throws when GetCell is called
    /// on it.
    /// </summary>
    private static string Text(ISheet sheet, int row, int col) => sheet.GetRow(row).GetCell(col)?.ToString();

    [Fact]
    public void MergeJob_CopiesFirstSheetOfEachXlsWithPrintSetupWidthsAndHeights()
    {
        string dir = CopyProgram();
        string source = Directory.CreateDirectory(Path.Combine(dir, "来源")).FullName;
        // 25 copies of 长 take 3 UTF-8 bytes each, so 75 bytes start two 60-byte blocks and give 36
        // points.
        WriteXls(Path.Combine(source, "A费用.xls"), true, 9, 3000, new string('长', 25));
        // 130 single-byte characters start three blocks and give 54 points.
        WriteXls(Path.Combine(source, "B汇总.xls"), false, 8, 5000, new string('x', 130));
        var xlsx = new XSSFWorkbook();
        xlsx.CreateSheet("X");
        // The .xlsx and .txt files are decoys: only the two .xls files may become sheets.
        using (FileStream stream = File.Create(Path.Combine(source, "C新格式.xlsx"))) xlsx.Write(stream);
        File.WriteAllText(Path.Combine(source, "说明.txt"), "not a workbook");
        string output = Path.Combine(dir, "合并.xls");

        Run(dir, "输出=" + output, "来源=" + source);

        HSSFWorkbook merged = Read(output);
        // Sorting the names keeps sheet order out of the check.
        Assert.Equal(new[] { "A费用", "B汇总" }, Enumerable.Range(0, merged.NumberOfSheets).Select(i => merged.GetSheetName(i)).OrderBy(n => n));
        ISheet a = merged.GetSheet("A费用"), b = merged.GetSheet("B汇总");
        Assert.True(a.PrintSetup.Landscape);
        Assert.False(b.PrintSetup.Landscape);
        Assert.Equal(new short[] { 9, 8 }, new[] { a.PrintSetup.PaperSize, b.PrintSetup.PaperSize });
        Assert.Equal(1.25, a.GetMargin(MarginType.LeftMargin));
        Assert.Equal(new[] { 3000.0, 5000.0 }, new[] { a.GetColumnWidth(1), b.GetColumnWidth(1) });
        // 18 points per started 60 UTF-8 bytes of the widest cell: 3, 75 and 130 bytes; the last row is not visited.
        Assert.Equal(18f, a.GetRow(0).HeightInPoints);
        Assert.Equal(36f, a.GetRow(1).HeightInPoints);
        Assert.Equal(54f, b.GetRow(1).HeightInPoints);
        // The last row keeps its own height, not 18, because it is skipped.
        Assert.NotEqual(18f, a.GetRow(2).HeightInPoints);
    }

    [Fact]
    public void MergeJob_BlankSettingsReadDefaultFolderAndWriteMillisecondName()
    {
        string dir = CopyProgram();
        string source = Directory.CreateDirectory(Path.Combine(dir, "导出报表")).FullName;
        WriteXls(Path.Combine(source, "A费用.xls"), true, 9, 3000, "x");

        // The empty 输出 value and the missing 来源 line make the program fall back to the 导出报表 folder
        // and a generated name.
        Run(dir, "输出=");

        string output = Assert.Single(Directory.GetFiles(dir, "*导出excel.xls"));
        // The \d{1,3} part allows any count from 0 to 999 before 导出excel.xls.
        Assert.Matches(@"^\d{1,3}导出excel\.xls$", Path.GetFileName(output));
        Assert.Equal("A费用", Read(output).GetSheetName(0));
    }

    [Fact]
    public void ReportJob_FillsShippedTemplateFromDatabase()
    {
        string dir = CopyProgram();

        Run(dir);

        HSSFWorkbook report = Read(Path.Combine(dir, "费用报表.xls"));
        Assert.Equal(1, report.NumberOfSheets);
        ISheet sheet = report.GetSheet("费用明细表");
        Assert.Equal(new[] { "工程费用明细表", "表3-A.1", "第1页" }, new[] { Text(sheet, 1, 0), Text(sheet, 1, 4), Text(sheet, 1, 5) });
        // The extra key fills its placeholder; leftovers are cleared, keeping the text outside "(…)".
        Assert.Equal(new[] { "编制单位:第一工程公司", "编制人:", "金额(元)" }, new[] { Text(sheet, 2, 0), Text(sheet, 2, 3), Text(sheet, 2, 5) });
        // Project P001 only, in the marker row down; the rate 2.5 replaces 汇率 in the query.
        Assert.Equal(new[] { "土方开挖", "混凝土浇筑", "钢筋制作" }, new[] { 4, 5, 6 }.Select(r => Text(sheet, r, 1)));
        Assert.Equal(new[] { 25.0, 750.0, 10500.0 }, new[] { 4, 5, 6 }.Select(r => sheet.GetRow(r).GetCell(4).NumericCellValue));
        // Numeric text becomes a number, other text stays; 0 and empty values are left blank.
        Assert.Equal(CellType.Numeric, sheet.GetRow(4).GetCell(2).CellType);
        Assert.Equal(1001.0, sheet.GetRow(4).GetCell(2).NumericCellValue);
        Assert.Equal("G-3", Text(sheet, 6, 2));
        Assert.Equal("", Text(sheet, 5, 3));
        Assert.Equal("", Text(sheet, 5, 5));
        // The labels row under the marker becomes the closing row after the data.
        Assert.Equal(new[] { "合计", "以上含汇率" }, new[] { Text(sheet, 7, 0), Text(sheet, 7, 5) });
        // LastRowNum is zero-based, so 7 means no row follows the closing row.
        Assert.Equal(7, sheet.LastRowNum);
    }

    [Fact]
    public void ReportJob_FixedCountPutsLaterRowsIntoSecondColumnSet()
    {
        string dir = CopyProgram();
        var workbook = new HSSFWorkbook();
        ISheet template = workbook.CreateSheet("S");
        IRow query = template.CreateRow(0);
        query.CreateCell(0).SetCellValue("select 名称,数量 from 费用明细");
        // This count of 2 caps each column set at two rows. Query results go into the first
        // &名称/&数量 pair, and the third result starts the second pair back at the marker row.
        query.CreateCell(1).SetCellValue(2);
        IRow header = template.CreateRow(1);
        header.CreateCell(0).SetCellValue("名称");
        // A formula and a boolean cell are passed over by the placeholder search, and row 2 is left blank.
        header.CreateCell(1).SetCellFormula("1+1");
        header.CreateCell(2).SetCellValue(true);
        IRow marker = template.CreateRow(3);
        string[] fields = { "&名称", "&数量", "&名称", "&数量" };
        for (int i = 0; i < fields.Length; i++) marker.CreateCell(i).SetCellValue(fields[i]);
        template.CreateRow(4).CreateCell(0).SetCellValue("合计");
        // The 导出格式 folder comes from the copied build.
        using (FileStream stream = File.Create(Path.Combine(dir, "导出格式", "两栏.xls"))) workbook.Write(stream);

        Run(dir, "路径=Data Source=report.db", "导出路径=两栏报表.xls", "报表列表=两栏.xls", "项目编号=P001");

        ISheet sheet = Read(Path.Combine(dir, "两栏报表.xls")).GetSheet("两栏");
        // Rows 1 and 2 fill columns 0–1 down rows 3–4, and row 3 fills columns 2–3 of row 3. The
        // empty quantity in row 4 follows the blank-on-empty rule.
        Assert.Equal(new[] { "土方开挖", "120.5", "钢筋制作", "8" }, Enumerable.Range(0, 4).Select(c => Text(sheet, 3, c)));
        Assert.Equal(new[] { "混凝土浇筑", "", "", "" }, Enumerable.Range(0, 4).Select(c => Text(sheet, 4, c)));
        Assert.Equal("合计", Text(sheet, 5, 0));
    }

    [Fact]
    public void ReportJob_WithoutReportListWritesNoWorkbookAndLogsTheException()
    {
        string dir = CopyProgram();

        // No 报表列表 line is given, so the run is expected to leave no workbook and to write the
        // exception to log.txt.
        Run(dir, "路径=Data Source=report.db", "导出路径=无表.xls", "项目编号=P001");

        Assert.False(File.Exists(Path.Combine(dir, "无表.xls")));
        Assert.Contains("NullReferenceException", File.ReadAllText(Path.Combine(dir, "log.txt")));
    }
}
