/*
 * Reads one named worksheet of an .xls or .xlsx file into a DataTable of text cells;
 * WorkbookFactory picks the format from the stream. The first physical row sets the column count.
 * With isFirstRowColumn its cells become the column names; otherwise the names are Column1,
 * Column2 and so on.
 */
using System.Data;
using System.IO;
using NPOI.SS.UserModel;

namespace NPOITest
{
    /// <summary>
    /// Excel 读取（NPOI，.xls / .xlsx）
    /// </summary>
    public static class ExeclHelper
    {
        /// <summary>
        /// 将工作表读入 DataTable，单元格按文本读取
        /// </summary>
        /// <param name="fileName">文件路径</param>
        /// <param name="sheetName">工作表名</param>
        /// <param name="isFirstRowColumn">第一行是否为列名</param>
        /// <returns>数据表</returns>
        public static DataTable ExcelToDataTable(string fileName, string sheetName, bool isFirstRowColumn)
        {
            DataTable data = new DataTable(sheetName);
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                ISheet sheet = WorkbookFactory.Create(fs).GetSheet(sheetName);
                IRow first = sheet.GetRow(sheet.FirstRowNum);
                for (int j = 0; j < first.LastCellNum; j++)
                    data.Columns.Add(isFirstRowColumn ? first.GetCell(j)?.ToString() : "Column" + (j + 1));

                // Example: with FirstRowNum 0 and a header row, data rows run from 1 to LastRowNum
                // inclusive.
                for (int i = sheet.FirstRowNum + (isFirstRowColumn ? 1 : 0); i <= sheet.LastRowNum; i++)
                {
                    IRow row = sheet.GetRow(i);
                    // Rows that NPOI has no record of are skipped, so gaps add no DataRow.
                    if (row == null)
                        continue;
                    DataRow dr = data.NewRow();
                    // Cells beyond the first row's width are dropped.
                    for (int j = 0; j < data.Columns.Count; j++)
                        dr[j] = row.GetCell(j)?.ToString();
                    data.Rows.Add(dr);
                }
            }
            return data;
        }
    }
}
