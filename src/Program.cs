using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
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
    /// Console entry point that builds one .xls workbook, either by merging a folder of .xls files
    /// or by filling templates from an OLE DB database, and then opens it with the associated
    /// program.
    /// </summary>
    internal class Program
    {
        [DllImport("user32.dll",SetLastError =true)]
        private static extern bool ShowWindow(IntPtr hWnd, uint nCmdShow);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        
        /// <summary>
        /// All settings come from setdb.ini next to the executable, read with the system default
        /// code page. Errors are caught once at the end.
        /// </summary>
        private static void Main(string[] args)
        {
            Console.Title = "excel";
            // The console title is set first so that FindWindow can find this console by it.
            // Passing 0 to ShowWindow hides the window, so only message boxes are shown.
            IntPtr intPtr = FindWindow("ConsoleWindowClass", "excel");
            if (intPtr != IntPtr.Zero)
            {
                ShowWindow(intPtr, 0U);
            }
            HSSFWorkbook hssfworkbook = null;
            OleDbConnection oleDbConnection = null;
            FileStream fileStream = null;
            
            
            try
            {

                string text2 = Application.StartupPath + "\\setdb.ini";
                if (!File.Exists(text2))
                {
                    MessageBox.Show("没有找到配置文件，请检查！");
                    return;
                }
                else
                {
                    string[] array = File.ReadAllLines(text2, Encoding.Default);
                    string str;
                    string str2;
                    // A settings file of one or two lines selects merge mode. Line 1 is "x=output
                    // file", and an optional line 2 "x=source folder". Any other line count
                    // selects database report mode.
                    if (array.Length == 1 || array.Length == 2)
                    {
                        string[] array2 = null;
                        string[] array3 = null;
                        if (array.Length == 1)
                        {
                            array2 = array[0].Split(new char[]
                            {
                                '='
                            });
                        }
                        if (array.Length == 2)
                        {
                            array2 = array[0].Split(new char[]
                            {
                                '='
                            });
                            array3 = array[1].Split(new char[]
                            {
                                '='
                            });
                        }
                        string text3 = Application.StartupPath + "\\导出报表";
                        // A non-blank value on line 2 replaces the default source folder.
                        if (array3 != null && array3[1].Trim() != "")
                        {
                            text3 = array3[1];
                        }
                        string[] files = Directory.GetFiles(text3);
                        HSSFWorkbook hssfworkbook2 = new HSSFWorkbook();
                        for (int i = 0; i < files.Length; i++)
                        {
                            string text4 = files[i];
                            fileStream = new FileStream(text4, FileMode.Open, FileAccess.Read);
                            // ".xlsx" is tested first because ".xls" is also a prefix of ".xlsx",
                            // so IndexOf(".xls") alone would accept new-format files. A result of
                            // 0 or less is rejected, so a file name that is only an extension
                            // never matches.
                            if (text4.IndexOf(".xlsx") <= 0 && text4.IndexOf(".xls") > 0)
                            {
                                // The file name without its extension becomes the sheet name. Two
                                // files that differ only in extension would give the same name.
                                int num = text4.LastIndexOf(Path.DirectorySeparatorChar);
                                string text5 = text4.Substring(num + 1, text4.Length - num - 1);
                                int num2 = text5.LastIndexOf('.');
                                text5 = text5.Substring(0, num2);
                                hssfworkbook = new HSSFWorkbook(fileStream);
                                HSSFSheet hssfsheet2 = hssfworkbook.GetSheetAt(0) as HSSFSheet;
                                // This opens the same file a second time, so the print setup,
                                // margins and column widths below are copied from an identical,
                                // freshly read copy of the sheet that is being prepared.
                                FileStream fileStream2 = new FileStream(text4, FileMode.Open, FileAccess.Read);
                                HSSFWorkbook hssfworkbook3 = new HSSFWorkbook(fileStream2);
                                HSSFSheet hssfsheet3 = hssfworkbook3.GetSheetAt(0) as HSSFSheet;
                                hssfsheet2.PrintSetup.Landscape = hssfsheet3.PrintSetup.Landscape;
                                hssfsheet2.PrintSetup.Scale = hssfsheet3.PrintSetup.Scale;
                                hssfsheet2.PrintSetup.PaperSize = hssfsheet3.PrintSetup.PaperSize;
                                hssfsheet2.SetMargin(MarginType.TopMargin, hssfsheet3.GetMargin(MarginType.TopMargin));
                                hssfsheet2.SetMargin(MarginType.BottomMargin, hssfsheet3.GetMargin(MarginType.BottomMargin));
                                hssfsheet2.SetMargin(MarginType.LeftMargin, hssfsheet3.GetMargin(MarginType.LeftMargin));
                                hssfsheet2.SetMargin(MarginType.RightMargin, hssfsheet3.GetMargin(MarginType.RightMargin));
                                // Only the first 50 columns are handled.
                                for (int j = 0; j < 50; j++)
                                {
                                    hssfsheet2.SetColumnWidth(j, hssfsheet3.GetColumnWidth(j));
                                }
                                // LastRowNum is the zero-based index of the last row, and the loop
                                // stops before it, so the last row keeps its own height.
                                for (int k = 0; k < hssfsheet2.LastRowNum; k++)
                                {
                                    IRow row = hssfsheet2.GetRow(k);
                                    if (row != null)
                                    {
                                        int num3 = 0;
                                        for (int l = 0; l < 50; l++)
                                        {
                                            ICell cell = row.GetCell(l);
                                            if (cell != null && !cell.IsMergedCell)
                                            {
                                                // Merged cells are left out of the width estimate
                                                // here. The report branch below counts them.
                                                int byteCount = Encoding.UTF8.GetBytes(cell.ToString()).Length;
                                                if (byteCount > num3)
                                                {
                                                    num3 = byteCount;
                                                }
                                            }
                                        }
                                        if (num3 != 0)
                                        {
                                            // Integer division gives 18 points for each started 60
                                            // UTF-8 bytes of the widest cell text. For example, 59
                                            // bytes gives 18, 60 gives 36 and 130 gives 54. A CJK
                                            // character counts as 3 bytes, so 20 of them already
                                            // take 60 bytes.
                                            row.HeightInPoints = 18 * ((num3 + 60) / 60);
                                            row.ZeroHeight = false;
                                        }
                                        else
                                        {
                                            row.HeightInPoints = 18f;
                                            row.ZeroHeight = false;
                                        }
                                    }
                                }
                                
                                // Each source sheet is appended to the merged workbook in the
                                // order Directory.GetFiles returns.
                                hssfsheet2.CopyTo(hssfworkbook2, text5, true, true);
                            }
                            fileStream.Close();
                        }
                        // This checks all files, not just the .xls ones, so a folder that holds
                        // only other files still writes an empty workbook.
                        if (files.Length != 0)
                        {
                            // The default name uses only the current millisecond, 0–999, so two
                            // runs can produce the same name and overwrite the earlier file.
                            string str4 = Application.StartupPath + '\\' + DateTime.Now.Millisecond.ToString() + "导出excel.xls";
                            // The first line must contain "=", otherwise array2[1] throws. An
                            // empty value keeps the generated name.
                            if (array2[1] != "")
                            {
                                str4 = array2[1];
                            }

                            fileStream = new FileStream(str4, FileMode.Create);
                            hssfworkbook2.Write(fileStream);
                            fileStream.Close();
                            Process.Start(str4);
                        }
                    }
                    else
                    {
                        str = string.Empty;
                        str2 = string.Empty;
                        string[] reprotList = null;
                        Dictionary<string, string> dicSetValue = new Dictionary<string, string>();
                        string text6 = string.Empty;
                        string text7 = string.Empty;
                        string text8 = string.Empty;
                        // Each line is key=value. "路径" keeps everything after the first "="
                        // because the connection string itself contains "=" signs. The other keys
                        // keep only the text between the first and second "=". A line with no "="
                        // throws on array5[1], and a repeated unknown key throws in Add.
                        foreach (string text9 in array)
                        {
                            string[] array5 = text9.Split(new char[]
                            {
                                '='
                            });
                            string text10 = array5[0];
                            if (text10 != null)
                            {
                                if (text10 != "路径")
                                {
                                    if (text10 != "导出路径")
                                    {
                                        if (text10 != "报表列表")
                                        {
                                            if (text10 == "报表标题")
                                            {
                                                string[] array6 = array5[1].Split(new char[]
                                                {
                                                    ';'
                                                });
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            reprotList = array5[1].Split(new char[]
                                            {
                                                ';'
                                            });
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        str2 = array5[1];
                                        continue;
                                    }
                                }
                                else
                                {
                                    int num4 = text9.IndexOf('=');
                                    str = text9.Substring(num4 + 1, text9.Length - num4 - 1);
                                    continue;
                                }
                            }
                            // Keys other than the four handled above become template placeholders
                            // of the form [#key#]. "项目编号" must be among them, because the rate
                            // queries read it without checking.
                            dicSetValue.Add(array5[0], array5[1]);
                        }
                        DataSet ds = null;
                        oleDbConnection = new OleDbConnection(str);
                        oleDbConnection.Open();
                        OleDbDataAdapter oleDbDataAdapter = null;
                        string text11 = "";
                        DataTable dataTable = null;
                        string filePath = string.Empty;
                        HSSFWorkbook newWorkbook = new HSSFWorkbook();
                        Directory.GetFiles(Application.StartupPath + "\\导出格式");
                        // Without a "报表列表" line, reprotList stays null and this throws. The
                        // exception is logged by the catch below.
                        for (int k = 0; k < reprotList.Length; k++)
                        {
                            string text12 = Application.StartupPath + "\\导出格式\\" + reprotList[k];
                            string text13 = "select 报表标题,表格编号 from bgset where 数据表=";
                            dataTable = new DataTable();
                            ds = new DataSet();
                            fileStream = new FileStream(text12, FileMode.Open, FileAccess.Read);
                            hssfworkbook = new HSSFWorkbook(fileStream);
                            HSSFSheet hssfsheet4 = hssfworkbook.GetSheetAt(0) as HSSFSheet;
                            filePath = "";
                            IRow row2 = hssfsheet4.GetRow(0);
                            // Cell A1 of each template holds the SELECT statement, and cell B1
                            // optionally holds a fixed data row count. A numeric B1 is turned into
                            // text here and parsed again below.
                            text11 = row2.GetCell(0).StringCellValue;
                            if (text11 != "")
                            {
                                string[] array7 = text11.Split(new char[]
                                {
                                    ' '
                                });
                                // The table name is the word after the first "from". The text is
                                // split on single spaces, so a "from" followed by two spaces
                                // yields an empty name. If no "from" is found, text8 keeps the
                                // name from the previous template because it is declared outside
                                // the loop. A "from" as the last word throws.
                                for (int l = 0; l < array7.Length; l++)
                                {
                                    if (array7[l].ToLower() == "from")
                                    {
                                        text8 = array7[l + 1];
                                        break;
                                    }
                                }
                                if (text8 != "")
                                {
                                    // OLE DB binds "?" parameters by position, so the parameter
                                    // name given below is not used for matching.
                                    text13 = text13 + "?";
                                    oleDbDataAdapter = new OleDbDataAdapter(text13, oleDbConnection);
                                    oleDbDataAdapter.SelectCommand.Parameters.AddWithValue("@tableName", text8);
                                    oleDbDataAdapter.Fill(ds);
                                    if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                                    {
                                        text6 = ds.Tables[0].Rows[0]["报表标题"].ToString();
                                        text7 = ds.Tables[0].Rows[0]["表格编号"].ToString();
                                    }
                                    else
                                    {
                                        text6 = "";
                                        text7 = "";
                                    }
                                    ds = new DataSet();
                                }
                                string hl = string.Empty;
                                string cmdText = "select 值 from  xtbl where 项目编号=? and 变量='T' and 编号=21";
                                oleDbDataAdapter = new OleDbDataAdapter(cmdText, oleDbConnection);
                                oleDbDataAdapter.SelectCommand.Parameters.AddWithValue("@projectNo", dicSetValue["项目编号"].Trim());
                                oleDbDataAdapter.Fill(ds);
                                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                                {
                                    hl = ds.Tables[0].Rows[0]["值"].ToString();
                                }
                                else
                                {
                                    // With no rate stored for the project, "1" is used, so the
                                    // "汇率" text in the query becomes the number 1.
                                    hl = "1";
                                }
                                ds = new DataSet();
                                string cmdText2 = "select 值 from  xtbl where 项目编号=? and 变量='T' and 编号=29";
                                oleDbDataAdapter = new OleDbDataAdapter(cmdText2, oleDbConnection);
                                oleDbDataAdapter.SelectCommand.Parameters.AddWithValue("@projectNo", dicSetValue["项目编号"].Trim());
                                oleDbDataAdapter.Fill(ds);
                                // A value for entry 29 other than "0" or empty is put in front of
                                // the table number. For example, "3" and "A.1" give "3-A.1".
                                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 && ds.Tables[0].Rows[0]["值"].ToString() != "0" && ds.Tables[0].Rows[0]["值"].ToString() != "")
                                {
                                    text7 = ds.Tables[0].Rows[0]["值"].ToString() + "-" + text7;
                                }
                                ds = new DataSet();
                                if (row2.GetCell(1) != null)
                                {
                                    if (row2.GetCell(1).CellType == CellType.Numeric)
                                    {
                                        filePath = row2.GetCell(1).NumericCellValue.ToString();
                                    }
                                    else
                                    {
                                        filePath = row2.GetCell(1).StringCellValue;
                                    }
                                }
                                // The query row is removed so that it does not appear in the
                                // output sheet. Its values were read above.
                                hssfsheet4.RemoveRow(row2);
                                if (dicSetValue.ContainsKey("项目编号") && dicSetValue["项目编号"].Trim() != "")
                                {
                                    // Every occurrence of the table name in the query is replaced,
                                    // so the name must not also appear elsewhere in the text, such
                                    // as in a column name. The project number from the settings is
                                    // placed inside quotes in the SQL text.
                                    text11 = text11.Replace(text8.Trim(), "  " + text8 + " where 项目编号='" + dicSetValue["项目编号"] + "'");
                                }
                                if (hl != "")
                                {
                                    text11 = text11.Replace("汇率", hl);
                                }
                                oleDbDataAdapter = new OleDbDataAdapter(text11, oleDbConnection);
                                oleDbDataAdapter.Fill(ds);

                                if (ds.Tables.Count != 0)
                                {
                                    dataTable = ds.Tables[0];


                                    Dictionary<string, List<int>> dictionary = new Dictionary<string, List<int>>(); 
                                    // Find returns the first row, within rows 0–100, that has a
                                    // cell containing "&". It maps each such cell's text with the
                                    // "&" removed, which is the column name, to the column indexes
                                    // where it occurs: [0] is the first occurrence and [1] the
                                    // second. If no row has a marker, the result is -1.
                                    int num5 = Find("&", hssfsheet4, ref dictionary);

                                    if (num5 == -1)
                                    {
                                        MessageBox.Show("无法找到插入位置");
                                        return;
                                    }
                                    int num6 = num5;
                                    IRow row3 = hssfsheet4.GetRow(num5);
                                    // The row below the marker holds the labels for the closing
                                    // row. The last non-empty label cell supplies the style that
                                    // all closing cells get.
                                    IRow row4 = hssfsheet4.GetRow(num5 + 1);
                                    HSSFCell hssfcell = row3.GetCell(1) as HSSFCell;
                                    int num7 = num5;
                                    Dictionary<int, string> validityCol = new Dictionary<int, string>();
                                    for (int i = row4.FirstCellNum; i < row4.LastCellNum; i++)
                                    {
                                        HSSFCell hssfcell2 = (HSSFCell)row4.GetCell(i);
                                        if (hssfcell2 != null && hssfcell2.StringCellValue != "")
                                        {
                                            validityCol.Add(i, hssfcell2.StringCellValue);
                                            hssfcell = hssfcell2;
                                        }
                                    }
                                    // The marker text is cleared so that "&" fields never show in
                                    // the output. The cell styles stay, and new rows copy them.
                                    for (int i = row3.FirstCellNum; i < row3.LastCellNum; i++)
                                    {
                                        HSSFCell hssfcell2 = (HSSFCell)row3.GetCell(i);
                                        hssfcell2.SetCellValue("");
                                    }
                                    int num8 = 0;
                                    if (filePath != "")
                                    {
                                        // This is the row for the closing labels. With a fixed
                                        // count it always sits N rows below the marker, for
                                        // example marker row 5 with N = 20 gives row 25, whatever
                                        // the data holds. Otherwise it follows directly after the
                                        // last data row.
                                        num8 = num5 + int.Parse(filePath);
                                    }
                                    else
                                    {
                                        num8 = num5 + dataTable.Rows.Count;
                                    }
                                    int rowCnt = 1;

                                    int indexNo = 0;

                                    foreach (DataRow dataRow in dataTable.Rows)
                                    {
                                        // The first N data rows, where N is the fixed count from
                                        // B1, are written into new rows from the marker row down,
                                        // using the first column index of each field. For example,
                                        // with N = 20 and 30 data rows, rows 1–20 fill the first
                                        // column set and rows 21–30 fall through to the branch
                                        // below.
                                        if (filePath != "" && int.Parse(filePath) >= rowCnt)
                                        {
                                            HSSFRow hssfrow = hssfsheet4.CreateRow(num5) as HSSFRow;
                                            for (int i = row3.FirstCellNum; i < row3.LastCellNum; i++)
                                            {
                                                HSSFCell hssfcell4 = (HSSFCell)row3.GetCell(i);
                                                HSSFCell hssfcell5 = (HSSFCell)hssfrow.CreateCell(i);
                                                hssfcell5.CellStyle = hssfcell4.CellStyle;
                                                hssfcell5.SetCellType(hssfcell4.CellType);
                                                // WrapText is set on the template cell's own style
                                                // object, so it applies to every cell that shares
                                                // that style, not only to the new cell.
                                                hssfcell5.CellStyle.WrapText = true;
                                            }

                                            // indexNo counts one for a non-empty material code and
                                            // one for a non-empty quota code. A row that has both
                                            // advances it by 2, and a row with neither leaves it
                                            // unchanged. It replaces the 序号 value once it is
                                            // non-zero.
                                            if (dataTable.Columns.Contains("材料编号") && dataRow["材料编号"].ToString().Trim() != "")
                                            {
                                                indexNo++;
                                            }
                                            if (dataTable.Columns.Contains("定额编号") && dataRow["定额编号"].ToString().Trim() != "")
                                            {
                                                indexNo++;
                                            }
                                            HSSFCell hssfcell3 = null;
                                            foreach (DataColumn row_column in dataTable.Columns)
                                            {
                                                if (!dictionary.ContainsKey(row_column.ColumnName))
                                                {
                                                    continue;
                                                }
                                                int num9 = dictionary[row_column.ColumnName][0];
                                                if (hssfrow.GetCell(num9) == null)
                                                {
                                                    hssfcell3 = hssfrow.CreateCell(num9) as HSSFCell;
                                                }
                                                else
                                                {
                                                    hssfcell3 = hssfrow.GetCell(num9) as HSSFCell;
                                                }
                                                string value = dataRow[row_column].ToString();
                                                // Empty values and the exact text "0" leave the cell
                                                // blank, so zero amounts print as empty cells.
                                                if (value.Trim() != "" && value != "0" && hssfcell3 != null)
                                                {
                                                    string type = row_column.DataType.ToString();
                                                    switch (type)
                                                    {
                                                        case "System.String":
                                                            {
                                                                double num10;
                                                                if (isNumeric(value,out num10))
                                                                {
                                                                    double num11 = 0.0;
                                                                    double.TryParse(value, out num11);
                                                                    hssfcell3.SetCellValue(num11);
                                                                    continue;
                                                                }
                                                                else
                                                                {
                                                                    hssfcell3.SetCellValue(value);
                                                                    continue;
                                                                }
                                                            }
                                                        case "System.DateTime":
                                                            {
                                                                DateTime now = DateTime.Now;
                                                                // When parsing fails, TryParse sets the value to
                                                                // DateTime.MinValue, so the initial DateTime.Now
                                                                // never survives.
                                                                DateTime.TryParse(value, out now);
                                                                hssfcell3.SetCellValue(now);
                                                                continue;
                                                            }
                                                        case "System.Boolean":
                                                            {
                                                                bool value2 = false;
                                                                bool.TryParse(value, out value2);
                                                                hssfcell3.SetCellValue(value2);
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
                                                                long num12 = 0;
                                                                long.TryParse(value, out num12);
                                                                hssfcell3.SetCellValue(num12);
                                                                if (row_column.ColumnName == "序号" && indexNo != 0)
                                                                {
                                                                    hssfcell3.SetCellValue(indexNo);
                                                                }
                                                                continue;
                                                            }
                                                        case "System.Decimal":
                                                        case "System.Double":
                                                        case "System.Single":
                                                        case "System.UInt64":
                                                            {
                                                                double num13 = 0.0;
                                                                double.TryParse(value, out num13);
                                                                hssfcell3.SetCellValue(num13);
                                                                continue;
                                                            }
                                                        case "System.DBNull":
                                                            hssfcell3.SetCellValue("");
                                                            continue;
                                                    }
                                                    // Column types not listed above are written as empty text.
                                                    hssfcell3.SetCellValue("");
                                                }
                                            }
                                            num5++;
                                            rowCnt++;
                                            continue;
                                        }

                                        HSSFRow hssfrow2 = null;
                                        HSSFCell hssfcell6 = null;
                                        if (filePath == "")
                                        {
                                            hssfrow2 = hssfsheet4.CreateRow(num5) as HSSFRow;
                                            for (int l = row3.FirstCellNum; l < row3.LastCellNum; l++)
                                            {
                                                HSSFCell hssfcell7 = (HSSFCell)row3.GetCell(l);
                                                HSSFCell hssfcell8 = (HSSFCell)hssfrow2.CreateCell(l);


                                                hssfcell8.CellStyle = hssfcell7.CellStyle;
                                                hssfcell8.SetCellType(hssfcell7.CellType);
                                                hssfcell8.CellStyle.WrapText = true;
                                            }

                                        }
                                        else
                                        {
                                            // Past the fixed count, data rows go back into the
                                            // rows already written, starting at the marker row,
                                            // because num7 only moves forward here. In the example
                                            // of 20 plus 10 rows, rows 21–30 land in the same 10
                                            // sheet rows as rows 1–10.
                                            hssfrow2 = hssfsheet4.GetRow(num7) as HSSFRow;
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
                                            int num14 = 0;
                                            if (filePath != "")
                                            {
                                                if (!dictionary.ContainsKey(row_column.ColumnName))
                                                {
                                                    continue;
                                                }
                                                // In that overflow case the second occurrence of the
                                                // field marker gives the column, so a template for a
                                                // fixed count needs every field marked twice. A
                                                // field marked only once makes index [1] throw.
                                                num14 = dictionary[row_column.ColumnName][1];
                                            }
                                            else
                                            {
                                                if (!dictionary.ContainsKey(row_column.ColumnName))
                                                {
                                                    continue;
                                                }
                                                num14 = dictionary[row_column.ColumnName][0];
                                            }
                                            if (hssfrow2.GetCell(num14) == null)
                                            {
                                                hssfcell6 = hssfrow2.CreateCell(num14) as HSSFCell;
                                            }
                                            else
                                            {
                                                hssfcell6 = hssfrow2.GetCell(num14) as HSSFCell;
                                            }
                                            string value3 = dataRow[row_column].ToString();
                                            if (value3.Trim() != "" && value3 != "0" && hssfcell6 != null)
                                            {
                                                string type2 = row_column.DataType.ToString();
                                                switch (type2)
                                                {
                                                    case "System.String":
                                                        {
                                                            double num15;
                                                            if (isNumeric(value3, out num15))
                                                            {
                                                                double num16 = 0.0;
                                                                double.TryParse(value3, out num16);
                                                                hssfcell6.SetCellValue(num16);
                                                            }
                                                            else
                                                            {
                                                                hssfcell6.SetCellValue(value3);
                                                            }
                                                            if (row_column.ColumnName == "序号" && indexNo != 0)
                                                            {
                                                                hssfcell6.SetCellValue(indexNo);
                                                            }
                                                            continue;
                                                        }
                                                    case "System.DateTime":
                                                        {
                                                            DateTime now2 = DateTime.Now;
                                                            DateTime.TryParse(value3, out now2);
                                                            hssfcell6.SetCellValue(now2);
                                                            continue;
                                                        }
                                                    case "System.Boolean":
                                                        {
                                                            bool value4 = false;
                                                            bool.TryParse(value3, out value4);
                                                            hssfcell6.SetCellValue(value4);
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
                                                            long num17 = 0;
                                                            long.TryParse(value3, out num17);
                                                            hssfcell6.SetCellValue(num17);
                                                            if (row_column.ColumnName == "序号" && indexNo != 0)
                                                            {
                                                                hssfcell6.SetCellValue(indexNo);
                                                            }
                                                            continue;
                                                        }
                                                    case "System.Decimal":
                                                    case "System.Double":
                                                    case "System.Single":
                                                    case "System.UInt64":
                                                        {
                                                            double num18 = 0.0;
                                                            double.TryParse(value3, out num18);
                                                            hssfcell6.SetCellValue(num18);
                                                            continue;
                                                        }
                                                    case "System.DBNull":
                                                        hssfcell6.SetCellValue("");
                                                        continue;
                                                }
                                                hssfcell6.SetCellValue("");
                                            }
                                        }
                                        num7++;
                                        num5++;
                                        rowCnt++;
                                    }
                                    if (dataTable.Rows.Count > 0)
                                    {
                                        HSSFRow hssfrow3 = hssfsheet4.CreateRow(num8) as HSSFRow;
                                        foreach (KeyValuePair<int, string> keyValuePair in validityCol)
                                        {
                                            HSSFCell hssfcell9 = hssfrow3.CreateCell(keyValuePair.Key) as HSSFCell;
                                            if (hssfcell != null)
                                            {
                                                hssfcell9.CellStyle = hssfcell.CellStyle;
                                            }
                                            hssfcell9.SetCellValue(keyValuePair.Value);
                                        }
                                    }
                                    // [#总页#] becomes the template's 1-based position in the report
                                    // list, not a count of pages.
                                    Replace("[#总页#]", (k + 1).ToString(), hssfsheet4);
                                    if (dicSetValue.ContainsKey("表格编号"))
                                    {
                                        // The settings entry "表格编号" is dropped so that the generic
                                        // loop below cannot fill [#表格编号#] before the number from
                                        // the database is applied.
                                        dicSetValue.Remove("表格编号");
                                    }
                                    Replace("[#表格标题#]", text6, hssfsheet4);
                                    foreach (KeyValuePair<string, string> keyValuePair2 in dicSetValue)
                                    {
                                        Replace("[#" + keyValuePair2.Key + "#]", keyValuePair2.Value, hssfsheet4);
                                    }
                                    Replace("[#表格编号#]", text7, hssfsheet4);
                                    Replace("[#汇率#]", hl, hssfsheet4);
                                    int num20 = text12.LastIndexOf('\\');
                                    string sheetName = text12.Substring(num20 + 1, text12.Length - num20 - 1);
                                    int num21 = sheetName.LastIndexOf('.');
                                    sheetName = sheetName.Substring(0, num21);
                                    // This strips leftover [#…#] placeholders from rows 0 up to
                                    // the data count plus 20. The range must reach past the data
                                    // and the closing row for the removal to apply there.
                                    FindClear(dataTable.Rows.Count + 20, hssfsheet4);
                                    hssfsheet4.SetMargin(MarginType.TopMargin, 0.3);
                                    hssfsheet4.SetMargin(MarginType.BottomMargin, 0.0);
                                    hssfsheet4.SetMargin(MarginType.LeftMargin, 0.8);
                                    hssfsheet4.SetMargin(MarginType.RightMargin, 0.0);
                                    // Heights are recalculated from the marker row down, at 19
                                    // points per started 60 bytes, for example 61 bytes gives 38.
                                    // Rows whose cells are all absent keep their height, and the
                                    // last row is not visited.
                                    for (int i = num6; i < hssfsheet4.LastRowNum; i++)
                                    {
                                        IRow row6 = hssfsheet4.GetRow(i);
                                        if (row6 != null)
                                        {
                                            int num22 = 0;
                                            for (int j = 0; j < 50; j++)
                                            {
                                                ICell cell2 = row6.GetCell(j);
                                                if (cell2 != null)
                                                {
                                                    int byteCount2 = Encoding.UTF8.GetBytes(cell2.ToString()).Length;
                                                    if (byteCount2 > num22)
                                                    {
                                                        num22 = byteCount2;
                                                    }
                                                }
                                            }
                                            if (num22 != 0)
                                            {
                                                row6.HeightInPoints = 19 * ((num22 + 60) / 60);
                                                row6.ZeroHeight = false;
                                            }
                                        }
                                    }

                                    // Scale and paper size are fixed for every report. The margins
                                    // above replace whatever the template had.
                                    hssfsheet4.PrintSetup.Scale = 100;
                                    hssfsheet4.PrintSetup.PaperSize = 9;
                                   
                                    hssfsheet4.CopyTo(newWorkbook, sheetName, true, true);
                                }
                            }
                        }


                        // A relative name, so the default report file goes to the current working
                        // directory, while merge mode writes under the program folder.
                        string str5 = DateTime.Now.Millisecond.ToString() + "excel.xls";
                        if (str2 != "")
                        {
                            str5 = str2;
                        }

                        fileStream = new FileStream(str5, FileMode.Create);
                        newWorkbook.Write(fileStream);
                        fileStream.Close();
                        Process.Start(str5);
                    }
                }
            }
            catch (Exception ex5)
            {
                // Under a debugger the error is shown. Otherwise log.txt is overwritten with the
                // latest exception on every failure.
                if (Debugger.IsAttached)
                {
                    MessageBox.Show(ex5.Message);
                }
                else
                {
                    fileStream = new FileStream(Application.StartupPath + "\\log.txt", FileMode.Create);
                    byte[] bytes = Encoding.Default.GetBytes(ex5.ToString());
                    fileStream.Write(bytes, 0, bytes.Length);
                    fileStream.Flush();
                    fileStream.Close();
                }
            }
            finally
            {
                // The connection is closed on every path, including the early returns inside the
                // try block.
                if (oleDbConnection != null)
                {
                    oleDbConnection.Close();
                }
            }
            Application.Exit();
        }
        //判断是否是数字
        public static bool isNumeric(string message, out double result)
        {
            // Accepts an optional leading minus, digits and an optional decimal point. "+3", ".5",
            // "1e5" and "1,000" are not numeric and stay as text.
            Regex rex = new Regex(@"^[-]?\d+[.]?\d*$");
            result = -1;
            if (rex.IsMatch(message))
            {
                // double.Parse uses the current culture, so under a culture with a comma decimal
                // separator, "1.5" may not give 1.5.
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
                HSSFRow hssfrow = sheet.GetRow(i) as HSSFRow;
                if (hssfrow != null)
                {
                    for (int j = hssfrow.FirstCellNum; j <= 100; j++)
                    {
                        HSSFCell hssfcell = (HSSFCell)hssfrow.GetCell(j);
                        if (hssfcell != null)
                        {
                                                        if (hssfcell.CellType != CellType.String)
                            {
                                text = "";
                            }
                            else
                            {
                                text = hssfcell.StringCellValue;
                            }
                            if (text.Contains(oldStr))
                            {
                                hssfcell.SetCellValue(text.Replace(oldStr, newStr));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops after the first row, within rows up to 100, that holds any cell containing str.
        /// Every matching cell in that row is recorded, so all field markers must share one row.
        /// </summary>
        private static int Find(string str, HSSFSheet sheet, ref Dictionary<string, List<int>> dicNameList)
        {
            int result = -1;
            string text = "";
            for (int i = sheet.FirstRowNum; i <= 100; i++)
            {
                HSSFRow hssfrow = sheet.GetRow(i) as HSSFRow;
                if (hssfrow == null)
                {
                    continue;
                }
                for (int j = hssfrow.FirstCellNum; j <= 100; j++)
                {
                    HSSFCell hssfcell = (HSSFCell)hssfrow.GetCell(j);
                    if (hssfcell != null)
                    {
                                                if (hssfcell.CellType != CellType.String)
                        {
                            text = "";
                        }
                        else
                        {
                            text = hssfcell.StringCellValue;
                        }
                        if (text.Contains(str))
                        {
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
        /// Removes placeholders. When the text has "(", only the first [#…#] is cut out, for
        /// example "合计[#x#](元)" becomes "合计(元)". Otherwise everything from "[#" on is dropped, for
        /// example "编制:[#y#]" becomes "编制:".
        /// </summary>
        private static int FindClear(int rowCount, HSSFSheet sheet)
        {
            int result = -1;
            string text = "";
            for (int i = sheet.FirstRowNum; i <= rowCount; i++)
            {
                if (sheet.GetRow(i) != null)
                {
                    HSSFRow hssfrow = sheet.GetRow(i) as HSSFRow;
                    for (int j = hssfrow.FirstCellNum; j <= 100; j++)
                    {
                        HSSFCell hssfcell = (HSSFCell)hssfrow.GetCell(j);
                        if (hssfcell != null)
                        {
                                                        if (hssfcell.CellType != CellType.String)
                            {
                                text = "";
                            }
                            else
                            {
                                text = hssfcell.StringCellValue;
                            }
                            if (text.Contains("[#") && text.Contains("("))
                            {
                                int num = text.IndexOf("[#");
                                int num2 = text.IndexOf("#]");
                                string oldValue = text.Substring(num, num2 - num + 2);
                                text = text.Replace(oldValue, "");
                                hssfcell.SetCellValue(text);
                            }
                            if (text.Contains("[#") && !text.Contains("("))
                            {
                                int length = text.IndexOf("[#");
                                string value = text.Substring(0, length);
                                hssfcell.SetCellValue(value);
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
        /// Row height is stored in twentieths of a point, so 360 raises every shorter row to 18
        /// points.
        /// </summary>
        private static void SetHeigth(int rowCount, HSSFSheet sheet)
        {
            for (int i = sheet.FirstRowNum; i <= rowCount; i++)
            {
                HSSFRow hssfrow = sheet.GetRow(i) as HSSFRow;
                if (hssfrow != null && hssfrow.Height < 360)
                {
                    hssfrow.Height = 360;
                }
            }
        }
    }
}
