using System.Collections.Generic;

namespace MisDataSaveDate
{
    public class OnlineCheckData
    {
        /// <summary>
        /// 说明	必填	数据规范	长度	是否有字典
        /// 唯一标识的消息ID，发送方需保证唯一性	必填 	字符串唯一	36 	否
        /// </summary>
        public string MsgId { get; set; } = "";

        /// <summary>
        /// 工位编码	必填 	字符串	10 	否
        /// </summary>
        public string OpCode { get; set; } = "";

        /// <summary>
        /// 产品码	必填 	字符串	20 	否
        /// </summary>
        public string ProductionCode { get; set; } = "";

        /// <summary>
        /// 扫码时间	必填 	字符串，yyyy-MM-dd HH:mm:ss	20 	否
        /// </summary>
        public string ScanTime { get; set; } = "";

        /// <summary>
        /// 操作人工号	必填 	字符串	32 	否
        /// </summary>
        public string CheckPerson { get; set; } = "";

        /// <summary>
        /// 检测结果	必填	1-OK 2-NG	1 	是
        /// </summary>
        public int QualityMark { get; set; } = 1;

        /// <summary>
        /// 检测数据明细
        /// </summary>
        public List<OnlineCheckData_CheckData> CheckData { get; set; } = new List<OnlineCheckData_CheckData>();


    }

    public class OnlineCheckData_CheckData {
        /// <summary>
        /// 说明	必填	数据规范	长度	是否有字典
        /// 检测编码	必填 	字符串	10 	否
        /// </summary>
        public string CheckCode { get; set; } = "";

        /// <summary>
        /// 检测名称	必填	字符串	50 	否
        /// </summary>
        public string CheckName { get; set; } = "";

        /// <summary>
        /// 标准值	必填 	字符串	20 	否
        /// </summary>
        public string StandardValue { get; set; } = "";

        /// <summary>
        /// 最小值	必填	字符串	20 	否
        /// </summary>
        public string MinValue { get; set; } = "";

        /// <summary>
        /// 最大值 	必填	字符串	20 	否
        /// </summary>
        public string MaxValue { get; set; } = "";

        /// <summary>
        /// 检测值	必填 	字符串	20 	否
        /// </summary>
        public string CheckValue { get; set; } = "";

        /// <summary>
        /// 检测单位	必填 	字符串	10 	否
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// 检测结果	必填	1-OK 2-NG	1 	是
        /// </summary>
        public int QualityMark { get; set; } = 1;



    }

    public class PrintTaskData
    {
        /// <summary>
        /// 说明	必填	数据规范	长度	是否有字典
        /// 打印模板名	必填	字符串	20	否
        /// </summary>
        public string printTemplete { get; set; } = "";
        /// <summary>
        /// 条码	必填	字符串	20	否
        /// </summary>
        public string productCode { get; set; } = "";
        /// <summary>
        /// 生产时间	必填	字符串	20	否
        /// </summary>
        public string printDate { get; set; } = "";



    }
}
