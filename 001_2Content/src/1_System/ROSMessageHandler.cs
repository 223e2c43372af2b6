/*
 * Serializes rosbridge operations with Newtonsoft and sends them as JSON text through a
 * WebSocketClientObject, one message per call.
 */
using Newtonsoft.Json;
using BravovioLibs.MessageTypes;

namespace Bravovio._1_System
{
    /// <summary>Sends rosbridge operations as JSON text.</summary>
    public static class ROSMessageHandler
    {
        public static void Advertise(WebSocketClientObject wscObj, string topic, string type)
        {
            // The slash is prepended here, so a topic given as "spin" goes out as "/spin".
            wscObj.Send(JsonConvert.SerializeObject(new { op = "advertise", topic = "/" + topic, type }));
        }

        public static void PublishAnimation(WebSocketClientObject wscObj, string deviceName, AnimationMsg msg)
        {
            var message = new ROSMessageAnimation { op = "publish", topic = $"/{deviceName}_Animation", msg = msg };
            wscObj.Send(JsonConvert.SerializeObject(message));
        }
    }
}
