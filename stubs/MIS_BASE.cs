// 替身（stand-in）：工位 PLC（MesServerWork.MIS_BASE）。PLC 是现场设备，这里没有；
// 读“发动机到位”总是回答到位，每次写信号打印一行，如 "PLC OP040 MesWorkFinish=True"。
using System;

namespace MesServerWork
{
    /// <summary>
    /// 工位 PLC 读写（替身）
    /// </summary>
    public static class MIS_BASE
    {
        /// <summary>
        /// 读取发动机到位信号
        /// </summary>
        public static void Read_EngineGetOver_PLC(string opCode, out bool bxOK)
        {
            bxOK = true;
            Console.WriteLine("PLC " + opCode + " EngineGetOver=" + bxOK);
        }

        /// <summary>
        /// 写 MES 回读完成信号
        /// </summary>
        public static void Write_MesReadOver(string opCode, bool value)
        {
            Console.WriteLine("PLC " + opCode + " MesReadOver=" + value);
        }

        /// <summary>
        /// 写 MES 工作完成信号
        /// </summary>
        public static void Write_MesWorkFinish(string opCode, bool value)
        {
            Console.WriteLine("PLC " + opCode + " MesWorkFinish=" + value);
        }
    }
}
