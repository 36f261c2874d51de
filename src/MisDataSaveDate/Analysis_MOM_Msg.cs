/*
 * Request handlers each take a JSON body and the calling url. Each logs the raw body through a
 * stored procedure, deserializes it into a request class and checks the required fields for "".
 * Each then does its work and returns a serialized response header: Code "200" on success, or
 * "500" with the error text. OnlineCheckData stores a measurement header and one row per check
 * item linked by the header's output id, then reads PLC state through MesServerWork.MIS_BASE to
 * decide whether to write completion signals. OnlineCheckDataCount returns OK/NG counts, and
 * ReceivePrintTask sends a text command to the printer over TCP.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Web.Http;
using MyLog4Net;
using DataLinkMesWork;
using MelteTra;
using System.Data.SqlClient;
using System.Net.Http;
using System.Net.Sockets;

namespace MisDataSaveDate
{
    public  class Analysis_MOM_Msg
    {
        public static string UuidUtil()
        {
            // Guid.ToString() uses the "D" format: 32 hex digits in five hyphen-separated groups,
            // 36 characters in all.
            string val = Guid.NewGuid().ToString();
            return val;
        }

        //获取当前时间戳 秒
        public static Int64 GetTimeStamp()
        {
            // Seconds since the Unix epoch. Using UtcNow means the local time zone does not shift
            // the result.
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Convert.ToInt64 rounds the double to the nearest whole number, with halves going to
            // even. So 12.5 s gives 12 and 12.6 s gives 13.
            return Convert.ToInt64(ts.TotalSeconds);
        }

        public static string OnlineCheckData(string url,[FromBody] JObject jobj)
        {
            // The response starts as success with empty fields. Only a null body or a caught
            // exception changes Code to "500".
            msgResHeader resHead = new msgResHeader();
            resHead.MsgId = "";
            resHead.Message = "";
            resHead.Code = "200";
            resHead.Data = "";

            string errMsg = "";

            // A null body returns here, before the request-log call, so such requests are not
            // written to that log.
            if (jobj == null)
            {
                resHead.Code = "500";
                resHead.Message = "参数格式不正确！";

                string js = JsonConvert.SerializeObject(resHead);
                MyLogHelper.Info("接收检测数据_res", js);
                return js;
            }

            try
            {
                string sObj = jobj.ToString();
                // Request time is local time, formatted with milliseconds.
                string requestTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                SqlParameter[] sqlParameters1 = new SqlParameter[] {
                                    new SqlParameter("@接口地址", url),
                                    new SqlParameter("@接口类型", 2),
                                    new SqlParameter("@请求内容",sObj),
                                     new SqlParameter("@请求时间", requestTime),

                };
                DataTable dt = null;
                // A failure here does not stop the request: neither the result nor errMsg is
                // checked before errMsg is reused by the next procedure call.
                SqlOperation.ExecuteStoredProcedure("接口_IOT接口交互日志_请求记录", sqlParameters1, out dt, out errMsg);


                // Properties missing from the JSON keep the class defaults: "" for strings, 1 for
                // QualityMark and an empty CheckData list. The checks for "" below therefore also
                // catch fields that are absent.
                OnlineCheckData msgObj = JsonConvert.DeserializeObject<OnlineCheckData>(sObj);
                if (msgObj.MsgId == "")
                {
                    throw new Exception("参数MsgId为空！");
                }
                // MsgId is copied before the remaining checks, so a 500 caused by a blank OpCode
                // or ProductionCode still echoes the caller's MsgId.
                resHead.MsgId = msgObj.MsgId;
                
                if (msgObj.OpCode == "")
                {
                    throw new Exception("参数OpCode为空！");
                }
                if (msgObj.ProductionCode == "")
                {
                    throw new Exception("参数ProductionCode为空！");
                }

                string opCode = msgObj.OpCode;
                int Id_tagCF = 0;

                SqlParameter[] sqlParameters = new SqlParameter[]
                {
                    new SqlParameter("@EngineID", msgObj.ProductionCode),
                    new SqlParameter("@工位号", opCode),
                    new SqlParameter("@操作者工号", msgObj.CheckPerson),
                    new SqlParameter("@扫码时间", msgObj.ScanTime),
                    new SqlParameter("@合格标志", msgObj.QualityMark),
                    new SqlParameter("@Id_tagCF",Id_tagCF)
                };
                // Id_tagCF is sent as 0 but marked Output, so the procedure writes the new header
                // id back into sqlParameters[5].Value. Index 5 must stay in step with the position
                // of @Id_tagCF in the array.
                sqlParameters[5].Direction = ParameterDirection.Output;

                SqlOperation.ExecuteStoredProcedure("测量数据合格索引_增加_测试设备", sqlParameters, out errMsg);
                // Success is judged only by errMsg being empty; the bool returned by the call is
                // not read.
                if (errMsg!="")
                {
                    throw new Exception(errMsg);
                }
                // The output value is read back through ToString and parsed. Every detail row
                // below is linked to the header through this id.
                Id_tagCF = Convert.ToInt32(sqlParameters[5].Value.ToString());

                List<OnlineCheckData_CheckData> checkDataList = msgObj.CheckData;
                // Each check item becomes one detail row tied to the header id. If one insert
                // fails, the loop stops with an exception. No shared transaction is opened here,
                // so the header and any earlier rows are not undone by this code.
                for (int i=0;i< checkDataList.Count;i++)
                {
                    OnlineCheckData_CheckData checkData = checkDataList[i];

                    sqlParameters = new SqlParameter[]
                    {
                        new SqlParameter("@Id_tagCF", Id_tagCF),
                        new SqlParameter("@EngineID", msgObj.ProductionCode),
                        new SqlParameter("@TagID", checkData.CheckCode),
                        new SqlParameter("@TagValue", checkData.CheckValue),
                        new SqlParameter("@IsGoodBad", checkData.QualityMark),
                        new SqlParameter("@工位号", opCode),
                        new SqlParameter("@理论值", checkData.StandardValue),
                        new SqlParameter("@上限值", checkData.MaxValue),
                        new SqlParameter("@下限值", checkData.MinValue),
                        new SqlParameter("@测量项目", checkData.CheckName),
                        new SqlParameter("@测量单位", checkData.Unit),
                    };
                    SqlOperation.ExecuteStoredProcedure("测量数据合格_增加_测试设备", sqlParameters, out errMsg);
                    if (errMsg != "")
                    {
                        throw new Exception(errMsg);
                    }

                }

                bool bxOK;
                // The completion signals are written only when this read reports true through
                // bxOK. Otherwise the data is stored and nothing is signalled.
                MesServerWork.MIS_BASE.Read_EngineGetOver_PLC(opCode,out bxOK);
               if (bxOK)
                {
                    // Station OP040 skips the CheckAllFinish query and writes both signals
                    // straight away.
                    if (opCode== "OP040")
                    {
                        MesServerWork.MIS_BASE.Write_MesReadOver(opCode, true);
                        MesServerWork.MIS_BASE.Write_MesWorkFinish(opCode, true);
                        MisDataFunDll.MisDataFun.LogRecording_OP(opCode, "INFO", "MIS", "MES保存数据完成！");
                        MisDataFunDll.MisDataFun.LogRecording_OP(opCode, "INFO", "MIS", "MES工作完成！");
                    }
                    else
                    {
                        // Only the first row is read. If its result column is "1", both signals
                        // are written and msg is logged. Any other value just logs msg, as does a
                        // null table or one with no rows, where msg keeps the default text set
                        // below.
                        DataTable dt1 = MisDataFunDll.MisDataFun.CheckAllFinish(opCode, msgObj.ProductionCode, 2);
                        string msg = "查询PLC流程出错";

                        if (dt1 != null && dt1.Rows.Count > 0)
                        {
                            string result = dt1.Rows[0]["result"].ToString();
                            msg = dt1.Rows[0]["msg"].ToString();
                            if (result == "1")
                            {
                                // 2、PLC回读成功信号；3、MES数据保存完成；4、MES工作完成信号
                                MesServerWork.MIS_BASE.Write_MesReadOver(opCode, true);
                                MesServerWork.MIS_BASE.Write_MesWorkFinish(opCode, true);
                                MisDataFunDll.MisDataFun.LogRecording_OP(opCode, "INFO", "MIS", msg);
                                MisDataFunDll.MisDataFun.LogRecording_OP(opCode, "INFO", "MIS", "MES保存数据完成！");
                                MisDataFunDll.MisDataFun.LogRecording_OP(opCode, "INFO", "MIS", "MES工作完成！");
                            }
                            else
                            {
                                MisDataFunDll.MisDataFun.LogRecording_OP(opCode, "INFO", "MIS", msg);
                            }
                        }
                        else
                        {
                            MisDataFunDll.MisDataFun.LogRecording_OP(opCode, "INFO", "MIS", msg);
                        }
                    }

                }



            }
            catch (Exception ex)
            {
                resHead.Code = "500";
                resHead.Message = ex.Message;

                // Errors are logged under "All" rather than a station code, since opCode is only
                // set inside the try block.
                MisDataFunDll.MisDataFun.LogRecording_OP("All", "ERROR", "MIS", ex.Message);
            }

            // The response is serialized and logged on both the success and the error path.
            string js1 = JsonConvert.SerializeObject(resHead);
            MyLogHelper.Info("接收检测数据_res", js1);
            return js1;
        }

        public static string OnlineCheckDataCount(string url, [FromBody] JObject jobj)
        {
            msgResHeader2 resHead = new msgResHeader2();
            resHead.MsgId = "";
            resHead.Message = "";
            resHead.Code = "200";
            // Data is created with zero counts, so an error or an empty result still returns both
            // count fields as 0.
            resHead.Data = new checkCountData();
            resHead.Data.CheckCountOk = 0;
            resHead.Data.CheckCountNg = 0;

            string errMsg = "";

            if (jobj == null)
            {
                resHead.Code = "500";
                resHead.Message = "参数格式不正确！";

                string js = JsonConvert.SerializeObject(resHead);
                MyLogHelper.Info("接收查询检测次数_res", js);
                return js;
            }

            try
            {
                string sObj = jobj.ToString();
                string requestTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                SqlParameter[] sqlParameters1 = new SqlParameter[] {
                                    new SqlParameter("@接口地址", url),
                                    new SqlParameter("@接口类型", 2),
                                    new SqlParameter("@请求内容",sObj),
                                     new SqlParameter("@请求时间", requestTime),

                };
                DataTable dt = null;
                SqlOperation.ExecuteStoredProcedure("接口_IOT接口交互日志_请求记录", sqlParameters1, out dt, out errMsg);


                // The same OnlineCheckData class is reused; only MsgId, OpCode and ProductionCode
                // are read here.
                OnlineCheckData msgObj = JsonConvert.DeserializeObject<OnlineCheckData>(sObj);
                if (msgObj.MsgId == "")
                {
                    throw new Exception("参数MsgId为空！");
                }
                resHead.MsgId = msgObj.MsgId;

                if (msgObj.OpCode == "")
                {
                    throw new Exception("参数OpCode为空！");
                }
                if (msgObj.ProductionCode == "")
                {
                    throw new Exception("参数ProductionCode为空！");
                }

                SqlParameter[] sqlParameters = new SqlParameter[]
                {
                    new SqlParameter("@EngineID", msgObj.ProductionCode),
                    new SqlParameter("@工位号", msgObj.OpCode)
                };

                // dt from the log call is overwritten with this query's result.
                SqlOperation.ExecuteStoredProcedure("ALDETOR_测量数据合格_查询测试次数_测试设备", sqlParameters, out dt, out errMsg);
                if (errMsg != "")
                {
                    throw new Exception(errMsg);
                }
                // Only the first row's OK and NG columns are used. A DBNull there makes
                // Convert.ToInt32 throw, which the catch turns into a 500 response.
                if (dt != null && dt.Rows.Count>0)
                {
                    resHead.Data.CheckCountOk = Convert.ToInt32(dt.Rows[0]["OK"]);
                    resHead.Data.CheckCountNg = Convert.ToInt32(dt.Rows[0]["NG"]);
                }
             

            }
            catch (Exception ex)
            {
                // Unlike OnlineCheckData, this handler does not call LogRecording_OP on error.
                resHead.Code = "500";
                resHead.Message = ex.Message;
            }

            string js1 = JsonConvert.SerializeObject(resHead);
            MyLogHelper.Info("接收查询检测次数_res", js1);
            return js1;
        }

        public static string ReceivePrintTask(string url, [FromBody] JObject jobj)
        {
            msgResHeader resHead = new msgResHeader();
            resHead.MsgId = "";
            resHead.Message = "";
            resHead.Code = "200";
            resHead.Data = "";

            string errMsg = "";

            if (jobj == null)
            {
                resHead.Code = "500";
                resHead.Message = "参数格式不正确！";

                string js = JsonConvert.SerializeObject(resHead);
                MyLogHelper.Info("接收打印任务_res", js);
                return js;
            }


            try
            {
                string sObj = jobj.ToString();
                string requestTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                SqlParameter[] sqlParameters1 = new SqlParameter[] {
                                    new SqlParameter("@接口地址", url),
                                    new SqlParameter("@接口类型", 2),
                                    new SqlParameter("@请求内容",sObj),
                                     new SqlParameter("@请求时间", requestTime),

                };
                DataTable dt = null;
                SqlOperation.ExecuteStoredProcedure("接口_IOT接口交互日志_请求记录", sqlParameters1, out dt, out errMsg);


                // PrintTaskData defaults every field to "", so the checks below reject fields that
                // are absent as well as fields that are blank.
                PrintTaskData msgObj = JsonConvert.DeserializeObject<PrintTaskData>(sObj);
               
                if (msgObj.printTemplete == "")
                {
                    throw new Exception("参数printTemplete为空！");
                }
                if (msgObj.productCode == "")
                {
                    throw new Exception("参数productCode为空！");
                }

                if (msgObj.printDate == "")
                {
                    throw new Exception("参数printDate为空！");
                }

                // Command layout: "MARK|" + template + "|" + product code + "," + print date. For
                // example, template T1, code P001 and date d produce "MARK|T1|P001,d".
                string strSend = "MARK|" + msgObj.printTemplete + "|" + msgObj.productCode+","+msgObj.printDate;

                // A new TCP socket is opened for each request, to the endpoint set in
                // MesServerMisDataFun.Printer_IP and Printer_Port.
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                try
                {
                    socket.Connect(MesServerMisDataFun.Printer_IP, MesServerMisDataFun.Printer_Port);
                    if (socket.Connected)
                    {
                        // The command is sent as raw UTF-8 bytes, with no terminator or length
                        // prefix added.
                        byte[] datasend = Encoding.UTF8.GetBytes(strSend);
                        socket.Send(datasend, 0, datasend.Length, SocketFlags.None);
                    }
                    else
                    {
                        throw new Exception("连接打印机失败");
                    }


                }
                catch (Exception ex)
                {
                    // Any connect or send error is rewrapped with a prefix and passes to the outer
                    // catch as a 500, skipping the shutdown block below.
                    throw new Exception("发送打印数据失败:" + ex.Message);
                }
                // Shutdown then Close(100), which waits up to 100 seconds for queued data to be
                // sent. Errors here are swallowed, so a send that succeeded still returns 200.
                try
                {
                    if (socket.Connected)
                    {
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close(100);
                    }

                }
                catch (Exception)
                {

                }



            }
            catch (Exception ex)
            {
                resHead.Code = "500";
                resHead.Message = ex.Message;
            }

            // The response is serialized and logged on both the success and the error path, as in
            // the other handlers.
            string js1 = JsonConvert.SerializeObject(resHead);
            MyLogHelper.Info("接收打印任务_res", js1);
            return js1;
        }




    }
}
