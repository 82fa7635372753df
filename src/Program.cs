/*
 * Builds one .xls workbook in one of two modes, chosen by the number of lines in setdb.ini beside
 * the executable. With one or two lines, the first worksheet of each .xls file in a source folder
 * is copied as its own sheet into a new workbook, and its row heights are recomputed from cell
 * text. With any other line count, the lines are key=value settings. Each listed template in the
 * 导出格式 folder carries a SQL query in its first cell, which Main runs over OleDb; the rows are
 * written at the template's "&" markers, "[#...#]" placeholders are filled through Replace and
 * leftovers are stripped through FindClear. The finished workbook is written to disk and passed to
 * Process.Start, and an exception is either shown under a debugger or written to log.txt.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using NPOI.HSSF.UserModel;
using System.IO;
using NPOI.SS.UserModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DataToExcel
{
    /// <summary>
    /// Console entry point that holds the whole export in Main, plus static helpers that scan an
    /// HSSF sheet up to row and column index 100 to locate markers and rewrite placeholder text.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Win32 imports used only by Main, to hide the console window right after start.
        /// </summary>
        [DllImport("user32.dll",SetLastError =true)]
        private static extern bool ShowWindow(IntPtr hWnd, uint nCmdShow);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        
        private static void Main(string[] args)
        {
            // The title is set first so that FindWindow can locate this console by the class
            // "ConsoleWindowClass" and the exact title "excel". A zero handle means no match, and
            // the window then simply stays visible.
            Console.Title = "excel";
            IntPtr consoleWindow = FindWindow("ConsoleWindowClass", "excel");
            if (consoleWindow != IntPtr.Zero)
            {
                // An nCmdShow of 0 is SW_HIDE, so the run continues without a visible console
                // while the MessageBox calls below still appear.
                ShowWindow(consoleWindow, 0U);
            }
            // Declared before the try so the catch can reuse fileStream for the log and the
            // finally can reach the connection; only the connection is closed there.
            HSSFWorkbook sourceWorkbook = null;
            OleDbConnection oleDbConnection = null;
            FileStream fileStream = null;
            
            
            try
            {

                // setdb.ini must sit in the executable's folder. Without it a message box is shown
                // and Main returns from inside the try, so Application.Exit at the end is not
                // reached.
                string settingsPath = Application.StartupPath + "\\setdb.ini";
                if (!File.Exists(settingsPath))
                {
                    MessageBox.Show("没有找到配置文件，请检查！");
                    return;
                }
                else
                {
                    // Read with Encoding.Default, so the file must be saved in that encoding for
                    // the Chinese keys compared below to match.
                    string[] settingLines = File.ReadAllLines(settingsPath, Encoding.Default);
                    string connectionString;
                    string exportPath;
                    // The line count alone picks the mode. One or two lines run the merge of
                    // existing .xls files, while zero lines or three or more run the database
                    // template export in the else branch.
                    if (settingLines.Length == 1 || settingLines.Length == 2)
                    {
                        string[] outputSetting = null;
                        string[] folderSetting = null;
                        if (settingLines.Length == 1)
                        {
                            // Only index 1 is read later, which is the text between the first and
                            // second "=", so an output path containing "=" is cut at that sign.
                            // With a single line there is no folder setting and the default folder
                            // is used.
                            outputSetting = settingLines[0].Split(new char[]
                            {
                                '='
                            });
                        }
                        if (settingLines.Length == 2)
                        {
                            outputSetting = settingLines[0].Split(new char[]
                            {
                                '='
                            });
                            folderSetting = settingLines[1].Split(new char[]
                            {
                                '='
                            });
                        }
                        // The default source is the 导出报表 subfolder of the startup path. A
                        // non-blank second-line value replaces it, and a second line without "="
                        // throws on folderSetting[1].
                        string sourceFolder = Application.StartupPath + "\\导出报表";
                        if (folderSetting != null && folderSetting[1].Trim() != "")
                        {
                            sourceFolder = folderSetting[1];
                        }
                        // Only files are listed, not subfolders, and the order returned here
                        // becomes the sheet order of the merged workbook. A missing folder throws
                        // into the catch and is logged.
                        string[] files = Directory.GetFiles(sourceFolder);
                        HSSFWorkbook mergedWorkbook = new HSSFWorkbook();
                        for (int i = 0; i < files.Length; i++)
                        {
                            string sourceFile = files[i];
                            // Every file is opened for reading, including the ones the next test
                            // skips, and the same stream is closed after the test whatever the
                            // file type.
                            fileStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read);
                            // A file is taken only when ".xlsx" does not occur and ".xls" occurs
                            // after position 0, with IndexOf searching the whole path. So "a.xlsx"
                            // is skipped and "b.xls" is merged. The test is case-sensitive, so
                            // "C.XLS" is skipped as well.
                            if (sourceFile.IndexOf(".xlsx") <= 0 && sourceFile.IndexOf(".xls") > 0)
                            {
                                // The sheet name is the file name without its last extension; for
                                // example "...\\月报.xls" gives "月报".
                                int separatorIndex = sourceFile.LastIndexOf(Path.DirectorySeparatorChar);
                                string sheetName = sourceFile.Substring(separatorIndex + 1, sourceFile.Length - separatorIndex - 1);
                                int dotIndex = sheetName.LastIndexOf('.');
                                sheetName = sheetName.Substring(0, dotIndex);
                                // Only the first worksheet of each source file is used.
                                sourceWorkbook = new HSSFWorkbook(fileStream);
                                HSSFSheet sourceSheet = sourceWorkbook.GetSheetAt(0) as HSSFSheet;
                                // A second, separately loaded copy of the same file supplies the
                                // orientation, scale, paper size and four margins. These values
                                // are written onto the sheet that is later copied.
                                FileStream copyStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read);
                                HSSFWorkbook copyWorkbook = new HSSFWorkbook(copyStream);
                                HSSFSheet copySheet = copyWorkbook.GetSheetAt(0) as HSSFSheet;
                                sourceSheet.PrintSetup.Landscape = copySheet.PrintSetup.Landscape;
                                sourceSheet.PrintSetup.Scale = copySheet.PrintSetup.Scale;
                                sourceSheet.PrintSetup.PaperSize = copySheet.PrintSetup.PaperSize;
                                sourceSheet.SetMargin(MarginType.TopMargin, copySheet.GetMargin(MarginType.TopMargin));
                                sourceSheet.SetMargin(MarginType.BottomMargin, copySheet.GetMargin(MarginType.BottomMargin));
                                sourceSheet.SetMargin(MarginType.LeftMargin, copySheet.GetMargin(MarginType.LeftMargin));
                                sourceSheet.SetMargin(MarginType.RightMargin, copySheet.GetMargin(MarginType.RightMargin));
                                // Widths are transferred only for columns 0 to 49.
                                for (int j = 0; j < 50; j++)
                                {
                                    sourceSheet.SetColumnWidth(j, copySheet.GetColumnWidth(j));
                                }
                                // Existing rows are resized while k is below LastRowNum, and
                                // missing rows are skipped. Each height comes from the longest
                                // UTF-8 byte length of any non-merged cell text in columns 0 to
                                // 49.
                                for (int k = 0; k < sourceSheet.LastRowNum; k++)
                                {
                                    IRow row = sourceSheet.GetRow(k);
                                    if (row != null)
                                    {
                                        int maxByteCount = 0;
                                        for (int l = 0; l < 50; l++)
                                        {
                                            ICell cell = row.GetCell(l);
                                            if (cell != null && !cell.IsMergedCell)
                                            {
                                                // UTF-8 length serves as the width measure, so a
                                                // Chinese character counts as three bytes and an
                                                // ASCII character as one; twenty Chinese characters
                                                // give 60.
                                                int byteCount = Encoding.UTF8.GetBytes(cell.ToString()).Length;
                                                if (byteCount > maxByteCount)
                                                {
                                                    maxByteCount = byteCount;
                                                }
                                            }
                                        }
                                        if (maxByteCount != 0)
                                        {
                                            // Integer division makes the height grow by 18 points
                                            // for each 60 bytes, plus one step. For example, 25
                                            // bytes gives (25+60)/60 = 1, so 18 points; 60 bytes
                                            // gives 2, so 36; 130 bytes gives 3, so 54. Setting
                                            // ZeroHeight to false also unhides the row.
                                            row.HeightInPoints = 18 * ((maxByteCount + 60) / 60);
                                            row.ZeroHeight = false;
                                        }
                                        else
                                        {
                                            // Rows whose cells in the first 50 columns are all
                                            // empty, merged or absent get the base 18 points and
                                            // are unhidden too.
                                            row.HeightInPoints = 18f;
                                            row.ZeroHeight = false;
                                        }
                                    }
                                }
                                
                                // CopyTo adds the adjusted sheet to mergedWorkbook under the
                                // file-derived name.
                                sourceSheet.CopyTo(mergedWorkbook, sheetName, true, true);
                            }
                            fileStream.Close();
                        }
                        // files.Length counts every file in the folder, not only the merged ones.
                        // So an empty folder writes and opens nothing, while a folder holding only
                        // .xlsx files still writes a workbook that has no sheets.
                        if (files.Length != 0)
                        {
                            // The default name is the millisecond part of the current time (0 to
                            // 999) followed by a fixed suffix, for example "437导出excel.xls" in the
                            // startup folder. FileMode.Create below overwrites any file with the
                            // same name.
                            string outputPath = Application.StartupPath + '\\' + DateTime.Now.Millisecond.ToString() + "导出excel.xls";
                            // The first line must contain "=", otherwise outputSetting[1] throws. An
                            // empty value keeps the generated name.
                            if (outputSetting[1] != "")
                            {
                                outputPath = outputSetting[1];
                            }

                            // The stream is closed before Process.Start so the file is complete on
                            // disk when it is opened.
                            fileStream = new FileStream(outputPath, FileMode.Create);
                            mergedWorkbook.Write(fileStream);
                            fileStream.Close();
                            Process.Start(outputPath);
                        }
                    }
                    else
                    {
                        // Template mode. connectionString, exportPath and reportList come from
                        // their own keys. reportTitle, tableNumber and tableName are declared
                        // here, outside the report loop, so they carry over to the next report
                        // whenever they are not reassigned.
                        connectionString = string.Empty;
                        exportPath = string.Empty;
                        string[] reportList = null;
                        Dictionary<string, string> dicSetValue = new Dictionary<string, string>();
                        string reportTitle = string.Empty;
                        string tableNumber = string.Empty;
                        string tableName = string.Empty;
                        // Each line is key=value. "路径" keeps everything after the first "="
                        // because the connection string itself contains "=" signs. The other keys
                        // keep only the text between the first and second "=". A line with no "="
                        // throws on keyValue[1], and a repeated unknown key throws in Add.
                        foreach (string line in settingLines)
                        {
                            string[] keyValue = line.Split(new char[]
                            {
                                '='
                            });
                            string key = keyValue[0];
                            // Split never yields null entries, so this test always passes and
                            // every line goes through the key chain.
                            if (key != null)
                            {
                                if (key != "路径")
                                {
                                    if (key != "导出路径")
                                    {
                                        if (key != "报表列表")
                                        {
                                            if (key == "报表标题")
                                            {
                                                // The "报表标题" line is split on ";" here, and the
                                                // continue keeps it out of dicSetValue. The title
                                                // actually used comes from the bgset query below.
                                                string[] titles = keyValue[1].Split(new char[]
                                                {
                                                    ';'
                                                });
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            // Template file names are separated by ";" and
                                            // processed in this order, which becomes the sheet
                                            // order of the output; for example "a.xls;b.xls"
                                            // builds two sheets.
                                            reportList = keyValue[1].Split(new char[]
                                            {
                                                ';'
                                            });
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // The output path is the text between the first and second
                                        // "="; an empty value keeps the generated name further
                                        // down.
                                        exportPath = keyValue[1];
                                        continue;
                                    }
                                }
                                else
                                {
                                    int equalsIndex = line.IndexOf('=');
                                    connectionString = line.Substring(equalsIndex + 1, line.Length - equalsIndex - 1);
                                    continue;
                                }
                            }
                            // Every other key lands here and is later used to fill a "[#key#]"
                            // placeholder. "项目编号" must be present, because the xtbl lookups read
                            // it without a check.
                            dicSetValue.Add(keyValue[0], keyValue[1]);
                        }
                        DataSet ds = null;
                        // The single connection is opened once and shared by every query of every
                        // report; the finally closes it even after an exception.
                        oleDbConnection = new OleDbConnection(connectionString);
                        oleDbConnection.Open();
                        OleDbDataAdapter oleDbDataAdapter = null;
                        string sql = "";
                        DataTable dataTable = null;
                        string fixedRowCount = string.Empty;
                        HSSFWorkbook newWorkbook = new HSSFWorkbook();
                        // This call throws when the 导出格式 folder does not exist, which ends the run
                        // in the catch before any template is read.
                        Directory.GetFiles(Application.StartupPath + "\\导出格式");
                        // Without a "报表列表" line, reportList stays null and this throws. The
                        // exception is logged by the catch below.
                        for (int k = 0; k < reportList.Length; k++)
                        {
                            // Each list entry is a file name inside 导出格式. A trailing ";" leaves an
                            // empty entry whose path is the folder itself, and opening that
                            // throws.
                            string templatePath = Application.StartupPath + "\\导出格式\\" + reportList[k];
                            string titleSql = "select 报表标题,表格编号 from bgset where 数据表=";
                            dataTable = new DataTable();
                            ds = new DataSet();
                            fileStream = new FileStream(templatePath, FileMode.Open, FileAccess.Read);
                            sourceWorkbook = new HSSFWorkbook(fileStream);
                            HSSFSheet templateSheet = sourceWorkbook.GetSheetAt(0) as HSSFSheet;
                            fixedRowCount = "";
                            // Row 0 of each template is a control row: column A holds the SQL
                            // query and column B optionally holds a fixed row count. A template
                            // whose first row or first cell is missing throws here.
                            IRow queryRow = templateSheet.GetRow(0);
                            sql = queryRow.GetCell(0).StringCellValue;
                            // An empty query skips all the work for this template, so the template
                            // adds no sheet to the output.
                            if (sql != "")
                            {
                                string[] words = sql.Split(new char[]
                                {
                                    ' '
                                });
                                // The table name is the word after the first "from". The text is
                                // split on single spaces, so a "from" followed by two spaces
                                // yields an empty name. If no "from" is found, tableName keeps the
                                // name from the previous template because it is declared outside
                                // the loop. A "from" as the last word throws.
                                for (int l = 0; l < words.Length; l++)
                                {
                                    if (words[l].ToLower() == "from")
                                    {
                                        tableName = words[l + 1];
                                        break;
                                    }
                                }
                                if (tableName != "")
                                {
                                    // OleDb binds parameters by position, so the single "?"
                                    // receives tableName whatever name the parameter is given. The
                                    // first matching bgset row gives the title and table number,
                                    // and no matching row clears both.
                                    titleSql = titleSql + "?";
                                    oleDbDataAdapter = new OleDbDataAdapter(titleSql, oleDbConnection);
                                    oleDbDataAdapter.SelectCommand.Parameters.AddWithValue("@tableName", tableName);
                                    oleDbDataAdapter.Fill(ds);
                                    if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                                    {
                                        reportTitle = ds.Tables[0].Rows[0]["报表标题"].ToString();
                                        tableNumber = ds.Tables[0].Rows[0]["表格编号"].ToString();
                                    }
                                    else
                                    {
                                        reportTitle = "";
                                        tableNumber = "";
                                    }
                                    // A fresh DataSet for each query keeps Tables[0] holding only
                                    // the latest result.
                                    ds = new DataSet();
                                }
                                string exchangeRate = string.Empty;
                                // Two xtbl lookups are keyed by the trimmed 项目编号 setting, and a
                                // missing 项目编号 key throws KeyNotFoundException here. The value
                                // with 编号=21 becomes exchangeRate, which defaults to "1" when no
                                // row is found.
                                string cmdText = "select 值 from  xtbl where 项目编号=? and 变量='T' and 编号=21";
                                oleDbDataAdapter = new OleDbDataAdapter(cmdText, oleDbConnection);
                                oleDbDataAdapter.SelectCommand.Parameters.AddWithValue("@projectNo", dicSetValue["项目编号"].Trim());
                                oleDbDataAdapter.Fill(ds);
                                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                                {
                                    exchangeRate = ds.Tables[0].Rows[0]["值"].ToString();
                                }
                                else
                                {
                                    exchangeRate = "1";
                                }
                                ds = new DataSet();
                                // The value with 编号=29 is prefixed to the table number when it
                                // exists and is neither "0" nor empty; for example "B" and "07"
                                // give "B-07".
                                string cmdText2 = "select 值 from  xtbl where 项目编号=? and 变量='T' and 编号=29";
                                oleDbDataAdapter = new OleDbDataAdapter(cmdText2, oleDbConnection);
                                oleDbDataAdapter.SelectCommand.Parameters.AddWithValue("@projectNo", dicSetValue["项目编号"].Trim());
                                oleDbDataAdapter.Fill(ds);
                                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 && ds.Tables[0].Rows[0]["值"].ToString() != "0" && ds.Tables[0].Rows[0]["值"].ToString() != "")
                                {
                                    tableNumber = ds.Tables[0].Rows[0]["值"].ToString() + "-" + tableNumber;
                                }
                                ds = new DataSet();
                                // Column B of the control row sets fixedRowCount. A numeric 20
                                // becomes "20", a text "20" stays "20", and a value such as 20.5
                                // later fails int.Parse. Without the cell it stays empty, which
                                // means the sheet grows with the data.
                                if (queryRow.GetCell(1) != null)
                                {
                                    if (queryRow.GetCell(1).CellType == CellType.Numeric)
                                    {
                                        fixedRowCount = queryRow.GetCell(1).NumericCellValue.ToString();
                                    }
                                    else
                                    {
                                        fixedRowCount = queryRow.GetCell(1).StringCellValue;
                                    }
                                }
                                // The control row is removed before the marker search and the
                                // output, so the SQL never reaches the result. Other rows keep
                                // their indexes.
                                templateSheet.RemoveRow(queryRow);
                                if (dicSetValue.ContainsKey("项目编号") && dicSetValue["项目编号"].Trim() != "")
                                {
                                    // Every occurrence of the table name is replaced by itself
                                    // plus a 项目编号 filter, using the untrimmed setting value. For
                                    // "select a from 清单 order by a" and 项目编号 "P1", the query
                                    // becomes "select a from   清单 where 项目编号='P1' order by a".
                                    sql = sql.Replace(tableName.Trim(), "  " + tableName + " where 项目编号='" + dicSetValue["项目编号"] + "'");
                                }
                                if (exchangeRate != "")
                                {
                                    // Every "汇率" in the query text becomes the exchangeRate text;
                                    // for example "金额*汇率" with a rate of 6.5 becomes "金额*6.5".
                                    sql = sql.Replace("汇率", exchangeRate);
                                }
                                oleDbDataAdapter = new OleDbDataAdapter(sql, oleDbConnection);
                                oleDbDataAdapter.Fill(ds);

                                // A query that returns no table adds no sheet. A table with zero
                                // rows still produces a sheet, with the markers cleared and the
                                // labels left in place.
                                if (ds.Tables.Count != 0)
                                {
                                    dataTable = ds.Tables[0];


                                    Dictionary<string, List<int>> fieldColumns = new Dictionary<string, List<int>>(); 
                                    // fieldColumns maps each field written as "&name" in the
                                    // marker row to its column indexes, from left to right.
                                    // rowIndex is the index of that row, or -1 when no "&" text
                                    // exists in rows up to 100.
                                    int rowIndex = Find("&", templateSheet, ref fieldColumns);

                                    if (rowIndex == -1)
                                    {
                                        // Returning here ends the run without writing any
                                        // workbook, so reports built in earlier iterations are not
                                        // written either; the finally still closes the connection.
                                        MessageBox.Show("无法找到插入位置");
                                        return;
                                    }
                                    int markerRowIndex = rowIndex;
                                    IRow markerRow = templateSheet.GetRow(rowIndex);
                                    // The row below the marker holds labels, such as a total
                                    // caption, which are re-created after the data at
                                    // closingRowIndex, so this row must exist. labelStyleCell ends
                                    // up as the last non-empty label cell, or as marker cell 1
                                    // when there are no labels, and it styles every re-created
                                    // label.
                                    IRow labelRow = templateSheet.GetRow(rowIndex + 1);
                                    HSSFCell labelStyleCell = markerRow.GetCell(1) as HSSFCell;
                                    int overflowRowIndex = rowIndex;
                                    Dictionary<int, string> closingLabels = new Dictionary<int, string>();
                                    for (int i = labelRow.FirstCellNum; i < labelRow.LastCellNum; i++)
                                    {
                                        HSSFCell labelCell = (HSSFCell)labelRow.GetCell(i);
                                        if (labelCell != null && labelCell.StringCellValue != "")
                                        {
                                            closingLabels.Add(i, labelCell.StringCellValue);
                                            labelStyleCell = labelCell;
                                        }
                                    }
                                    // Marker texts are blanked so that no "&name" survives in the
                                    // output, while the marker row keeps its styles for the data
                                    // rows. Every cell between FirstCellNum and LastCellNum must
                                    // exist, or SetCellValue is called on null.
                                    for (int i = markerRow.FirstCellNum; i < markerRow.LastCellNum; i++)
                                    {
                                        HSSFCell markerCell = (HSSFCell)markerRow.GetCell(i);
                                        markerCell.SetCellValue("");
                                    }
                                    // The labels go right after the data block. Marker row 5 with
                                    // a fixed count of 20 gives row 25; without a fixed count and
                                    // with 7 data rows it gives row 12. Data rows created past the
                                    // marker can overwrite the template label row, which is why
                                    // the labels were saved first.
                                    int closingRowIndex = 0;
                                    if (fixedRowCount != "")
                                    {
                                        closingRowIndex = rowIndex + int.Parse(fixedRowCount);
                                    }
                                    else
                                    {
                                        closingRowIndex = rowIndex + dataTable.Rows.Count;
                                    }
                                    // rowCnt counts data rows from 1 for comparison with the fixed
                                    // count. indexNo is the running sequence number written into a
                                    // "序号" column.
                                    int rowCnt = 1;

                                    int indexNo = 0;

                                    foreach (DataRow dataRow in dataTable.Rows)
                                    {
                                        // The first fixedRowCount data rows fill new rows from the
                                        // marker row downward, in each field's first column. For
                                        // example, with 20, data rows 1 to 20 go to marker+0
                                        // through marker+19, and later rows take the path below.
                                        if (fixedRowCount != "" && int.Parse(fixedRowCount) >= rowCnt)
                                        {
                                            // CreateRow at an existing index replaces that row,
                                            // starting with the marker row itself. markerRow still
                                            // references the original row object, so its cell
                                            // styles and types stay readable for every copy.
                                            HSSFRow newRow = templateSheet.CreateRow(rowIndex) as HSSFRow;
                                            for (int i = markerRow.FirstCellNum; i < markerRow.LastCellNum; i++)
                                            {
                                                HSSFCell templateCell = (HSSFCell)markerRow.GetCell(i);
                                                HSSFCell newCell = (HSSFCell)newRow.CreateCell(i);
                                                newCell.CellStyle = templateCell.CellStyle;
                                                newCell.SetCellType(templateCell.CellType);
                                                // WrapText is set on the shared style object, so
                                                // every cell that uses the marker cell's style
                                                // wraps, not only this new cell.
                                                newCell.CellStyle.WrapText = true;
                                            }

                                            // indexNo grows once for a non-blank 材料编号 and once
                                            // more for a non-blank 定额编号. A row with both adds 2,
                                            // and a row with neither keeps the previous number.
                                            if (dataTable.Columns.Contains("材料编号") && dataRow["材料编号"].ToString().Trim() != "")
                                            {
                                                indexNo++;
                                            }
                                            if (dataTable.Columns.Contains("定额编号") && dataRow["定额编号"].ToString().Trim() != "")
                                            {
                                                indexNo++;
                                            }
                                            HSSFCell valueCell = null;
                                            foreach (DataColumn row_column in dataTable.Columns)
                                            {
                                                // Only result columns named by a marker are written;
                                                // the query's other columns are ignored.
                                                if (!fieldColumns.ContainsKey(row_column.ColumnName))
                                                {
                                                    continue;
                                                }
                                                // The first-listed column of a field serves the
                                                // fixed rows here and also every row of the growing
                                                // layout.
                                                int columnIndex = fieldColumns[row_column.ColumnName][0];
                                                if (newRow.GetCell(columnIndex) == null)
                                                {
                                                    valueCell = newRow.CreateCell(columnIndex) as HSSFCell;
                                                }
                                                else
                                                {
                                                    valueCell = newRow.GetCell(columnIndex) as HSSFCell;
                                                }
                                                string value = dataRow[row_column].ToString();
                                                // Blank values and the exact text "0" leave the
                                                // styled cell empty, while "0.00" is still written.
                                                // A DBNull value gives "" from ToString and is
                                                // skipped here too.
                                                if (value.Trim() != "" && value != "0" && valueCell != null)
                                                {
                                                    // The .NET type name of the result column, not the
                                                    // text of the value, selects how the cell is
                                                    // written.
                                                    string type = row_column.DataType.ToString();
                                                    switch (type)
                                                    {
                                                        case "System.String":
                                                            {
                                                                double numericValue;
                                                                // Text that matches isNumeric is stored as a number
                                                                // cell: "12.50" becomes 12.5, while "1,200" or ".5"
                                                                // stay text.
                                                                if (isNumeric(value,out numericValue))
                                                                {
                                                                    double doubleValue = 0.0;
                                                                    double.TryParse(value, out doubleValue);
                                                                    valueCell.SetCellValue(doubleValue);
                                                                    continue;
                                                                }
                                                                else
                                                                {
                                                                    valueCell.SetCellValue(value);
                                                                    continue;
                                                                }
                                                            }
                                                        case "System.DateTime":
                                                            {
                                                                // The value is DataRow text formatted in the current
                                                                // culture, and TryParse reads it back in that same
                                                                // culture.
                                                                DateTime now = DateTime.Now;
                                                                DateTime.TryParse(value, out now);
                                                                valueCell.SetCellValue(now);
                                                                continue;
                                                            }
                                                        case "System.Boolean":
                                                            {
                                                                bool boolValue = false;
                                                                bool.TryParse(value, out boolValue);
                                                                valueCell.SetCellValue(boolValue);
                                                                continue;
                                                            }
                                                        case "System.Int16":
                                                        case "System.Int32":
                                                        case "System.Int64":
                                                        case "System.Byte":
                                                        case "System.SByte":
                                                        case "System.UInt16":
                                                        case "System.UInt32":
                                                            {
                                                                // Integer columns are parsed as long and stored as a
                                                                // numeric cell. A "序号" column is overwritten by
                                                                // indexNo once at least one row with a 材料编号 or 定额编号
                                                                // value has been counted.
                                                                long longValue = 0;
                                                                long.TryParse(value, out longValue);
                                                                valueCell.SetCellValue(longValue);
                                                                if (row_column.ColumnName == "序号" && indexNo != 0)
                                                                {
                                                                    valueCell.SetCellValue(indexNo);
                                                                }
                                                                continue;
                                                            }
                                                        case "System.Decimal":
                                                        case "System.Double":
                                                        case "System.Single":
                                                        case "System.UInt64":
                                                            {
                                                                // Decimal, floating and UInt64 columns go through
                                                                // double, so digits beyond double precision are
                                                                // rounded.
                                                                double doubleValue = 0.0;
                                                                double.TryParse(value, out doubleValue);
                                                                valueCell.SetCellValue(doubleValue);
                                                                continue;
                                                            }
                                                        case "System.DBNull":
                                                            valueCell.SetCellValue("");
                                                            continue;
                                                    }
                                                    // Column types not listed above are written as empty text.
                                                    valueCell.SetCellValue("");
                                                }
                                            }
                                            // The continue skips the overflowRowIndex increment,
                                            // so that index stays on the marker row until the
                                            // fixed rows are done.
                                            rowIndex++;
                                            rowCnt++;
                                            continue;
                                        }

                                        HSSFRow targetRow = null;
                                        HSSFCell targetCell = null;
                                        // Without a fixed count, every data row gets a new row
                                        // styled from the marker row, so the block grows downward
                                        // by one row per record.
                                        if (fixedRowCount == "")
                                        {
                                            targetRow = templateSheet.CreateRow(rowIndex) as HSSFRow;
                                            for (int l = markerRow.FirstCellNum; l < markerRow.LastCellNum; l++)
                                            {
                                                HSSFCell templateCell = (HSSFCell)markerRow.GetCell(l);
                                                HSSFCell newCell = (HSSFCell)targetRow.CreateCell(l);


                                                newCell.CellStyle = templateCell.CellStyle;
                                                newCell.SetCellType(templateCell.CellType);
                                                newCell.CellStyle.WrapText = true;
                                            }

                                        }
                                        else
                                        {
                                            // Past the fixed count, data rows go back into the
                                            // rows already written, starting at the marker row,
                                            // because overflowRowIndex only moves forward here. In
                                            // the example of 20 plus 10 rows, rows 21–30 land in the
                                            // same 10 sheet rows as rows 1–10.
                                            targetRow = templateSheet.GetRow(overflowRowIndex) as HSSFRow;
                                        }

                                        if (dataTable.Columns.Contains("材料编号") && dataRow["材料编号"].ToString().Trim() != "")
                                        {
                                            indexNo++;
                                        }
                                        if (dataTable.Columns.Contains("定额编号") && dataRow["定额编号"].ToString().Trim() != "")
                                        {
                                            indexNo++;
                                        }
                                        foreach (DataColumn row_column in dataTable.Columns)
                                        {
                                            int columnIndex = 0;
                                            if (fixedRowCount != "")
                                            {
                                                if (!fieldColumns.ContainsKey(row_column.ColumnName))
                                                {
                                                    continue;
                                                }
                                                // Overflow rows use the second column listed for the
                                                // field, so a fixed-count template needs each
                                                // "&name" twice in the marker row, for example "&名称"
                                                // in columns 1 and 7. A field written only once
                                                // makes index 1 throw.
                                                columnIndex = fieldColumns[row_column.ColumnName][1];
                                            }
                                            else
                                            {
                                                if (!fieldColumns.ContainsKey(row_column.ColumnName))
                                                {
                                                    continue;
                                                }
                                                columnIndex = fieldColumns[row_column.ColumnName][0];
                                            }
                                            if (targetRow.GetCell(columnIndex) == null)
                                            {
                                                targetCell = targetRow.CreateCell(columnIndex) as HSSFCell;
                                            }
                                            else
                                            {
                                                targetCell = targetRow.GetCell(columnIndex) as HSSFCell;
                                            }
                                            string value = dataRow[row_column].ToString();
                                            if (value.Trim() != "" && value != "0" && targetCell != null)
                                            {
                                                string type = row_column.DataType.ToString();
                                                switch (type)
                                                {
                                                    case "System.String":
                                                        {
                                                            double numericValue;
                                                            if (isNumeric(value, out numericValue))
                                                            {
                                                                double doubleValue = 0.0;
                                                                double.TryParse(value, out doubleValue);
                                                                targetCell.SetCellValue(doubleValue);
                                                            }
                                                            else
                                                            {
                                                                targetCell.SetCellValue(value);
                                                            }
                                                            // Unlike the fixed-count path, a text column named
                                                            // "序号" is also overwritten by indexNo here.
                                                            if (row_column.ColumnName == "序号" && indexNo != 0)
                                                            {
                                                                targetCell.SetCellValue(indexNo);
                                                            }
                                                            continue;
                                                        }
                                                    case "System.DateTime":
                                                        {
                                                            DateTime now = DateTime.Now;
                                                            DateTime.TryParse(value, out now);
                                                            targetCell.SetCellValue(now);
                                                            continue;
                                                        }
                                                    case "System.Boolean":
                                                        {
                                                            bool boolValue = false;
                                                            bool.TryParse(value, out boolValue);
                                                            targetCell.SetCellValue(boolValue);
                                                            continue;
                                                        }
                                                    case "System.Int16":
                                                    case "System.Int32":
                                                    case "System.Int64":
                                                    case "System.Byte":
                                                    case "System.SByte":
                                                    case "System.UInt16":
                                                    case "System.UInt32":
                                                        {
                                                            long longValue = 0;
                                                            long.TryParse(value, out longValue);
                                                            targetCell.SetCellValue(longValue);
                                                            if (row_column.ColumnName == "序号" && indexNo != 0)
                                                            {
                                                                targetCell.SetCellValue(indexNo);
                                                            }
                                                            continue;
                                                        }
                                                    case "System.Decimal":
                                                    case "System.Double":
                                                    case "System.Single":
                                                    case "System.UInt64":
                                                        {
                                                            double doubleValue = 0.0;
                                                            double.TryParse(value, out doubleValue);
                                                            targetCell.SetCellValue(doubleValue);
                                                            continue;
                                                        }
                                                    case "System.DBNull":
                                                        targetCell.SetCellValue("");
                                                        continue;
                                                }
                                                targetCell.SetCellValue("");
                                            }
                                        }
                                        // overflowRowIndex advances only on this path. With a
                                        // fixed count it walks down the rows already created;
                                        // without one it just moves in step with rowIndex.
                                        overflowRowIndex++;
                                        rowIndex++;
                                        rowCnt++;
                                    }
                                    // With zero data rows the template label row stays where it
                                    // was. Otherwise every saved label is written into a fresh row
                                    // at closingRowIndex with labelStyleCell's style.
                                    if (dataTable.Rows.Count > 0)
                                    {
                                        HSSFRow closingRow = templateSheet.CreateRow(closingRowIndex) as HSSFRow;
                                        foreach (KeyValuePair<int, string> label in closingLabels)
                                        {
                                            HSSFCell closingCell = closingRow.CreateCell(label.Key) as HSSFCell;
                                            if (labelStyleCell != null)
                                            {
                                                closingCell.CellStyle = labelStyleCell.CellStyle;
                                            }
                                            closingCell.SetCellValue(label.Value);
                                        }
                                    }
                                    // "[#总页#]" gets the report's 1-based position in the list, so
                                    // the third template shows 3.
                                    Replace("[#总页#]", (k + 1).ToString(), templateSheet);
                                    // 表格编号 is dropped from the settings so the loop below cannot
                                    // fill "[#表格编号#]" with the raw ini value before the
                                    // tableNumber built from bgset and xtbl is written. The
                                    // removal lasts for all later reports.
                                    if (dicSetValue.ContainsKey("表格编号"))
                                    {
                                        dicSetValue.Remove("表格编号");
                                    }
                                    Replace("[#表格标题#]", reportTitle, templateSheet);
                                    // Each remaining setting fills its own placeholder; for
                                    // example a line 项目名称=工程A fills "[#项目名称#]".
                                    foreach (KeyValuePair<string, string> setting in dicSetValue)
                                    {
                                        Replace("[#" + setting.Key + "#]", setting.Value, templateSheet);
                                    }
                                    Replace("[#表格编号#]", tableNumber, templateSheet);
                                    // "[#汇率#]" gets the same exchangeRate text that was put into
                                    // the query.
                                    Replace("[#汇率#]", exchangeRate, templateSheet);
                                    // The sheet name is the template file name without its
                                    // extension. A name without "." makes dotIndex -1, and
                                    // Substring then throws.
                                    int separatorIndex = templatePath.LastIndexOf('\\');
                                    string sheetName = templatePath.Substring(separatorIndex + 1, templatePath.Length - separatorIndex - 1);
                                    int dotIndex = sheetName.LastIndexOf('.');
                                    sheetName = sheetName.Substring(0, dotIndex);
                                    // Placeholders still left after all replacements are stripped
                                    // in rows up to the data count plus 20; placeholders further
                                    // down stay as they are.
                                    FindClear(dataTable.Rows.Count + 20, templateSheet);
                                    // These fixed margins, in inches, replace the template's own
                                    // margins for every report.
                                    templateSheet.SetMargin(MarginType.TopMargin, 0.3);
                                    templateSheet.SetMargin(MarginType.BottomMargin, 0.0);
                                    templateSheet.SetMargin(MarginType.LeftMargin, 0.8);
                                    templateSheet.SetMargin(MarginType.RightMargin, 0.0);
                                    // Heights are recalculated from the marker row onward at 19
                                    // points for each 60 UTF-8 bytes, plus one step; for example
                                    // 70 bytes gives (70+60)/60 = 2, so 38 points. Here merged
                                    // cells are counted, and rows with no text keep their height.
                                    for (int i = markerRowIndex; i < templateSheet.LastRowNum; i++)
                                    {
                                        IRow row = templateSheet.GetRow(i);
                                        if (row != null)
                                        {
                                            int maxByteCount = 0;
                                            for (int j = 0; j < 50; j++)
                                            {
                                                ICell cell = row.GetCell(j);
                                                if (cell != null)
                                                {
                                                    int byteCount = Encoding.UTF8.GetBytes(cell.ToString()).Length;
                                                    if (byteCount > maxByteCount)
                                                    {
                                                        maxByteCount = byteCount;
                                                    }
                                                }
                                            }
                                            if (maxByteCount != 0)
                                            {
                                                row.HeightInPoints = 19 * ((maxByteCount + 60) / 60);
                                                row.ZeroHeight = false;
                                            }
                                        }
                                    }

                                    // The print scale and paper size are set to the same values
                                    // for every report, whatever the template held.
                                    templateSheet.PrintSetup.Scale = 100;
                                    templateSheet.PrintSetup.PaperSize = 9;
                                   
                                    // The filled sheet is copied into newWorkbook; each template's
                                    // own workbook is loaded fresh on every iteration.
                                    templateSheet.CopyTo(newWorkbook, sheetName, true, true);
                                }
                            }
                        }


                        // The default name is a relative path, so the file lands in the current
                        // working directory rather than the startup folder used by the merge mode,
                        // for example "437excel.xls". A non-empty 导出路径 replaces it.
                        string outputPath = DateTime.Now.Millisecond.ToString() + "excel.xls";
                        if (exportPath != "")
                        {
                            outputPath = exportPath;
                        }

                        // FileMode.Create overwrites any existing file at the output path.
                        fileStream = new FileStream(outputPath, FileMode.Create);
                        newWorkbook.Write(fileStream);
                        fileStream.Close();
                        Process.Start(outputPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Under a debugger only the message is shown. Otherwise the full exception text
                // replaces log.txt in the startup folder, so only the latest failure is kept.
                if (Debugger.IsAttached)
                {
                    MessageBox.Show(ex.Message);
                }
                else
                {
                    fileStream = new FileStream(Application.StartupPath + "\\log.txt", FileMode.Create);
                    byte[] bytes = Encoding.Default.GetBytes(ex.ToString());
                    fileStream.Write(bytes, 0, bytes.Length);
                    fileStream.Flush();
                    fileStream.Close();
                }
            }
            finally
            {
                // Closing here covers normal completion, the early returns and exceptions alike.
                // The null check covers the runs that end before the connection is created.
                if (oleDbConnection != null)
                {
                    oleDbConnection.Close();
                }
            }
            // Reached only when the try runs to its end or an exception was handled; the returns
            // inside the try skip it.
            Application.Exit();
        }
        //判断是否是数字
        public static bool isNumeric(string message, out double result)
        {
            Regex rex = new Regex(@"^[-]?\d+[.]?\d*$");
            result = -1;
            if (rex.IsMatch(message))
            {
                result = double.Parse(message);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Replaces oldStr in text cells of rows FirstRowNum to 100 and columns up to 100.
        /// Placeholders further out stay unchanged. Cells without text are treated as empty, and missing
        /// rows are skipped.
        /// </summary>
        private static void Replace(string oldStr, string newStr, HSSFSheet sheet)
        {
            string text = "";
            for (int i = sheet.FirstRowNum; i <= 100; i++)
            {
                HSSFRow row = sheet.GetRow(i) as HSSFRow;
                if (row != null)
                {
                    for (int j = row.FirstCellNum; j <= 100; j++)
                    {
                        HSSFCell cell = (HSSFCell)row.GetCell(j);
                        if (cell != null)
                        {
                            if (cell.CellType != CellType.String)
                            {
                                text = "";
                            }
                            else
                            {
                                text = cell.StringCellValue;
                            }
                            // Non-text cells count as empty, so numeric and formula cells are
                            // never changed. Every occurrence in a cell is replaced and the cell
                            // becomes text; for example "第[#总页#]页" with "2" gives "第2页".
                            if (text.Contains(oldStr))
                            {
                                cell.SetCellValue(text.Replace(oldStr, newStr));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans rows from FirstRowNum to 100, and in each row the columns from FirstCellNum to
        /// 100, for text containing str. Each matching cell's text, with every str removed, becomes
        /// a key whose list collects column indexes from left to right, so "&amp;名称" in columns 1
        /// and 7 gives 名称 → [1, 7].
        /// </summary>
        private static int Find(string str, HSSFSheet sheet, ref Dictionary<string, List<int>> dicNameList)
        {
            int result = -1;
            string text = "";
            for (int i = sheet.FirstRowNum; i <= 100; i++)
            {
                HSSFRow row = sheet.GetRow(i) as HSSFRow;
                if (row == null)
                {
                    continue;
                }
                for (int j = row.FirstCellNum; j <= 100; j++)
                {
                    HSSFCell cell = (HSSFCell)row.GetCell(j);
                    if (cell != null)
                    {
                        if (cell.CellType != CellType.String)
                        {
                            text = "";
                        }
                        else
                        {
                            text = cell.StringCellValue;
                        }
                        if (text.Contains(str))
                        {
                            // The break after this row ends the scan, so matches in later rows are
                            // never recorded and the returned index is the first matching row.
                            result = i;
                            text = text.Replace(str, "");
                            if (!dicNameList.ContainsKey(text))
                            {
                                List<int> value = new List<int>
                                {
                                    j
                                };
                                dicNameList.Add(text, value);
                            }
                            else
                            {
                                dicNameList[text].Add(j);
                            }
                        }
                    }
                }
                if (result != -1)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Strips placeholders that were never filled. A cell containing both "[#" and "(" loses
        /// its first "[#...#]" span, so "(单位:[#单位#])" becomes "(单位:)". A cell with "[#" but no "("
        /// is cut before the first "[#", so "合计[#金额#]" becomes "合计". result is never changed, so
        /// the return value is always -1.
        /// </summary>
        private static int FindClear(int rowCount, HSSFSheet sheet)
        {
            int result = -1;
            string text = "";
            for (int i = sheet.FirstRowNum; i <= rowCount; i++)
            {
                if (sheet.GetRow(i) != null)
                {
                    HSSFRow row = sheet.GetRow(i) as HSSFRow;
                    for (int j = row.FirstCellNum; j <= 100; j++)
                    {
                        HSSFCell cell = (HSSFCell)row.GetCell(j);
                        if (cell != null)
                        {
                            if (cell.CellType != CellType.String)
                            {
                                text = "";
                            }
                            else
                            {
                                text = cell.StringCellValue;
                            }
                            if (text.Contains("[#") && text.Contains("("))
                            {
                                int start = text.IndexOf("[#");
                                int end = text.IndexOf("#]");
                                // In a cell with "(", only the first span is removed. A "[#" with
                                // no later "#]" makes the length negative, and Substring then
                                // throws.
                                string oldValue = text.Substring(start, end - start + 2);
                                text = text.Replace(oldValue, "");
                                cell.SetCellValue(text);
                            }
                            if (text.Contains("[#") && !text.Contains("("))
                            {
                                int length = text.IndexOf("[#");
                                string value = text.Substring(0, length);
                                cell.SetCellValue(value);
                            }
                        }
                    }
                    if (result != -1)
                    {
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Raises rows FirstRowNum through rowCount whose height is under 360 twips, which is 18
        /// points, to that height; taller rows and missing rows are left alone.
        /// </summary>
        private static void SetHeight(int rowCount, HSSFSheet sheet)
        {
            for (int i = sheet.FirstRowNum; i <= rowCount; i++)
            {
                HSSFRow row = sheet.GetRow(i) as HSSFRow;
                if (row != null && row.Height < 360)
                {
                    row.Height = 360;
                }
            }
        }
    }
}
