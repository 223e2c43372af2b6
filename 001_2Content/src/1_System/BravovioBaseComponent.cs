using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using BravovioLibs;

namespace Bravovio._1_System
{
    /// <summary>
    /// Base of the components that talk to devices through their rosbridge server.
    /// </summary>
    public abstract class BravovioBaseComponent : GH_Component
    {
        protected bool isListener;
        protected List<Device> devices = new List<Device>();
        protected WebSocketClientObject wscObj;

        public BravovioBaseComponent(string name, string nickname, string description, string subCategory)
          : base(name, nickname, description, "BravovioGH", subCategory)
        {
        }

        protected bool IsDocumentActive()
        {
            var doc = OnPingDocument();
            return doc != null && doc.Enabled;
        }

        /// <summary>
        /// Keeps the devices and connects to their rosbridge server.
        /// Returns false when the devices are the same and still connected.
        /// </summary>
        protected bool UpdateDevices(List<Device> newDevices)
        {
            if (newDevices.SequenceEqual(devices) && wscObj != null && wscObj.isConnected()) return false;

            wscObj?.Close();
            devices = newDevices;
            wscObj = new WebSocketClientObject($"ws://{devices[0].ip}:{devices[0].port}");
            return true;
        }

        protected void CleanupConnection()
        {
            wscObj?.Close();
            wscObj = null;
            devices = new List<Device>();
        }
    }
}
