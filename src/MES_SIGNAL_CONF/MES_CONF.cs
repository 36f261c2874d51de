/*
 * Rebuilds the MES signal configuration in SQL from an Excel workbook when the button is clicked.
 * LoadOpcData reads the MES-enabled stations from the database and the enabled rows of the
 * basic-variable sheet, the per-line-type template sheets and the device-type sheet. It expands
 * each station's template through UpdateOpTable into one table, then truncates and bulk-inserts
 * it. Only after that does it execute the alarm stored procedure and replace the device-type
 * mapping table. Every step reports to the text box through WriteLog.
 */
using MisDataSaveDate;
using NPOITest;
using MelteTra;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MES_SIGNAL_CONF
{
    public class MES_CONF : Form
    {
        /// <summary>
        /// 线体类型枚举
        /// 1-普通线体
        /// 2-库位线体
        /// 3-磨合库位线体
        /// 空值-默认按普通线体处理
        /// </summary>
        private enum LineType
        {
            /// <summary>
            /// These numbers are turned into text and compared with each station's 线体类型 value, so
            /// they must match what the station table stores.
            /// </summary>
            Normal = 1,      // 普通线体
            Storage = 2,     // 库位线体
            RunInStorage = 3 // 磨合库位线体
            // 不在枚举中的值也会按普通线体处理
        }

        // 工站模板映射字典：根据线体类型确定使用哪个信号表模板
        private static readonly Dictionary<LineType, string> LineTypeTemplateMapping = new Dictionary<LineType, string>
        {
            { LineType.Normal, "MES_信号表模板" },
            { LineType.Storage, "MES_信号表模板(库位)" },
            { LineType.RunInStorage, "MES_信号表模板(磨合库位)" }
        };

        private Button btn_ConfigToSql;
        private Label label_ReadExcel;
        private Label label_WriteSql;
        private TextBox txt_Msg;
        private Label label1;
        private System.ComponentModel.IContainer components = null;

        public MES_CONF()
        {
            InitializeComponent();
            // The labels show the workbook path and the connection string that every run of
            // LoadOpcData reads from and writes to.
            label_ReadExcel.Text = "读取位置：" + MisDataSaveDate.MesServerMisDataFun.BasicDataTableFile;
            label_WriteSql.Text = "写入位置：" + MesServerMisDataFun.ConnectionString_MES;
        }

        private void btn_ConfigToSql_Click(object sender, EventArgs e)
        {
            LoadOpcData();
            // An empty message adds a line holding only a timestamp, which separates one run from
            // the next in the log.
            WriteLog("");
        }

        public void WriteLog(string msg)
        {
            // Text is appended, not replaced, so the log keeps growing across runs until the form
            // closes.
            txt_Msg.Text += "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "]" + msg + "\r\n";
        }

        private void LoadOpcData()
        {
            DataTable dtAll = null;
            DataTable dt_Station;
            Select_Station(out dt_Station);

            /////////////调取基本变量
            DataTable dt_All_BasicVariable = new DataTable();
            // CopyToDataTable throws on an empty row array, so the copy is taken only when at
            // least one enabled row exists; otherwise the empty table is kept.
            if (ExeclHelper.ExcelToDataTable(MesServerMisDataFun.BasicDataTableFile, "MES_基本变量原始数据", true).Select("是否启用='1'").Length > 0)
                dt_All_BasicVariable = ExeclHelper.ExcelToDataTable(MesServerMisDataFun.BasicDataTableFile, "MES_基本变量原始数据", true).Select("是否启用='1'").CopyToDataTable();

            /////////////加载各线体类型的模板
            Dictionary<LineType, DataTable> dtTemplateDict = new Dictionary<LineType, DataTable>();
            foreach (var kv in LineTypeTemplateMapping)
            {
                // A failure on one template sheet is logged and does not stop the other sheets;
                // that line type is later skipped with a warning.
                try
                {
                    DataTable dtTemplate = ExeclHelper.ExcelToDataTable(MesServerMisDataFun.BasicDataTableFile, kv.Value, true);
                    DataRow[] enabledRows = dtTemplate.Select("是否启用='1'");
                    // A sheet with no enabled rows is left out of the dictionary, so its stations
                    // are treated the same as when loading failed.
                    if (enabledRows.Length > 0)
                    {
                        dtTemplateDict[kv.Key] = enabledRows.CopyToDataTable();
                    }
                }
                catch (Exception ex)
                {
                    WriteLog($"加载模板 [{kv.Value}] 失败: {ex.Message}");
                }
            }

            DataTable dtBasicVariableDeviceTypeMapping = ExeclHelper.ExcelToDataTable(MesServerMisDataFun.BasicDataTableFile, "设备类型对应表", true).Select("是否启用='1'").CopyToDataTable();

            // 使用普通线体模板作为基础
            dtAll = dtTemplateDict.ContainsKey(LineType.Normal) ? dtTemplateDict[LineType.Normal].Clone() : new DataTable();

            // 按线体类型分组处理（处理所有支持的线体类型）
            foreach (var kv in LineTypeTemplateMapping)
            {
                // For example Storage becomes "2", which is used in the exact-match filter below.
                string lineTypeValue = ((int)kv.Key).ToString();
                DataRow[] ops;

                // 普通线体需要特殊处理：匹配"非特殊类型"的工位（线体类型为空 或 不在特殊类型列表中）
                if (kv.Key == LineType.Normal)
                {
                    // 获取所有特殊类型值（除了Normal之外的所有类型）
                    var specialTypeValues = LineTypeTemplateMapping.Keys
                        .Where(lt => lt != LineType.Normal)
                        .Select(lt => (int)lt)
                        .ToList();

                    // 筛选出线体类型既不是空、也不是任何特殊类型值的工位
                    ops = dt_Station.AsEnumerable()
                        .Where(row =>
                        {
                            // Worked cases with special types {2,3}: "" → normal, "1" → normal,
                            // "7" → normal, "abc" → normal, "3" → excluded here and picked up by
                            // the RunInStorage pass.
                            string lt = row["线体类型"]?.ToString()?.Trim() ?? "";
                            if (string.IsNullOrEmpty(lt))
                                return true; // 空值也算普通线体
                            if (int.TryParse(lt, out int ltInt))
                                return !specialTypeValues.Contains(ltInt); // 不在特殊类型列表中
                            return true; // 无法解析的也算普通线体
                        })
                        .ToArray();
                }
                else
                {
                    // 特殊线体按精确匹配类型值
                    ops = dt_Station.Select($"线体类型 = '{lineTypeValue}'");
                }

                // Line types with no stations are skipped before the template check, so a missing
                // template only warns when stations actually need it.
                if (ops.Length == 0)
                    continue;

                if (!dtTemplateDict.ContainsKey(kv.Key))
                {
                    WriteLog($"警告: 线体类型 [{kv.Key}] 的模板未加载，跳过 {ops.Length} 个工位");
                    continue;
                }

                DataTable dt_BasicTable = dtTemplateDict[kv.Key];
                foreach (var op in ops)
                {
                    string 工位代码 = op["工位代码"].ToString();
                    string opName = op["工位名称"].ToString();
                    string ip = op["PLC"].ToString();
                    string 工位号 = op["工位号"].ToString();
                    string dbName = op["PLC代码"].ToString();

                    // Each station works on its own copy, so the shared template rows keep their
                    // "****" placeholders for the next station.
                    DataTable temp = dt_BasicTable.Copy();
                    UpdateOpTable(temp, 工位代码, 工位号, opName, ip, dbName);
                    // If the normal template was missing, dtAll starts with no columns, and Merge
                    // adds the incoming columns.
                    dtAll.Merge(temp);
                }
            }

            // 合并基础变量
            dtAll.Merge(dt_All_BasicVariable);
            // This name is also the SQL table that gets truncated and bulk-inserted below.
            dtAll.TableName = "MES_基本变量_原始数据";

            /////////////首先删除数据库里面的基本变量
            SqlOperation.ExecuteSql("truncate table " + dtAll.TableName, out string msg);
            // An empty message means success; a non-empty one is logged but the run carries on,
            // and the next line is written either way.
            if (msg != "") WriteLog("truncate table " + dtAll.TableName + "：" + msg);
            WriteLog("清空了数据库表：" + dtAll.TableName);

            /////////////将基本变量插入数据库
            SqlOperation.SqlbulkcopyInsert(dtAll, out string msg1);
            if (msg1 != "") WriteLog("写入数据库表 " + dtAll.TableName + "：" + msg1);
            WriteLog("写入数据库表：" + dtAll.TableName);

            /////////////自动生成报警点位
            WriteLog("开始生成报警点位...");
            // The procedure runs against the table just written, and each result row is expected
            // to hold 工位号 and 生成数量 for the log.
            SqlOperation.ExecuteSql("EXEC MES_基本变量_原始数据_报警数据_增加", out DataTable dtAlarmResult, out string alarmMsg);
            if (alarmMsg != "")
            {
                WriteLog("生成报警点位失败：" + alarmMsg);
            }
            else
            {
                if (dtAlarmResult != null && dtAlarmResult.Rows.Count > 0)
                {
                    foreach (DataRow row in dtAlarmResult.Rows)
                    {
                        WriteLog($"  {row["工位号"]}：生成 {row["生成数量"]} 条报警变量");
                    }
                }
                WriteLog("报警点位生成完成！");
            }

            /////////////处理设备类型对应表
            dtBasicVariableDeviceTypeMapping.TableName = "MES_基本变量设备类型对应表";
            // Same pattern as above: empty the table, then bulk-insert the enabled mapping rows
            // under this name.
            SqlOperation.ExecuteSql("truncate table " + dtBasicVariableDeviceTypeMapping.TableName, out string msg3);
            if (msg3 != "") WriteLog("truncate table " + dtBasicVariableDeviceTypeMapping.TableName + "：" + msg3);
            WriteLog("清空了数据库表：" + dtBasicVariableDeviceTypeMapping.TableName);

            SqlOperation.SqlbulkcopyInsert(dtBasicVariableDeviceTypeMapping, out string msg4);
            if (msg4 != "") WriteLog("清空了数据库表 " + dtBasicVariableDeviceTypeMapping.TableName + "：" + msg4);
            WriteLog("写入数据库表：" + dtBasicVariableDeviceTypeMapping.TableName);
        }

        /// <summary>
        /// Example: 工位代码 "12" pads to "0012", so TagID "OP****_Run" becomes "OP0012_Run"; codes of
        /// four or more characters are used unchanged. With 工位号 "OP10", 监控组 "Line" becomes
        /// "Line_OP10".
        /// </summary>
        private void UpdateOpTable(DataTable dt, string 工位代码, string 工位号, string opName, string ip, string dbName)
        {
            foreach (DataRow dr in dt.Rows)
            {
                string tag = dr["TagID"].ToString();
                dr["TagID"] = tag.Replace("****", 工位代码.PadLeft(4, '0'));
                dr["工位号"] = 工位号;
                dr["数据来源"] = opName;
                dr["IP"] = ip;
                dr["DbName"] = dbName;
                dr["监控组"] = dr["监控组"].ToString() + "_" + 工位号;
            }
        }

        public static void Select_Station(out DataTable dt)
        {
            // Only stations with 是否启用MES = 1 take part, ordered by 工位号; the error message from the
            // query is discarded.
            string sqlStr = " SELECT * FROM [MES_计划BOM_工位与名称] WHERE [是否启用MES] = 1 ORDER BY [工位号]";
            SqlOperation.ExecuteSql(sqlStr, out dt, out string msg);
        }

        public static void Select_OpTable_Alarm(out DataTable dt)
        {
            // Returns the rows of the basic-variable table whose type is 9, ordered by TagID.
            string sqlStr = " SELECT * FROM [MES_基本变量_原始数据] WHERE [type] = 9 ORDER BY [TagID]";
            SqlOperation.ExecuteSql(sqlStr, out dt, out string msg);
        }

        private void label1_Click(object sender, EventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Fixed-size dialog layout; btn_ConfigToSql is the only control wired to the
        /// load-and-write routine.
        /// </summary>
        private void InitializeComponent()
        {
            this.btn_ConfigToSql = new System.Windows.Forms.Button();
            this.label_ReadExcel = new System.Windows.Forms.Label();
            this.label_WriteSql = new System.Windows.Forms.Label();
            this.txt_Msg = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            //
            // btn_ConfigToSql
            //
            this.btn_ConfigToSql.Location = new System.Drawing.Point(487, 74);
            this.btn_ConfigToSql.Name = "btn_ConfigToSql";
            this.btn_ConfigToSql.Size = new System.Drawing.Size(161, 36);
            this.btn_ConfigToSql.TabIndex = 0;
            this.btn_ConfigToSql.Text = "重新将配置写入数据库";
            this.btn_ConfigToSql.UseVisualStyleBackColor = true;
            this.btn_ConfigToSql.Click += new System.EventHandler(this.btn_ConfigToSql_Click);
            //
            // label_ReadExcel
            //
            this.label_ReadExcel.AutoSize = true;
            this.label_ReadExcel.Location = new System.Drawing.Point(12, 16);
            this.label_ReadExcel.Name = "label_ReadExcel";
            this.label_ReadExcel.Size = new System.Drawing.Size(95, 12);
            this.label_ReadExcel.TabIndex = 1;
            this.label_ReadExcel.Text = "label_ReadExcel";
            //
            // label_WriteSql
            //
            this.label_WriteSql.AutoSize = true;
            this.label_WriteSql.Location = new System.Drawing.Point(12, 42);
            this.label_WriteSql.Name = "label_WriteSql";
            this.label_WriteSql.Size = new System.Drawing.Size(89, 12);
            this.label_WriteSql.TabIndex = 1;
            this.label_WriteSql.Text = "label_WriteSql";
            //
            // txt_Msg
            //
            this.txt_Msg.Location = new System.Drawing.Point(14, 116);
            this.txt_Msg.Multiline = true;
            this.txt_Msg.Name = "txt_Msg";
            this.txt_Msg.Size = new System.Drawing.Size(634, 316);
            this.txt_Msg.TabIndex = 2;
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 70);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(335, 36);
            this.label1.TabIndex = 3;
            this.label1.Text = "使用到数据库的表：\r\n读取：MES_计划BOM_工位与名称（[是否启用MES] = 1）\r\n写入：MES_基本变量_原始数据、MES_基本变量设备类型对应表";
            this.label1.Click += new System.EventHandler(this.label1_Click);
            //
            // MES_CONF
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(660, 437);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txt_Msg);
            this.Controls.Add(this.label_WriteSql);
            this.Controls.Add(this.label_ReadExcel);
            this.Controls.Add(this.btn_ConfigToSql);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "MES_CONF";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MES监控系统信号配置";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
