// Stand-in for the RanCom COM client (ValriVia.RanCom), which can't be had here. It connects to
// the exchange stand-in (stubs/exchange.py) at the configured host:port, sends each call as one
// JSON line, and raises NewCall2 and CallStateChanged2, in order, from the events it sends.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValriVia
{
    public class RanComStandIn : RanCom
    {
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);
        private readonly object callLock = new object();
        private TcpClient tcp;
        private StreamWriter writer;
        private BlockingCollection<JObject> replies;
        private BlockingCollection<JObject> events;

        public event _IRanComEvents_NewCall2EventHandler NewCall2;
        public event _IRanComEvents_CallStateChanged2EventHandler CallStateChanged2;

        public void Connect(string server, string user, string password)
        {
            Close();
            string[] hostPort = server.Split(':');
            tcp = new TcpClient(hostPort[0], int.Parse(hostPort[1]));
            var stream = tcp.GetStream();
            writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
            replies = new BlockingCollection<JObject>();
            events = new BlockingCollection<JObject>();
            var reader = new StreamReader(stream);
            BlockingCollection<JObject> ownReplies = replies, ownEvents = events;
            new Thread(() => Read(reader, ownReplies, ownEvents)) { IsBackground = true }.Start();
            new Thread(() => Raise(ownEvents)) { IsBackground = true }.Start();
            Call("Connect", server, user, password);
        }

        public string[] GetLineNames() => Call("GetLineNames").ToObject<string[]>();
        public int OpenLine(string name) => (int)Call("OpenLine", name);
        public void CloseLine(int lineId) => Call("CloseLine", lineId);
        public void SetACDMode(int lineId, int time) => Call("SetACDMode", lineId, time);
        public void SetACD(int lineId, bool on) => Call("SetACD", lineId, on);
        public void Redirect(int callId, string phone) => Call("Redirect", callId, phone);
        public void Dial2(int lineId, string phone) => Call("Dial2", lineId, phone);

        public CallInfo2 GetCallInfo2(int callId)
        {
            JToken info = Call("GetCallInfo2", callId);
            return new CallInfo2
            {
                Phone = (string)info["Phone"],
                CallerId = (string)info["CallerId"],
                CalledId = (string)info["CalledId"],
                CallerIdName = (string)info["CallerIdName"],
                CalledIdName = (string)info["CalledIdName"],
                ConnectedId = (string)info["ConnectedId"],
                RedirectingId = (string)info["RedirectingId"],
                RedirectionId = (string)info["RedirectionId"],
                IsInternal = (short)info["IsInternal"],
                IsIncoming = (short)info["IsIncoming"],
                CO = (int)info["CO"],
                DDIName = (string)info["DDIName"],
                DDINumber = (string)info["DDINumber"]
            };
        }

        public void Disconnect()
        {
            Call("Disconnect");
            Close();
        }

        private JToken Call(string op, params object[] args)
        {
            lock (callLock)
            {
                if (writer == null)
                    throw new COMException(op + ": not connected to the exchange");
                writer.WriteLine(new JObject { ["op"] = op, ["args"] = JArray.FromObject(args) }.ToString(Formatting.None));
                JObject reply;
                if (!replies.TryTake(out reply, ReplyTimeout))
                    throw new COMException(op + ": no answer from the exchange");
                if (!(bool)reply["ok"])
                    throw new COMException((string)reply["error"]);
                return reply["result"];
            }
        }

        private static void Read(StreamReader reader, BlockingCollection<JObject> replies, BlockingCollection<JObject> events)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    JObject message = JObject.Parse(line);
                    (message["event"] != null ? events : replies).Add(message);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            replies.Add(new JObject { ["ok"] = false, ["error"] = "the exchange closed the connection" });
            events.CompleteAdding();
        }

        private void Raise(BlockingCollection<JObject> queue)
        {
            foreach (JObject message in queue.GetConsumingEnumerable())
            {
                JArray args = (JArray)message["args"];
                try
                {
                    if ((string)message["event"] == "NewCall2")
                        NewCall2?.Invoke((int)args[0], (int)args[1]);
                    else if ((string)message["event"] == "CallStateChanged2")
                        CallStateChanged2?.Invoke((int)args[0], (int)args[1], (CallState)(int)args[2]);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("RanComStandIn event " + message + ": " + ex);
                }
            }
        }

        private void Close()
        {
            writer = null;
            tcp?.Close();
            tcp = null;
        }
    }
}
