// 替代品：NettyCSharp 的业务事件。真实库在本机的包源中没有，此处是自己写的实现。
using Newtonsoft.Json;

namespace NettyCSharp
{
    public enum EventType
    {
        REG_EVENT,
        PRINT_EVENT,
        PREPRINT_EVENT,
        PRINTERINFO_EVENT,
        OTHER_EVENT
    }

    /// <summary>
    /// 客户端与服务端之间传递的业务事件，线路上是一行 JSON。
    /// </summary>
    public class BizEvent
    {
        public BizEvent(EventType eventType, string from, string to, string content)
        {
            this.eventType = eventType;
            this.from = from;
            this.to = to;
            this.content = content;
        }

        public EventType eventType { get; set; }
        public string from { get; set; }
        public string to { get; set; }
        public string content { get; set; }

        /// <summary>收到该事件的连接，不参与序列化</summary>
        [JsonIgnore]
        public object SourceChannel { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
