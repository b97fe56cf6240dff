/*
 * Reads a task record: a 16-bit task type, a 32-bit cycle count, then NUL-padded text of the form
 * object-id;parameters. The object id is matched to a BWDObj among the parent's children. The
 * per-type method parses the parameter text into taskParameters, and GetParam reads values back by
 * key. The task is then recorded per file in the shared load state and in its global task list.
 * This is skipped when that file's tasks already came from a different root.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MWImporter.BWD
{

    //bwdTask
    public class BWDTsk : BWDNode
    {
        public enum TaskType
        {
            SPINNER = 0,
            COLORSPIN = 1,
            FLYCIRCLE = 2,
            ANIMATOR = 3,
            AMBIENTSOUND = 4,
            PATH = 5
        };

        public string bwdFile;
        public string bwdRoot;

        public TaskType taskType;
        public int cycles;
        public BWDObj objectReference;
        public int objectIndex;
        /// <summary>
        /// Values are boxed as Vector3, float, int, int[], bool, string or BWDPtbl, depending on
        /// the key.
        /// </summary>
        public Dictionary<string, object> taskParameters = new Dictionary<string, object>();

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);

            bwdRoot = tree.State.parentBWD;
            bwdFile = tree.FileReference.FullName.ToUpper();

            taskType = (TaskType)br.ReadInt16();
            cycles = br.ReadInt32();

            // Subtracts the 8-byte header and the 2 + 4 bytes just read; with Size 40 the text is
            // 40 - 14 = 26 bytes.
            var taskStringLength = (int)(Size - 8 - 6);
            var taskObjects = Encoding.UTF8.GetString(br.ReadBytes(taskStringLength))
                .TrimEnd('\0')
                .Split(';');

            // int.Parse throws on a non-numeric id, and First throws if no BWDObj under the parent
            // has that id.
            var objectId = int.Parse(taskObjects[0]);
            this.objectReference = Parent.GetTags<BWDObj>().First(tag => tag.ObjectId == objectId);

            this.objectIndex = objectId;

            // A type outside the enum matches no case and leaves taskParameters empty; each listed
            // type needs a second ';' field, or reading taskObjects[1] throws.
            switch (taskType)
            {
                case TaskType.SPINNER:
                    SpinnerParams(taskObjects[1]);
                    break;
                case TaskType.COLORSPIN:
                    ColorSpinParams(taskObjects[1]);
                    break;
                case TaskType.FLYCIRCLE:
                    FlyCircleParams(taskObjects[1]);
                    break;
                case TaskType.ANIMATOR:
                    AnimatorParams(taskObjects[1]);
                    break;
                case TaskType.AMBIENTSOUND:
                    AmbientSoundParams(taskObjects[1]);
                    break;
                case TaskType.PATH:
                    PathParams(taskObjects[1]);
                    break;
            }

            //overwrite global tasks
            if (tree.State.bwdContainer.ContainsKey(bwdFile.ToUpper()) &&
                tree.State.bwdContainer[bwdFile.ToUpper()].tasks != null &&
                tree.State.bwdContainer[bwdFile.ToUpper()].tasks.Count > 0 &&
                tree.State.bwdContainer[bwdFile.ToUpper()].tasks[0].bwdRoot != bwdRoot) return;

            // Reached only when the file has no tasks yet or its first task shares this root; the
            // container and its table are created on first use.
            if (!tree.State.bwdContainer.ContainsKey(bwdFile.ToUpper()))
                tree.State.bwdContainer.Add(bwdFile.ToUpper(), new BWDContainer());

            if (tree.State.bwdContainer[bwdFile.ToUpper()].tasks == null)
                tree.State.bwdContainer[bwdFile.ToUpper()].tasks = new Dictionary<int, BWDTsk>();

            // Both tables are keyed by their current count, giving indices 0, 1, 2 and so on; the
            // task joins the parent only after it is registered.
            tree.State.bwdContainer[bwdFile.ToUpper()].tasks.Add(tree.State.bwdContainer[bwdFile.ToUpper()].tasks.Count, this);
            tree.State.tasks.Add(tree.State.tasks.Count, this);
            Parent.Children.Add(this);
        }

        public T GetParam<T>(string key)
        {
            object val;
            taskParameters.TryGetValue(key, out val);
            // A missing key leaves val null, which casts to null for reference types but throws
            // for non-nullable value types such as float or bool.
            return (T)val;
        }

        //00,00,00,00.0
        private void SpinnerParams(string taskParams)
        {
            // "10,0,5,2.5" gives rotation (10, 0, 5) and time 2.5; time is parsed with the
            // invariant culture, so '.' is the decimal mark under any locale.
            var fields = taskParams.Split(',');
            var x = int.Parse(fields[0]);
            var y = int.Parse(fields[1]);
            var z = int.Parse(fields[2]);
            var time = float.Parse(fields[3], System.Globalization.CultureInfo.InvariantCulture);

            taskParameters["rotation"] = new Vector3(x, y, z);
            taskParameters["time"] = time;
        }

        //255,255,255,255,255...
        private void ColorSpinParams(string taskParams)
        {
            var fields = taskParams.Split(',');

            // Each comma field becomes one int, so the array length follows the input.
            var values = new int[fields.Length];

            for (var i = 0; i < fields.Length; i++)
                values[i] = int.Parse(fields[i]);

            taskParameters["colors"] = values;
        }

        //0000,1000,0000
        private void FlyCircleParams(string taskParams)
        {
            var fields = taskParams.Split(',');

            // Radius is stored in hundredths: "0250" gives 2.5.
            taskParameters["radius"] = int.Parse(fields[0]) / 100.0f;
            taskParameters["interval"] = int.Parse(fields[1]);
            taskParameters["enabled"] = int.Parse(fields[2]) != 0;
            // The fourth field is optional and defaults to 0.
            taskParameters["sign"] = fields.Length > 3 ? int.Parse(fields[3]) : 0;
        }

        //0000,1000,0000
        //00,00,0000
        private void AnimatorParams(string taskParams)
        {
            var fields = taskParams.Split(',');
            // The second field is also a flag: any nonzero value enables the task, and exactly 128
            // also marks it as master, so "0010,128,0003" gives interval 10, enabled, master,
            // track 3.
            var isEnabled = int.Parse(fields[1]);

            taskParameters["interval"] = int.Parse(fields[0]);
            taskParameters["enabled"] = isEnabled != 0;
            taskParameters["isMaster"] = (isEnabled == 128) ? true : false;
            taskParameters["track"] = int.Parse(fields[2]);
        }

        //0000,000000,0000
        private void AmbientSoundParams(string taskParams)
        {
            var fields = taskParams.Split(',');

            // Radius is parsed with the current culture; the enabled field is optional and stays
            // an int, 0 when absent.
            taskParameters["radius"] = float.Parse(fields[0]);
            taskParameters["file"] = fields[1];
            taskParameters["enabled"] = fields.Length > 2 ? int.Parse(fields[2]) : 0;
        }

        private void PathParams(string taskParams)
        {
            var parameters = taskParams.Split(',');

            // The raw text is stored first, so an unrecognized mode keeps its string, while the
            // three known modes are replaced by 0, 1 and 2.
            taskParameters["loop"] = parameters[0];
            switch (parameters[0])
            {
                case "oneshot":
                    taskParameters["loop"] = 0;
                    break;
                case "loop":
                    taskParameters["loop"] = 1;
                    break;
                case "repeat":
                    taskParameters["loop"] = 2;
                    break;
            }

            taskParameters["rotate"] = parameters[1];
            taskParameters["name"] = parameters[2];
            // Links the BWDPtbl whose pathName equals the third field; First throws if none is
            // found among the parent's children.
            taskParameters["pathTable"] = Parent.GetTags<BWDPtbl>().First(tag => tag.pathName == parameters[2]);
        }
    }
}
