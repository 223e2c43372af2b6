// Stand-in for Grasshopper, the Rhino plug-in host that loads Bravovio's components, which is
// not to be had here. Only what the components call, and the host's own part: an input's own
// data, wires, one solve (no data trees, no iterations), the right-click menu, saving.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Rhino.Display;
using Rhino.Geometry;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetString(string item_name, string item_value);
        void SetBoolean(string item_name, bool item_value);
    }

    public interface GH_IReader
    {
        bool TryGetString(string item_name, ref string value);
        bool TryGetBoolean(string item_name, ref bool value);
    }

    /// <summary>One object's part of a saved document: written on save, read on open.</summary>
    public class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> items = new Dictionary<string, object>();

        public void SetString(string item_name, string item_value) => items[item_name] = item_value;
        public void SetBoolean(string item_name, bool item_value) => items[item_name] = item_value;
        public bool TryGetString(string item_name, ref string value) => TryGet(item_name, ref value);
        public bool TryGetBoolean(string item_name, ref bool value) => TryGet(item_name, ref value);

        private bool TryGet<T>(string item_name, ref T value)
        {
            if (!items.TryGetValue(item_name, out object item) || !(item is T found)) return false;
            value = found;
            return true;
        }
    }
}

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Grasshopper also has a tree access level; this stub has only item and list.
    /// </summary>
    public enum GH_ParamAccess { item, list }

    /// <summary>
    /// Grasshopper also has a Blank level, which this stub lacks, so looping over the levels here
    /// covers three.
    /// </summary>
    public enum GH_RuntimeMessageLevel { Remark, Warning, Error }

    public interface IGH_Param
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        /// <summary>The data of the last solution.</summary>
        List<object> VolatileData { get; }
        void AddSource(IGH_Param source);
        void SetPersistentData(params object[] values);
    }

    public class GH_Param : IGH_Param
    {
        private readonly List<IGH_Param> sources = new List<IGH_Param>();
        private List<object> persistentData = new List<object>();

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public List<object> VolatileData { get; internal set; } = new List<object>();

        public void AddSource(IGH_Param source) => sources.Add(source);
        public void SetPersistentData(params object[] values) => persistentData = values.ToList();

        // Wired inputs take their sources' data, the others their own.
        internal void CollectData()
            => VolatileData = sources.Count > 0 ? sources.SelectMany(s => s.VolatileData).ToList() : persistentData.ToList();
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
    }

    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_ComponentParamServer server;

        public GH_DataAccess(GH_ComponentParamServer server) { this.server = server; }

        public bool GetData<T>(int index, ref T destination)
        {
            var data = server.Input[index].VolatileData;
            if (data.Count == 0 || !TryCast(data[0], out T value)) return false;
            destination = value;
            return true;
        }

        // Items that are not of T are left out.
        public bool GetDataList<T>(int index, List<T> list)
        {
            var data = server.Input[index].VolatileData;
            foreach (var item in data)
                if (TryCast(item, out T value)) list.Add(value);
            return data.Count > 0;
        }

        public bool SetData(int paramIndex, object data) => SetDataList(paramIndex, new[] { data });

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            ((GH_Param)server.Output[paramIndex]).VolatileData = data.Cast<object>().ToList();
            return true;
        }

        private static bool TryCast<T>(object item, out T value)
        {
            value = default(T);
            if (item is T direct) { value = direct; return true; }
            if (!(item is IConvertible)) return false;
            try { value = (T)Convert.ChangeType(item, typeof(T)); return true; }
            catch (Exception) { return false; }
        }
    }

    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
    }

    public class GH_PreviewArgs : IGH_PreviewArgs
    {
        public DisplayPipeline Display { get; }
        public GH_PreviewArgs(DisplayPipeline display) { Display = display; }
    }

    public class GH_Document
    {
        public bool Enabled { get; set; } = true;

        public bool AddObject(GH_DocumentObject docObject, bool update)
        {
            // This stub only records the document on the object; in Grasshopper the document also
            // keeps the object in its list of objects.
            docObject.document = this;
            return true;
        }
    }

    public abstract class GH_DocumentObject
    {
        internal GH_Document document;

        public GH_Document OnPingDocument() => document;

        /// <summary>No undo stack here.</summary>
        public Guid RecordUndoEvent(string name) => Guid.Empty;

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text) => Menu_AppendItem(menu, text, null, true, false);

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        public static void Menu_AppendSeparator(ToolStrip menu) => menu.Items.Add(new ToolStripSeparator());
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterInputParam(IGH_Param new_param)
        {
            Input.Add(new_param);
            return true;
        }

        /// <summary>
        /// isolate is ignored here; in Grasshopper true also disconnects the parameter's wires
        /// before removal.
        /// </summary>
        public bool UnregisterInputParameter(IGH_Param param, bool isolate) => Input.Remove(param);

        /// <summary>
        /// Empty in this stub; in Grasshopper it updates the component's layout after its
        /// parameters change.
        /// </summary>
        public void OnParametersChanged() { }
    }

    public abstract class GH_Component : GH_DocumentObject
    {
        private readonly List<(GH_RuntimeMessageLevel level, string text)> messages = new List<(GH_RuntimeMessageLevel, string)>();

        public string Name { get; }
        public string NickName { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public string Message { get; set; }
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Category = category;
            SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual Bitmap Icon => null;
        public abstract Guid ComponentGuid { get; }
        public Bitmap Icon_24x24 => Icon;

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => messages.Add((level, text));

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
            => messages.Where(m => m.level == level).Select(m => m.text).ToList();

        /// <summary>Gathers the inputs' data and solves once.</summary>
        public void ComputeData()
        {
            messages.Clear();
            foreach (GH_Param input in Params.Input) input.CollectData();
            foreach (GH_Param output in Params.Output) output.VolatileData = new List<object>();
            SolveInstance(new GH_DataAccess(Params));
        }

        public void ExpireSolution(bool recompute)
        {
            // This stub solves only this component at once; in Grasshopper recomputing also
            // expires the downstream objects and runs a new document solution.
            if (recompute) ComputeData();
        }

        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }
        public virtual BoundingBox ClippingBox => BoundingBox.Empty;

        /// <summary>Fills the right-click menu.</summary>
        public bool AppendMenuItems(ToolStripDropDown menu)
        {
            // This stub adds only the component's own items; Grasshopper also adds its standard
            // entries, such as Preview and Enabled, around them.
            AppendAdditionalComponentMenuItems(menu);
            return true;
        }

        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }
        /// <summary>
        /// Writes nothing here; in Grasshopper the base saves the component's own state, such as
        /// its parameters, and Read restores it.
        /// </summary>
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;

        public class GH_ParamManager
        {
            private readonly List<IGH_Param> parameters;

            internal GH_ParamManager(List<IGH_Param> parameters) { this.parameters = parameters; }

            public IGH_Param this[int index] => parameters[index];

            // A default value becomes the parameter's own data.
            private int Add(string name, string nickname, string description, GH_ParamAccess access, object defaultValue)
            {
                var param = new GH_Param { Name = name, NickName = nickname, Description = description, Access = access };
                if (defaultValue != null) param.SetPersistentData(defaultValue);
                parameters.Add(param);
                return parameters.Count - 1;
            }

            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(name, nickname, description, access, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default = null)
                => Add(name, nickname, description, access, @default);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double? @default = null)
                => Add(name, nickname, description, access, @default);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int? @default = null)
                => Add(name, nickname, description, access, @default);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool? @default = null)
                => Add(name, nickname, description, access, @default);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane? @default = null)
                => Add(name, nickname, description, access, @default);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d? @default = null)
                => Add(name, nickname, description, access, @default);
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(List<IGH_Param> parameters) : base(parameters) { }
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(List<IGH_Param> parameters) : base(parameters) { }
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_String : GH_Param { }

    public class Param_Plane : GH_Param { }
}
