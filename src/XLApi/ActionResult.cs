using Newtonsoft.Json.Linq;

namespace XLApi
{
    /// <summary>
    /// Kết quả trả về từ máy chủ: {success, data, message}
    /// </summary>
    public class ActionResult
    {
        public bool success { get; set; }
        public JToken data { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// Kết quả trả về là một file
    /// </summary>
    public class ActionFileResult : ActionResult
    {
        public byte[] file { get; set; }
    }

    public class Operator
    {
        public string operatorid { get; set; }
    }
}
