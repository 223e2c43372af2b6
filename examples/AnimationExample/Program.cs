// Does the host's part for Bravovio's three components, as Grasshopper would on a canvas:
// feeds them, wires keyframes → Construct Animation → XR Animation Model, solves them in
// order and prints what each shows. Arguments: [create|destroy|destroy-all] [ip] [port].
using System;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using BravovioLibs;
using Bravovio._2_Content;

namespace AnimationExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var headsets = new Device
            {
                name = "headset1,headset2",
                ip = args.Length > 1 ? args[1] : "127.0.0.1",
                port = args.Length > 2 ? int.Parse(args[2]) : 9090,
            };
            // Four vertices and no faces, so the content's bounding box spans 0 to 100 on each
            // axis.
            var mesh = new Mesh();
            mesh.Vertices.Add(0, 0, 0);
            mesh.Vertices.Add(100, 0, 0);
            mesh.Vertices.Add(0, 100, 0);
            mesh.Vertices.Add(0, 0, 100);
            var content = new SceneContentObject
            {
                name = "box",
                geomObjects = new[] { new SceneGeometryObject { name = "box", material = "120,160,255,255", gMesh = mesh } },
            };

            var keyframes = new MakeAnimKeyframe();
            var construct = new ConstructAnimation();
            var model = new AnimationModel();
            var components = new GH_Component[] { keyframes, construct, model };
            var doc = new GH_Document();
            // Without AddObject, OnPingDocument returns null for the component.
            foreach (var component in components) doc.AddObject(component, false);

            keyframes.Params.Input[0].SetPersistentData(1.0, 2.0, 3.0);
            // Besides the world XY plane, the second plane sits at x 500 turned a quarter turn
            // about Z and the third at (500, 500, 200) turned half a turn.
            keyframes.Params.Input[1].SetPersistentData(Plane.WorldXY,
                new Plane(new Point3d(500, 0, 0), new Vector3d(0, 1, 0), new Vector3d(-1, 0, 0)),
                new Plane(new Point3d(500, 500, 200), new Vector3d(-1, 0, 0), new Vector3d(0, -1, 0)));
            construct.Params.Input[0].SetPersistentData("spin");
            construct.Params.Input[1].SetPersistentData(content);
            // A wired input ignores its own data and copies its source's output when solved, so
            // keyframes must be solved before construct.
            construct.Params.Input[2].AddSource(keyframes.Params.Output[0]);
            construct.Params.Input[4].SetPersistentData(1.5);
            model.Params.Input[0].SetPersistentData(headsets);
            model.Params.Input[1].AddSource(construct.Params.Output[0]);
            // Maps the first argument to one of model inputs 2 to 4: "create" gives 0 and input 2,
            // "destroy-all" gives 2 and input 4, and anything else or nothing gives -1 and sets
            // none.
            int trigger = Array.IndexOf(new[] { "create", "destroy", "destroy-all" }, args.Length > 0 ? args[0] : "");
            if (trigger >= 0) model.Params.Input[2 + trigger].SetPersistentData(true);

            foreach (var component in components)
            {
                component.ComputeData();
                Console.WriteLine($"== {component.Name}: {component.Message?.Replace("\n", " | ")}");
                foreach (var item in component.Params.Output[0].VolatileData)
                    Console.WriteLine($"  output: {item}");
                foreach (GH_RuntimeMessageLevel level in Enum.GetValues(typeof(GH_RuntimeMessageLevel)))
                    foreach (var message in component.RuntimeMessages(level))
                        Console.WriteLine($"  {level}: {message}");
                // A new pipeline per component keeps Drawn to that component's calls, which are
                // then counted by method name.
                var display = new DisplayPipeline();
                component.DrawViewportWires(new GH_PreviewArgs(display));
                component.DrawViewportMeshes(new GH_PreviewArgs(display));
                if (display.Drawn.Count > 0)
                    Console.WriteLine("  preview: " + string.Join(", ", display.Drawn.GroupBy(d => d.Method).Select(g => $"{g.Key} x{g.Count()}")));
            }
        }
    }
}
