// 替代品：NettyCSharp 的客户端。真实库在本机的包源中没有，此处是自己写的 TCP 客户端：
// 每个 BizEvent 以一行 JSON（UTF-8，\n 结尾）收发；收到的事件标上来源连接后投递到默认 SimpleEventBus；
// 连接断开时投递 OTHER_EVENT，内容为 "Inactive"。
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EventBus;
using Newtonsoft.Json;

namespace NettyCSharp
{
    public class NettyClient
    {
        private readonly IPAddress _host;
        private readonly int _port;
        private volatile Channel _channel;

        public NettyClient(IPAddress host, int port)
        {
            _host = host;
            _port = port;
        }

        /// <summary>当前连接是否可用</summary>
        public bool isActive()
        {
            Channel channel = _channel;
            return channel != null && channel.Open;
        }

        /// <summary>在后台连接服务端，连接成功与否通过回调告知</summary>
        public void StartClient(Action<bool> onConnected)
        {
            Task.Run(() =>
            {
                Channel channel;
                try
                {
                    var tcp = new TcpClient(_host.AddressFamily);
                    tcp.Connect(_host, _port);
                    channel = new Channel(tcp);
                }
                catch (SocketException ex)
                {
                    Trace.TraceWarning("连接服务端失败: " + ex.Message);
                    onConnected(false);
                    return;
                }
                _channel = channel;
                new Thread(() => Read(channel)) { IsBackground = true }.Start();
                onConnected(true);
            });
        }

        public void SendMessage(BizEvent bizEvent)
        {
            Channel channel = _channel;
            if (channel == null || !channel.Open)
            {
                throw new InvalidOperationException("未连接服务端");
            }
            channel.WriteLine(JsonConvert.SerializeObject(bizEvent));
        }

        public Task SendMessageAsync(BizEvent bizEvent)
        {
            return Task.Run(() => SendMessage(bizEvent));
        }

        /// <summary>关闭当前连接，任务在连接关闭后完成</summary>
        public Task Close()
        {
            Channel channel = _channel;
            return Task.Run(() => channel?.Close());
        }

        /// <summary>事件是否来自当前连接</summary>
        public bool IsCurrentChannel(object channel)
        {
            return channel != null && ReferenceEquals(channel, _channel);
        }

        private static void Read(Channel channel)
        {
            try
            {
                var reader = new StreamReader(channel.Stream, new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    BizEvent bizEvent = JsonConvert.DeserializeObject<BizEvent>(line);
                    bizEvent.SourceChannel = channel;
                    Post(bizEvent);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is JsonException)
            {
                Trace.TraceWarning("连接已中断: " + ex.Message);
            }
            channel.Close();
            Post(new BizEvent(EventType.OTHER_EVENT, null, null, "Inactive") { SourceChannel = channel });
        }

        private static void Post(BizEvent bizEvent)
        {
            SimpleEventBus.GetDefaultEventBus().Post(bizEvent);
        }

        /// <summary>一条 TCP 连接</summary>
        private sealed class Channel
        {
            private readonly TcpClient _tcp;
            private readonly StreamWriter _writer;

            public Channel(TcpClient tcp)
            {
                _tcp = tcp;
                Stream = tcp.GetStream();
                _writer = new StreamWriter(Stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                Open = true;
            }

            public NetworkStream Stream { get; }
            public volatile bool Open;

            public void WriteLine(string line)
            {
                lock (_writer)
                {
                    _writer.WriteLine(line);
                }
            }

            public void Close()
            {
                Open = false;
                _tcp.Close();
            }
        }
    }
}
