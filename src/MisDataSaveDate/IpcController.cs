/*
 * Exposes three POST endpoints that take a raw JSON body and pass it, with a name built from
 * headUrl and the action method's own name, to a matching static method on Analysis_MOM_Msg. The
 * string that method returns becomes the UTF-8 application/json response body.
 */
using MesServerWork;
using System.Text;
using System.Net.Http;
using System.Web.Http;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using MyLog4Net;


namespace MisDataSaveDate
{
    public   class IpcController : ApiController
    {
        /// <summary>
        /// Prefix for the name handed on; for example "Project/" + "ReceiveMomPlanData" gives
        /// "Project/ReceiveMomPlanData", even though that action's route is OnlineCheckData.
        /// </summary>
        readonly string headUrl = "Project/";

        #region 在线监测

        /// <summary>
        /// 接收检测数据
        /// </summary>
        /// <param name="jobj"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("OnlineCheckData")]
        public HttpResponseMessage ReceiveMomPlanData([FromBody] JObject jobj)
        {
            // GetCurrentMethod().Name is the C# method name, not the route, so renaming the method
            // changes the string passed on. The status code stays at the default 200, so any
            // outcome is reported only in the body.
            var response = new HttpResponseMessage
            {
                Content = new StringContent(Analysis_MOM_Msg.OnlineCheckData(headUrl + System.Reflection.MethodBase.GetCurrentMethod().Name, jobj), Encoding.GetEncoding("UTF-8"), "application/json")
              
            };
            return response;
        }


        /// <summary>
        /// 查询检测次数
        /// </summary>
        /// <param name="jobj"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("OnlineCheckDataCount")]
        public HttpResponseMessage OnlineCheckDataCount([FromBody] JObject jobj)
        {
            // Same pattern as above; the name passed on is "Project/OnlineCheckDataCount".
            var response = new HttpResponseMessage
            {
                Content = new StringContent(Analysis_MOM_Msg.OnlineCheckDataCount(headUrl + System.Reflection.MethodBase.GetCurrentMethod().Name, jobj), Encoding.GetEncoding("UTF-8"), "application/json")

            };
            return response;
        }
        #endregion

        #region 下线
        /// <summary>
        /// 接收打印任务
        /// </summary>
        /// <param name="jobj"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("ReceivePrintTask")]
        public HttpResponseMessage ReceivePrintTask([FromBody] JObject jobj)
        {
            // Same pattern; the name passed on is "Project/ReceivePrintTask".
            var response = new HttpResponseMessage
            {
                Content = new StringContent(Analysis_MOM_Msg.ReceivePrintTask(headUrl + System.Reflection.MethodBase.GetCurrentMethod().Name, jobj), Encoding.GetEncoding("UTF-8"), "application/json")

            };
            return response;
        }
        #endregion
    }
}
