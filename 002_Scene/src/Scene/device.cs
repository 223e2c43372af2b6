namespace BravovioLibs
{
    /// <summary>A device, reached through the rosbridge server at ip:port.</summary>
    public class Device
    {
        public string name { get; set; } = "";
        public string ip { get; set; } = "";
        public int port { get; set; } = 9090;
    }

    public class RobotObject : Device { }

    public class ARSystemDevice : Device { }

    public class InputDevice : Device { }
}
