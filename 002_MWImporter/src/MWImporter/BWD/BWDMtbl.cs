/*
 * Reads an MTBL chunk, a mission table. It starts with a 38-byte head holding a star id, a time
 * limit and success and fail sounds, followed by fixed 151-byte objective records. Sound ids are
 * 1-based positions in the archive's SNDS listing and are turned into loaded sound files as they
 * are read; each objective also tries to load its target BWD. After reading, each objective's
 * index, condition and filtered record list are filled in. The table is then registered in the
 * shared state and attached to its parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MWImporter.BWD
{
    public class BWDMtbl : BWDNode
    {
        public int StarId;
        public float MissionTime;
        public short SuccessAudioId;
        public string SuccessAudioName;
        public MWSFLFile SuccessAudioReference;

        public short FailAudioId;
        public string FailAudioName;
        public MWSFLFile FailAudioReference;

        public MissionObjective[] Objectives;
        public string bwdFile;
        public string bwdRoot;
        /// <summary>
        /// Result byte that marks an empty activation record. It is also the starting condition of
        /// every objective.
        /// </summary>
        private const int RecordNone = 255;

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            // Taken before base.Load, from the path that BWDIncl recorded for the including file.
            bwdRoot = tree.State.parentBWD;
            base.Load(br, parent, tree);
            bwdFile = tree.FileReference.FullName;
            var sounds = MWArchive.Instance.ListDirectory(@"SNDS");
            StarId = br.ReadInt32();
            var time = br.ReadInt32();
            // A stored -1 means no limit and becomes positive infinity; any other value is kept as
            // is, so 300 becomes 300f.
            MissionTime = time == -1 ? float.PositiveInfinity : (float)time;

            SuccessAudioId = br.ReadInt16();
            SuccessAudioName = Encoding.UTF8.GetString(br.ReadBytes(9)).TrimEnd('\0');
            // An id of -1 means no sound. Otherwise id 1 selects sounds[0], id 2 selects
            // sounds[1], and so on.
            if (SuccessAudioId != -1)
            {
                SuccessAudioReference = MWArchive.Instance.Load<MWSFLFile>(@"SNDS/" + sounds[SuccessAudioId - 1]);
            }

            FailAudioId = br.ReadInt16();
            FailAudioName = Encoding.UTF8.GetString(br.ReadBytes(9)).TrimEnd('\0');
            if (FailAudioId != -1)
            {
                FailAudioReference = MWArchive.Instance.Load<MWSFLFile>(@"SNDS/" + sounds[FailAudioId - 1]);
            }
            var objs = new List<MissionObjective>();
            // The head is 38 bytes counted from the chunk start: an 8-byte header, a 4-byte star
            // id, a 4-byte time, and two sounds of a 2-byte id plus a 9-byte name. One objective
            // is read for each start offset 38 + 151k below Size; for Size 340, i takes 38 and
            // 189, so two objectives are read.
            for (var i = 38; i < Size; i += 151)
            {
                var o = new MissionObjective();
                o.Load(br);
                objs.Add(o);
            }
            Objectives = objs.ToArray();
            // This pass runs after every objective is read and sets fields that the binary record
            // does not contain.
            for (var i = 0; i < Objectives.Length; i++)
            {
                Objectives[i].condition = RecordNone;
                Objectives[i].index = i;
                Objectives[i].recordList = new List<ActivationRecord>();
                // Done after MissionObjective.Load, which used the raw name to load the target
                // file. From here on the name is a lower-case file name, so M01 becomes m01.bwd.
                Objectives[i].TargetBwdName = Objectives[i].TargetBwdName.ToLower() + ".bwd";
                for(var j = 0; j < Objectives[i].Records.Length; j++)
                {
                    // Results 255 and 242 both mark an empty slot, so recordList keeps only the
                    // filled records in their original order. Records itself keeps all eight.
                    if (Objectives[i].Records[j].Result != RecordNone && Objectives[i].Records[j].Result != 242)
                        Objectives[i].recordList.Add(Objectives[i].Records[j]);
                }
            }

            // Keyed by load order across every file loaded with this state.
            tree.State.missionTables.Add(tree.State.missionTables.Count, this);
            Parent.Children.Add(this);
        }

        /// <summary>
        /// Single-bit action flags that can be combined with |.
        /// </summary>
        public enum Actions
        {
            None = 0,
            Annihilate = 1 << 0,
            Destroy = 1 << 1,
            Defend = 1 << 2,
            Recon = 1 << 3,
            Begin = 1 << 4,
            Return = 1 << 5,
            Surrender = 1 << 6,
            End = 1 << 7,
            Goto = 1 << 8,
            Wait = 1 << 9,
            Sleep = 1 << 10,
            Shutdown = 1 << 11,
            Explode = 1 << 12,
            Leave = 1 << 13,
            MsnSucceed = 1 << 16,
            MsnFail = 1 << 17,
            ObjShow = 1 << 18,
            ObjFail = 1 << 19,
            ObjSucceed = 1 << 20,
            MsnReset = 1 << 21,
            ObjReset = 1 << 22,
            /// <summary>
            /// All is (1 &lt;&lt; 20) - 1, which sets bits 0 to 19. It therefore takes in every
            /// flag from Annihilate through ObjFail, but not ObjSucceed, MsnReset or ObjReset.
            /// </summary>
            All = (1 << 20) - 1,

            // The action ids that MissionTracker tells apart; nothing in the tree gives their values,
            // so they are numbered in the order it names them.
            ACTION_UNLOCK_NEW_OBJ = 1,
            /// <summary>
            /// These values share numbers with the flags above; for example,
            /// ACTION_UNLOCK_OPTONLY_OBJ and Destroy are both 2, so a value alone does not tell
            /// which set it came from.
            /// </summary>
            ACTION_UNLOCK_OPTONLY_OBJ = 2,
            ACTION_UNLOCK_SECONLY_OBJ = 3,
            ACTION_COMPLETE_OBJ = 4,
            ACTION_ORX_16 = 5,
            ACTION_TIME_PROTECT_GIVEN_MISSION = 6,
            ACTION_COMPLETE_ENTITY_GROUP = 7,
            ACTION_MARK_ENTITY_GROUP_AS_COMPLETE = 8,
            ACTION_LEAVE_LEVEL = 9,
            ACTION_FAIL_TIMEOUT = 10,
            ACTION_SET_OBJ_COMPLETE = 11,
            ACTION_SET_OBJ_FAILED = 12,
            ACTION_SET_OBJ_SUCCEEDED = 13,
            ACTION_TOGGLE_VISIBLE = 14,
            ACTION_KILL_OBJ = 15,
            ACTION_PROTECT_TARGET = 16,
            ACTION_PROTECT_ZONE = 17,
            ACTION_ANDX_256 = 18,
            ACTION_ORX_256 = 19,
            ACTION_REACH_ENTITY_GROUP = 20,
            ACTION_INSPECTION = 21,
            ACTION_ORX_4096 = 22
        }

        /// <summary>
        /// One 151-byte objective record: action, type, record operator, eight 4-byte activation
        /// records, a time, four single-byte settings, three id-plus-name references and a 64-byte
        /// description. The fields condition, index and recordList are not in the record;
        /// BWDMtbl.Load fills them in.
        /// </summary>
        public class MissionObjective
        {
            public int condition;
            public int index;
            public int Action;
            public short Type;
            public int RecordOperator;
            public ActivationRecord[] Records;
            public List<ActivationRecord> recordList;
            public float Time;
            public byte Priority;
            public byte Critical;
            public byte MechsPerTarget;
            public byte DoNotDisturb;
            public short SuccessAudioId;
            public string SuccessAudioName;
            public MWSFLFile SuccessAudioReference;

            public short FailAudioId;
            public string FailAudioName;
            public MWSFLFile FailAudioReference;

            public short TargetBwdId;
            public string TargetBwdName;
            public MWBWDFile TargetBwdReference;

            public int TargetNumber;
            public string Description;

            /// <summary>
            /// The caller must place br at the start of the record. The reads below add up to 151
            /// bytes: 10 + 32 + 4 + 4 + 11 + 11 + 11 + 2 + 2 + 64.
            /// </summary>
            public void Load(BinaryReader br)
            {
                var sounds = MWArchive.Instance.ListDirectory(@"SNDS");
                var bWDs = MWArchive.Instance.ListDirectory(@"BWD");
                Action = br.ReadInt32();
                Type = br.ReadInt16();
                RecordOperator = br.ReadInt32();
                Records = new ActivationRecord[8];
                for (var i = 0; i < 8; i++)
                {
                    var result = br.ReadByte();
                    var objectiveNumber = br.ReadByte();
                    var systemId = br.ReadByte();
                    // The fourth byte of each activation record is skipped.
                    br.ReadByte();
                    Records[i] = new ActivationRecord(result, objectiveNumber, systemId);
                }

                var time = br.ReadInt32();
                // As with the table's own time, a stored -1 becomes positive infinity.
                Time = time == -1 ? float.PositiveInfinity : (float)time;
                Priority = br.ReadByte();
                Critical = br.ReadByte();
                MechsPerTarget = br.ReadByte();
                DoNotDisturb = br.ReadByte();

                SuccessAudioId = br.ReadInt16();
                SuccessAudioName = Encoding.UTF8.GetString(br.ReadBytes(9)).TrimEnd('\0');
                // Unlike the table head, there is no -1 check here. An archive load failure or an
                // IndexOutOfRangeException from the lookup leaves the reference null, and reading
                // goes on with the next field.
                try
                {
                    SuccessAudioReference = MWArchive.Instance.Load<MWSFLFile>(@"SNDS/" + sounds[SuccessAudioId - 1]);
                }
                catch (MWArchiveLoadException)
                {
                }
                catch (IndexOutOfRangeException)
                {
                }

                FailAudioId = br.ReadInt16();
                FailAudioName = Encoding.UTF8.GetString(br.ReadBytes(9)).TrimEnd('\0');
                try
                {
                    FailAudioReference = MWArchive.Instance.Load<MWSFLFile>(@"SNDS/" + sounds[FailAudioId - 1]);
                }
                catch (MWArchiveLoadException) { }
                catch (IndexOutOfRangeException) { }

                TargetBwdId = br.ReadInt16();
                TargetBwdName = Encoding.UTF8.GetString(br.ReadBytes(9)).TrimEnd('\0');
                // Loads BWD/<name>.BWD using the raw name as read. Only MWArchiveLoadException is
                // caught, and it leaves TargetBwdReference null.
                try
                {
                    string fPath = @"BWD/{0}.BWD";
                    var bwdFile = $"{TargetBwdName}";
                    TargetBwdReference = MWArchive.Instance.Load<MWBWDFile>(string.Format(fPath, bwdFile));
                }
                catch (MWArchiveLoadException)
                {
                }
                
                // The two bytes between the target name and TargetNumber are skipped.
                br.ReadInt16();
                TargetNumber = br.ReadInt16();
                // The description fills the record's last 64 bytes. The whitespace filter runs
                // after the NUL padding is trimmed.
                Description = Encoding.UTF8.GetString(br.ReadBytes(64)).TrimEnd('\0');
                Description = StringHelper.FilterWhiteSpaces(Description);
            }
        }

        /// <summary>
        /// Each record takes four bytes in the file: result, objective number, star id and a
        /// skipped byte. The constructor takes the first three.
        /// </summary>
        public struct ActivationRecord
        {
            /// <summary>
            /// 242 = No entry
            /// 255 = No entry
            /// 0 = Failsafe
            /// 1 = FinalFailure
            /// 2 = Success
            /// 3 = Failure
            /// 4 = FalseFailure
            /// 5 = FalseSuccess
            /// 6 = HalfFailure
            /// 7 = HalfSuccess
            /// 8 = Warning
            /// </summary>
            public byte Result;

            /// <summary>
            /// Objective Net Number
            /// </summary>
            public byte ObjectiveNumber;

            /// <summary>
            /// Filled from the third byte of the record.
            /// </summary>
            public byte StarId;

            public ActivationRecord(byte result, byte objectiveNumber, byte starId)
            {
                Result = result;
                ObjectiveNumber = objectiveNumber;
                StarId = starId;
            }
        }
    }
}
