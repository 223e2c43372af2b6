/*
 * Draws scene geometry, wireframe and text objects into a preview pipeline and gives their
 * bounding boxes, with each colour parsed by MaterialColor from the object's material string; a
 * null mesh or point array draws nothing.
 */
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using BravovioLibs;

namespace Bravovio._2_Content
{
    /// <summary>Draws scene objects in the viewport in their "R,G,B,A" material colour.</summary>
    public static class ContentUtilities
    {
        public static void DrawMeshShaded(IGH_PreviewArgs args, SceneGeometryObject g)
        {
            if (g.gMesh == null) return;
            var color = MaterialColor(g.material);
            // DisplayMaterial takes transparency rather than opacity, so alpha is inverted: 255
            // gives 0 (opaque) and 0 gives 1 (fully clear).
            args.Display.DrawMeshShaded(g.gMesh, new DisplayMaterial(color, 1.0 - color.A / 255.0));
        }

        public static void DrawMeshWires(IGH_PreviewArgs args, SceneGeometryObject g)
        {
            if (g.gMesh != null) args.Display.DrawMeshWires(g.gMesh, MaterialColor(g.material));
        }

        public static void DrawWireframe(IGH_PreviewArgs args, SceneWireframeObject w)
        {
            if (w.points != null) args.Display.DrawPolyline(w.points, MaterialColor(w.material), w.width);
        }

        public static void DrawText(IGH_PreviewArgs args, SceneTextObject t)
        {
            args.Display.Draw2dText(t.text ?? "", MaterialColor(t.material), t.plane.Origin, false);
        }

        public static BoundingBox GetMeshBoundingBox(SceneGeometryObject g)
            => g.gMesh != null ? g.gMesh.GetBoundingBox(true) : BoundingBox.Empty;

        public static BoundingBox GetWireframeBoundingBox(SceneWireframeObject w)
            => new BoundingBox(w.points ?? new Point3d[0]);

        public static BoundingBox GetTextBoundingBox(SceneTextObject t)
            => new BoundingBox(new[] { t.plane.Origin });

        // "R,G,B,A"; anything else draws grey.
        private static Color MaterialColor(string material)
        {
            // Parts that fail int.TryParse become -1 and so fail the range check below;
            // "120,160,255" has three parts and also gives grey.
            var c = (material ?? "").Split(',').Select(s => int.TryParse(s, out int v) ? v : -1).ToArray();
            if (c.Length != 4 || c.Any(v => v < 0 || v > 255)) return Color.Gray;
            // Alpha comes last in the string but first for FromArgb, so "120,160,255,255" gives
            // opaque R 120, G 160, B 255.
            return Color.FromArgb(c[3], c[0], c[1], c[2]);
        }
    }
}
