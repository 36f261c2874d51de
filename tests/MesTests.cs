using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using MelteTra;
using MES_SIGNAL_CONF;
using MisDataSaveDate;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MES.Tests
{
    public class MesTests
    {
        static readonly InitServer Server = new InitServer(MesServerMisDataFun.Url_WebApi);
        static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "MES.log");

        static JObject Post(string path, string json)
        {
            GC.KeepAlive(Server);
            using (var client = new HttpClient())
            {
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                return JObject.Parse(client.PostAsync(MesServerMisDataFun.Url_WebApi + path, content).Result.Content.ReadAsStringAsync().Result);
            }
        }

        static string CheckData(string msgId, string op, string engine, int quality) =>
            new JObject
            {
                ["MsgId"] = msgId, ["OpCode"] = op, ["ProductionCode"] = engine, ["ScanTime"] = "2026-12-11 10:00:00", ["CheckPerson"] = "P01", ["QualityMark"] = quality,
                ["CheckData"] = new JArray(
                    new JObject { ["CheckCode"] = "C1", ["CheckName"] = "泄漏量", ["StandardValue"] = "0", ["MinValue"] = "0", ["MaxValue"] = "5", ["CheckValue"] = "2.1", ["Unit"] = "ml/min", ["QualityMark"] = quality },
                    new JObject { ["CheckCode"] = "C2", ["CheckName"] = "压力", ["StandardValue"] = "200", ["MinValue"] = "190", ["MaxValue"] = "210", ["CheckValue"] = "201", ["QualityMark"] = 1 })
            }.ToString();

        static DataTable Query(string sql)
        {
            Assert.True(SqlOperation.ExecuteSql(sql, out DataTable dt, out string errorMessage), errorMessage);
            return dt;
        }

        static string NewLogLines(long from)
        {
            using (var fs = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Position = from;
                return new StreamReader(fs).ReadToEnd();
            }
        }

        static long LogLength() => File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        [Fact]
        public void UuidUtil_and_GetTimeStamp()
        {
            Assert.NotEqual(Analysis_MOM_Msg.UuidUtil(), Analysis_MOM_Msg.UuidUtil());
            Assert.True(Guid.TryParse(Analysis_MOM_Msg.UuidUtil(), out _));
            long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Assert.InRange(Analysis_MOM_Msg.GetTimeStamp(), before, before + 2);
        }

        [Fact]
        public void SqlOperation_writes_and_reads_the_MES_database()
        {
            string engine = Guid.NewGuid().ToString("N").Substring(0, 20);
            var id = new SqlParameter("@Id_tagCF", 0) { Direction = ParameterDirection.Output };
            Assert.True(SqlOperation.ExecuteStoredProcedure("测量数据合格索引_增加_测试设备", new[] {
                new SqlParameter("@EngineID", engine), new SqlParameter("@工位号", "OP010"), new SqlParameter("@操作者工号", new string('工', 5000)),
                new SqlParameter("@扫码时间", "2026-12-11"), new SqlParameter("@合格标志", 2), id }, out string err), err);
            DataTable head = Query($"SELECT * FROM [测量数据合格索引] WHERE [Id_tagCF] = {id.Value}");
            Assert.Equal(engine, head.Rows[0]["EngineID"]);
            Assert.Equal(5000, head.Rows[0]["操作者工号"].ToString().Length);

            Assert.True(SqlOperation.ExecuteStoredProcedure("ALDETOR_测量数据合格_查询测试次数_测试设备",
                new[] { new SqlParameter("@EngineID", engine), new SqlParameter("@工位号", "OP010") }, out DataSet ds, out err), err);
            Assert.Equal(new object[] { 0L, 1L }, ds.Tables[0].Rows[0].ItemArray);

            var dt = new DataTable("MES_基本变量设备类型对应表");
            dt.Columns.Add("设备类型");
            dt.Columns.Add("监控组");
            dt.Rows.Add(engine, "A");
            dt.Rows.Add(engine, null);
            Assert.True(SqlOperation.SqlbulkcopyInsert(dt, out err), err);
            Assert.True(SqlOperation.ExecuteSql($"SELECT [监控组] FROM [MES_基本变量设备类型对应表] WHERE [设备类型] = '{engine}'; SELECT 1", out ds, out err), err);
            Assert.Equal(new object[] { "A", DBNull.Value }, ds.Tables[0].Rows.Cast<DataRow>().Select(r => r[0]));
            Assert.Equal(2, ds.Tables.Count);
            Assert.True(SqlOperation.ExecuteSql($"DELETE FROM [MES_基本变量设备类型对应表] WHERE [设备类型] = '{engine}'", out err), err);
        }

        [Fact]
        public void SqlOperation_returns_errors_in_errorMessage()
        {
            Assert.False(SqlOperation.ExecuteSql("SELECT * FROM [不存在的表]", out DataTable dt, out string err));
            Assert.Null(dt);
            Assert.Contains("no such table: 不存在的表", err);
            Assert.False(SqlOperation.ExecuteStoredProcedure("不存在的过程", new SqlParameter[0], out err));
            Assert.Contains("不存在的过程", err);
            var dt2 = new DataTable("不存在的表") { Columns = { "x" } };
            dt2.Rows.Add("1");
            Assert.False(SqlOperation.SqlbulkcopyInsert(dt2, out err));
            Assert.Contains("不存在的表", err);
        }

        [Fact]
        public void OnlineCheckData_stores_the_check_and_hands_over_to_the_PLC()
        {
            string engine = Guid.NewGuid().ToString("N").Substring(0, 20);
            long log = LogLength();
            JObject res = Post("/OnlineCheckData", CheckData("m-op040", "OP040", engine, 1));
            Assert.Equal("200", (string)res["Code"]);
            Assert.Equal("m-op040", (string)res["MsgId"]);
            DataTable items = Query($"SELECT i.[TagID], i.[TagValue], i.[Id_tagCF] = h.[Id_tagCF] FROM [测量数据合格] i JOIN [测量数据合格索引] h ON h.[EngineID] = i.[EngineID] WHERE i.[EngineID] = '{engine}' AND i.[工位号] = 'OP040' ORDER BY i.[TagID]");
            Assert.Equal(new object[] { "C1", "2.1", 1L }, items.Rows[0].ItemArray);
            Assert.Equal("C2", items.Rows[1]["TagID"]);
            Assert.Contains("OP040 - [INFO][MIS] MES工作完成！", NewLogLines(log));

            log = LogLength();
            Assert.Equal("200", (string)Post("/OnlineCheckData", new JObject { ["MsgId"] = "m0", ["OpCode"] = "OP020", ["ProductionCode"] = engine }.ToString())["Code"]);
            string lines = NewLogLines(log);
            Assert.Contains("OP020 发动机 " + engine + " 检测数据未保存", lines);
            Assert.DoesNotContain("MES工作完成！", lines);

            log = LogLength();
            Assert.Equal("200", (string)Post("/OnlineCheckData", CheckData("m-op020", "OP020", engine, 1))["Code"]);
            lines = NewLogLines(log);
            Assert.Contains("OP020 发动机 " + engine + " 检测数据已保存", lines);
            Assert.Contains("OP020 - [INFO][MIS] MES工作完成！", lines);
        }

        [Fact]
        public void OnlineCheckDataCount_counts_OK_and_NG_of_one_engine_at_one_station()
        {
            string engine = Guid.NewGuid().ToString("N").Substring(0, 20);
            Post("/OnlineCheckData", CheckData("m1", "OP020", engine, 1));
            Post("/OnlineCheckData", CheckData("m2", "OP020", engine, 2));
            Post("/OnlineCheckData", CheckData("m3", "OP020", engine, 2));
            Post("/OnlineCheckData", CheckData("m4", "OP010", engine, 2));
            string count = new JObject { ["MsgId"] = "c1", ["OpCode"] = "OP020", ["ProductionCode"] = engine }.ToString();
            JObject res = Post("/OnlineCheckDataCount", count);
            Assert.Equal("200", (string)res["Code"]);
            Assert.Equal("{\"CheckCountOk\":1,\"CheckCountNg\":2}", res["Data"].ToString(Formatting.None));
            Assert.Equal("{\"CheckCountOk\":0,\"CheckCountNg\":0}", Post("/OnlineCheckDataCount", count.Replace(engine, "NOENGINE"))["Data"].ToString(Formatting.None));
        }

        [Theory]
        [InlineData("", "参数格式不正确！")]
        [InlineData("{\"MsgId\":\"\",\"OpCode\":\"OP040\",\"ProductionCode\":\"E1\"}", "参数MsgId为空！")]
        [InlineData("{\"MsgId\":\"m\",\"OpCode\":\"\",\"ProductionCode\":\"E1\"}", "参数OpCode为空！")]
        [InlineData("{\"MsgId\":\"m\",\"OpCode\":\"OP040\",\"ProductionCode\":\"\"}", "参数ProductionCode为空！")]
        public void OnlineCheckData_rejects_bad_requests(string body, string message)
        {
            JObject res = Post("/OnlineCheckData", body);
            Assert.Equal("500", (string)res["Code"]);
            Assert.Equal(message, (string)res["Message"]);
        }

        [Fact]
        public void ReceivePrintTask_sends_the_label_to_the_printer()
        {
            var printer = new TcpListener(System.Net.IPAddress.Parse(MesServerMisDataFun.Printer_IP), MesServerMisDataFun.Printer_Port);
            printer.Start();
            try
            {
                var received = printer.AcceptTcpClientAsync().ContinueWith(t => new StreamReader(t.Result.GetStream()).ReadToEnd());
                JObject res = Post("/ReceivePrintTask", "{\"printTemplete\":\"T1\",\"productCode\":\"E123\",\"printDate\":\"2026-12-11\"}");
                Assert.Equal("200", (string)res["Code"]);
                Assert.True(received.Wait(5000));
                Assert.Equal("MARK|T1|E123,2026-12-11", received.Result);
            }
            finally
            {
                printer.Stop();
            }
        }

        [Fact]
        public void ReceivePrintTask_reports_an_offline_printer()
        {
            JObject res = Post("/ReceivePrintTask", "{\"printTemplete\":\"T1\",\"productCode\":\"E123\",\"printDate\":\"2026-12-11\"}");
            Assert.Equal("500", (string)res["Code"]);
            Assert.StartsWith("发送打印数据失败:", res["Message"].ToString());
        }

        [Fact]
        public void MES_CONF_button_writes_the_signal_configuration()
        {
            using (var form = new MES_CONF())
            {
                form.Show();
                var button = (Button)typeof(MES_CONF).GetField("btn_ConfigToSql", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                var log = (TextBox)typeof(MES_CONF).GetField("txt_Msg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                button.PerformClick();
                DataTable first = Query("SELECT * FROM [MES_基本变量_原始数据] ORDER BY [TagID]");
                button.PerformClick();
                DataTable second = Query("SELECT * FROM [MES_基本变量_原始数据] ORDER BY [TagID]");

                MES_CONF.Select_Station(out DataTable stations);
                Assert.Equal(new[] { "OP010", "OP020", "OP030", "OP040", "OP050" }, stations.Rows.Cast<DataRow>().Select(r => r["工位号"]));
                foreach (string op in new[] { "OP010", "OP020", "OP030", "OP040", "OP050" })
                    Assert.Contains($"  {op}：生成 1 条报警变量", log.Text);
                Assert.Contains("报警点位生成完成！", log.Text);
                Assert.Contains("写入数据库表：MES_基本变量设备类型对应表", log.Text);
                Assert.DoesNotContain("警告", log.Text);

                Assert.Equal(first.Rows.Count, second.Rows.Count);
                DataRow signal = second.Select("[TagID] = '0040_EngineGetOver'").Single();
                Assert.Equal(new object[] { "OP040", "气密检测", "127.0.0.1", "DB40", "流程_OP040" }, new[] { "工位号", "数据来源", "IP", "DbName", "监控组" }.Select(c => signal[c]));
                Assert.Single(second.Select("[TagID] = '0050_磨合中'"));
                Assert.Single(second.Select("[TagID] = '0030_库位占用'"));
                Assert.Single(second.Select("[TagID] = 'MES_心跳'"));
                Assert.Empty(second.Select("[TagID] LIKE '%备用'"));

                MES_CONF.Select_OpTable_Alarm(out DataTable alarms);
                Assert.Equal(new object[] { "0010_设备故障_报警", "0020_设备故障_报警", "0030_库位故障_报警", "0040_设备故障_报警", "0050_磨合故障_报警" },
                    alarms.Rows.Cast<DataRow>().Select(r => r["TagID"]));
                Assert.Equal(new object[] { "库位", "拧紧机", "磨合台" }, Query("SELECT [设备类型] FROM [MES_基本变量设备类型对应表] ORDER BY [设备类型]").Rows.Cast<DataRow>().Select(r => r[0]));
            }
        }
    }
}
