/*
 * Declares rosbridge message classes whose lowercase property names become the JSON keys unchanged
 * under Newtonsoft's default settings: ROSMessage holds op and topic, and the nested Vector3 holds
 * x, y and z.
 */
namespace BravovioLibs.MessageTypes
{
    /// <summary>The rosbridge envelope: the operation and the topic it is on.</summary>
    public class ROSMessage
    {
        public string op { get; set; }
        public string topic { get; set; }
    }

    public class BuiltInMsg
    {
        /// <summary>ROS geometry_msgs/Vector3.</summary>
        public class Vector3
        {
            public double x { get; set; }
            public double y { get; set; }
            public double z { get; set; }

            public Vector3() { }

            public Vector3(double x, double y, double z)
            {
                this.x = x;
                this.y = y;
                this.z = z;
            }
        }
    }
}
