/*
 * Response envelopes with message id, code and message. msgResHeader carries Data as a plain
 * string, while msgResHeader2 carries OK and NG check counts as a checkCountData object.
 */
namespace MisDataSaveDate
{
    public class msgResHeader
    {
        public string MsgId { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public string Data { get; set; }
    }
    public class msgResHeader2
    {
        public string MsgId { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public checkCountData Data { get; set; }
    }
    public class checkCountData {
        public int CheckCountOk { get; set; }
        public int CheckCountNg { get; set; }
    }
}
