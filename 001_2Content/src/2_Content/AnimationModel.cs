/*
 * Grasshopper component that reads AR devices, animation objects, three trigger booleans and a
 * delay, then sends animation messages to each device over the inherited wscObj connection.
 * SolveInstance rebuilds the device-name list when UpdateDevices returns true, reads the
 * animations and warns about duplicate names. If the connection is up, it runs at most one of
 * create, destroy or destroy-all, then returns. Each send advertises the device's "_Animation"
 * topic before publishing on it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Grasshopper.Kernel;
using BravovioLibs;
using BravovioLibs.MessageTypes;
using Bravovio._1_System;

namespace Bravovio._2_Content
{
    /// <summary>
    /// Publishes animation objects to selected AR devices on /<device>_Animation.
    ///
    /// For each animation input, this component triggers:
    /// - Create: publish with operation "create"
    /// - Destroy: publish with operation "destroy"
    /// - DestroyAll (per device): publish with operation "destroy-all"
    /// </summary>
    public class AnimationModel : BravovioBaseComponent
    {
        /// <summary>
        /// Trigger values are re-read from inputs 2–4 on every solve, so a trigger acts only on the
        /// solve where its input is true.
        /// </summary>
        bool manualCreate;
        bool manualDestroy;
        bool manualDestroyAll;

        List<SceneAnimationObject> animations;
        /// <summary>
        /// Kept between solves and rebuilt only when UpdateDevices returns true, so an unchanged
        /// device input reuses the previous list.
        /// </summary>
        List<string> deviceNames;
        /// <summary>
        /// Milliseconds passed to Thread.Sleep after each create or destroy send, which blocks the
        /// solve for the whole batch.
        /// </summary>
        int delay;

        public AnimationModel()
          : base("XR Animation Model", "Animation Model", "Publish (create / destroy / destroy-all) animations on AR devices", "2_Content")
        {
            isListener = false;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("AR Devices", "Devices", "list of registered AR devices", GH_ParamAccess.list);
            pManager.AddGenericParameter("Animations", "Anim", "list of animation objects from ConstructAnimation", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Trigger Create", "Create", "publish operation=create for each animation", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Trigger Destroy", "Destroy", "publish operation=destroy for each animation (keyed by name)", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Trigger Destroy-All", "DestroyAll", "publish operation=destroy-all once per device, removing all animations on that device", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("Time Delay", "Delay", "milliseconds between successive sends, default 100ms", GH_ParamAccess.item, 100);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Output", "Out", "status", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!IsDocumentActive()) return;

            var deviceData = new List<Device>();
            // GetDataList returns false when the device input has no data. That case clears the
            // names, calls CleanupConnection and reports "no connection" without reading the other
            // inputs.
            if (DA.GetDataList(0, deviceData))
            {
                if (UpdateDevices(deviceData))
                {
                    deviceNames = new List<string>();
                    foreach (Device d in devices)
                    {
                        // A device name holding commas is split into several target names, so
                        // "A,B" yields the two entries "A" and "B".
                        if (d.name.Contains(","))
                        {
                            string[] retrievedDeviceNames = d.name.Split(',');
                            foreach (string name in retrievedDeviceNames)
                                deviceNames.Add(name);
                        }
                        else
                        {
                            deviceNames.Add(d.name);
                        }
                    }
                }
            }
            else
            {
                deviceNames = new List<string>();
                CleanupConnection();
                DA.SetData(0, "no connection");
                return;
            }

            animations = new List<SceneAnimationObject>();
            // Reassigned on every solve, so the list always matches the current Animations input.
            DA.GetDataList(1, animations);

            // Warn on duplicate animation names, since the engine keys animations by name.
            var seenNames = new HashSet<string>();
            foreach (SceneAnimationObject obj in animations)
            {
                // Null entries and entries with empty names are left out of the duplicate check.
                if (obj == null || string.IsNullOrEmpty(obj.name)) continue;
                if (!seenNames.Add(obj.name))
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Duplicate animation name '{obj.name}' — engine will overwrite by name.");
            }

            DA.GetData(2, ref manualCreate);
            DA.GetData(3, ref manualDestroy);
            DA.GetData(4, ref manualDestroyAll);
            DA.GetData(5, ref delay);

            // Checked after all inputs are read, so the status can still show the animation count
            // while disconnected.
            if (wscObj == null || !wscObj.isConnected())
            {
                Message = $"{animations.Count} animations\nnot connected";
                DA.SetData(0, "not connected");
                return;
            }

            // Create is checked before destroy, and destroy before destroy-all, so if several
            // triggers are true only the first one runs on this solve.
            if (manualCreate)
            {
                // Counts device–animation pairs: 2 devices and 3 animations give 6 sends and at
                // least 600 ms of sleeping at the default 100 ms delay.
                int sent = 0;
                DateTime start = DateTime.Now;
                foreach (string deviceName in deviceNames)
                {
                    foreach (SceneAnimationObject obj in animations)
                    {
                        if (obj == null) continue;
                        // Writes the operation onto the input object itself before building the
                        // message, so the object keeps the last operation it was sent with.
                        obj.operation = "create";
                        // Advertising comes before every publish, even when the same topic was
                        // already advertised earlier in the loop.
                        ROSMessageHandler.Advertise(wscObj, $"{deviceName}_Animation", AnimationMsg.k_RosMessageName);
                        ROSMessageHandler.PublishAnimation(wscObj, deviceName, obj.GetAnimationMsg());
                        sent++;
                        Thread.Sleep(delay);
                    }
                }
                var elapsedCreate = DateTime.Now - start;
                Message = $"create x{sent} in {elapsedCreate.TotalMilliseconds:F0}ms";
                DA.SetData(0, $"created {sent} on {string.Join(", ", deviceNames)} at {DateTime.Now}");
                return;
            }

            if (manualDestroy)
            {
                int sent = 0;
                foreach (string deviceName in deviceNames)
                {
                    foreach (SceneAnimationObject obj in animations)
                    {
                        // Destroy also skips unnamed animations, since the destroy operation is
                        // keyed by name.
                        if (obj == null || string.IsNullOrEmpty(obj.name)) continue;
                        obj.operation = "destroy";
                        ROSMessageHandler.Advertise(wscObj, $"{deviceName}_Animation", AnimationMsg.k_RosMessageName);
                        ROSMessageHandler.PublishAnimation(wscObj, deviceName, obj.GetAnimationMsg());
                        sent++;
                        Thread.Sleep(delay);
                    }
                }
                Message = $"destroy x{sent}";
                DA.SetData(0, $"destroyed {sent} on {string.Join(", ", deviceNames)} at {DateTime.Now}");
                return;
            }

            if (manualDestroyAll)
            {
                foreach (string deviceName in deviceNames)
                {
                    // Destroy-all sends one new message per device that carries no animation data.
                    // These sends have no delay between them.
                    var msg = new AnimationMsg { operation = "destroy-all" };
                    ROSMessageHandler.Advertise(wscObj, $"{deviceName}_Animation", AnimationMsg.k_RosMessageName);
                    ROSMessageHandler.PublishAnimation(wscObj, deviceName, msg);
                }
                Message = "destroy-all";
                DA.SetData(0, $"destroyed all on {string.Join(", ", deviceNames)} at {DateTime.Now}");
                return;
            }

            // No trigger was set. The component only reports counts and sends nothing.
            Message = $"{animations.Count} animations\n{deviceNames.Count} devices";
            DA.SetData(0, $"ready ({animations.Count} animations, {deviceNames.Count} devices)");
        }

        protected override Bitmap Icon => Bravovio.Properties.Resources.AnimModel;

        /// <summary>
        /// Grasshopper identifies the component by this fixed GUID, so saved documents depend on it
        /// staying the same.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4a1b8d2e-7f3c-4e6a-9b5d-2c8a1f6e0a03");
    }
}
