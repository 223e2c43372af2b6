/*
 * Holds scene content as plain property bags: a SceneContentObject groups arrays of mesh, polyline
 * and text objects, each with its own operation, layer, name and "R,G,B,A" material string that
 * ContentUtilities turns into a colour.
 */
using Rhino.Geometry;

namespace BravovioLibs
{
    // material is a colour string "R,G,B,A".
    public class SceneContentObject
    {
        public string name { get; set; }
        public string operation { get; set; }
        /// <summary>
        /// The arrays start null; content built with only geomObjects, as the example does, leaves
        /// the other two null.
        /// </summary>
        public SceneGeometryObject[] geomObjects { get; set; }
        public SceneWireframeObject[] wireObjects { get; set; }
        public SceneTextObject[] textObjects { get; set; }
        public int LoD { get; set; }
    }

    public class SceneGeometryObject
    {
        public string operation { get; set; }
        public string layer { get; set; }
        public string name { get; set; }
        public string material { get; set; }
        public Mesh gMesh { get; set; }
    }

    public class SceneWireframeObject
    {
        public string operation { get; set; }
        public string layer { get; set; }
        public string name { get; set; }
        public string material { get; set; }
        /// <summary>
        /// Passed by DrawWireframe as the polyline's line thickness.
        /// </summary>
        public int width { get; set; }
        public Point3d[] points { get; set; }
    }

    public class SceneTextObject
    {
        public string operation { get; set; }
        public string layer { get; set; }
        public string name { get; set; }
        public string material { get; set; }
        public Plane plane { get; set; }
        public string text { get; set; }
        public bool solid { get; set; }
    }
}
