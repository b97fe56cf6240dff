/// <summary>
/// Manages mission progress and control flow.
/// </summary>
public class MissionTracker : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Registry of entities per group, keyed by their bwd name.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<UnityEngine.GameObject>> entityRegistry = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<UnityEngine.GameObject>>();

    /// <summary>
    /// Registry of entities that can be inspected by the player. Used to track if a player has inspected all parts of this level.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<UnityEngine.GameObject>> inspectionRegistry = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<UnityEngine.GameObject>>();

    /// <summary>
    /// Registry of navPs, a task that the player needs to complete in order to finish a level bwd
    /// </summary>
    public System.Collections.Generic.Dictionary<string, MWImporter.BWD.BWDNavP> navps = new System.Collections.Generic.Dictionary<string, MWImporter.BWD.BWDNavP>();

    /// <summary>
    /// Current Mission Number
    /// </summary>
    public int missionNumber;

    public System.Collections.Generic.Dictionary<int, UnityEngine.GameObject> gpsGroupRegistry = new System.Collections.Generic.Dictionary<int, UnityEngine.GameObject>();

    /// <summary>
    /// List of NavPoints
    /// </summary>
    public System.Collections.Generic.List<UnityEngine.GameObject> navPointRegistry = new System.Collections.Generic.List<UnityEngine.GameObject>();

    /// <summary>
    /// Used to keep track of the navPoints
    /// </summary>
    public int navPointIndex = -1;

    /// <summary>
    /// Priority of an objective
    /// </summary>
    public enum Priority
    {
        None = 0,
        Primary = 1,
        Secondary = 2,
        Tertiary = 4,
        Return = 8
    }

    /// <summary>
    /// Critical value to tell player if it is mandatory or optional
    /// </summary>
    public enum Critical
    {
        Mandatory = 77, // 'M'
        Optional = 79   // 'O'
    }

    public enum ObjectiveType
    {
        Hidden = 72,  // 'H'
        Visible = 86  // 'V'
    }

    public enum RecordResult
    {
        Completed = 67,
        Failed = 70,
        Initial = 73,
        Success = 83,
        None = 255
    }

    public enum RecordOperator
    {
        OR = 0,
        AND = 1
    }

    public enum DoNotDisturb
    {
        Attack_enemies_if_they_come_in_range = 0,
        Attack_enemies_only_if_fired_upon = 1,
        Ignore_enemies_and_focus_on_objective = 2
    }

    public System.Collections.Generic.List<string> audioQueue = new System.Collections.Generic.List<string>();

    public TMPro.TextMeshProUGUI descriptionDisplay;
    private int[,] objectiveComplete;
    private System.Collections.Generic.Dictionary<int, MWImporter.BWD.BWDMtbl.MissionObjective> objectives;
    private System.Collections.Generic.List<MWImporter.BWD.BWDMtbl> mtbls;
    private System.Collections.Generic.List<MWImporter.BWD.BWDMtbl.MissionObjective> activeObjectives;
    private System.Collections.Generic.List<MWImporter.BWD.BWDMtbl.MissionObjective> leaveLevels = new System.Collections.Generic.List<MWImporter.BWD.BWDMtbl.MissionObjective>();
    public bool goTime;
    private BaseBWD baseBWD;
    private float timeElapsed;
    private bool previousGoTime;
    private UnityEngine.AudioSource audio;
    private bool missionFinished;
    private int mandatoryTotal;
    private int mandatoryDone;

    /// <summary>
    /// Awake runs before Start and before the first Update, so the collections rebuilt here are
    /// empty when the mission begins, whatever was assigned to them earlier. inspectionRegistry and
    /// leaveLevels are not reset here.
    /// </summary>
    private void Awake()
    {
        audio = gameObject.GetComponent<UnityEngine.AudioSource>();
        // If no GameObject named "Manager" exists, the method returns here, which leaves baseBWD
        // and activeObjectives unassigned. Any later path that writes the debrief suffix or
        // mission status needs baseBWD to be set.
        UnityEngine.GameObject managerGO = UnityEngine.GameObject.Find("Manager");
        if (managerGO == null)
        {
            return;
        }

        baseBWD = managerGO.GetComponent<BaseBWD>();
        activeObjectives = new System.Collections.Generic.List<MWImporter.BWD.BWDMtbl.MissionObjective>();
        gpsGroupRegistry = new System.Collections.Generic.Dictionary<int, UnityEngine.GameObject>();
        entityRegistry = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<UnityEngine.GameObject>>();
        navps = new System.Collections.Generic.Dictionary<string, MWImporter.BWD.BWDNavP>();
    }

    /// <summary>
    /// Start copies the entries of MissionData.missionTables into mtbls in the same order, so an
    /// index into mtbls names the same table index as MissionData.missionTables. It reads
    /// missionTables[0] at the end, so it needs at least one mission table to be loaded.
    /// </summary>
    private void Start()
    {
        mtbls = new System.Collections.Generic.List<MWImporter.BWD.BWDMtbl>();
        for (int i = 0; i < MissionData.missionTables.Count; i++)
        {
            mtbls.Add(MissionData.missionTables[i]);
        }

        foreach (MWImporter.BWD.BWDMtbl mtbl in mtbls)
        {
            for (int i = 0; i < mtbl.Objectives.Length; i++)
            {
            }
        }

        MWImporter.BWD.BWDMtbl mtbl1 = MissionData.missionTables[0];
    }

    // Update is called once per frame
    private void Update()
    {
        // Nothing below runs while goTime is false. That includes the timer, so timeElapsed
        // measures only the time spent with goTime set.
        if (!goTime)
        {
            return;
        }

        timeElapsed += UnityEngine.Time.deltaTime;

        // This is a one-shot step on the first active frame. It copies every nav point from
        // MissionData.navPs into navps, keyed by its lower-cased bwd file name. When two nav
        // points share a name, only the first one enumerated is kept, because later entries fail
        // the ContainsKey check.
        if (!previousGoTime)
        {
            foreach (System.Collections.Generic.KeyValuePair<int, MWImporter.BWD.BWDNavP> pair in MissionData.navPs)
            {
                if (!navps.ContainsKey(pair.Value.bwdFile.ToLower()))
                {
                    navps.Add(pair.Value.bwdFile.ToLower(), pair.Value);
                }
            }
            previousGoTime = true;
        }

        // The display is rebuilt from scratch every frame. UpdateResults appends the visible
        // objectives of table 0 to it, and CheckMissionEnd then appends the mandatory summary.
        descriptionDisplay.text = string.Empty;

        MWImporter.BWD.BWDMtbl mtbl = MissionData.missionTables[0];

        // Objectives are evaluated before the queue is serviced, so any sound that UpdateResults
        // queued this frame can start playing in the same frame.
        UpdateResults();

        PlaySound();
        if (!missionFinished)
        {
            CheckMissionEnd();
            descriptionDisplay.text += string.Format("##################\n{0} of {1} mandatory objectives completes\n", mandatoryDone, mandatoryTotal);
        }
        else
        {
            // Once the mission is finished, UpdateResults and PlaySound keep running every frame.
            // Scene 5 loads only when the AudioSource is idle. Because PlaySound runs first, a
            // queued clip that loads has already started before this check, so the load waits for
            // the queue to drain.
            if (!audio.isPlaying)
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene(5);
            }
        }
    }

    /// <summary>
    /// Turns a sound name into an archive path and appends it to the queue. For example, "ABC"
    /// becomes "SNDS/ABC.SFL". An empty name queues nothing, but null passes the check and becomes
    /// "SNDS/.SFL".
    /// </summary>
    public void PlaySound(string sound)
    {
        if (sound == "")
        {
            return;
        }

        string fileName = "SNDS/" + sound + ".SFL";
        audioQueue.Add(fileName);
    }

    /// <summary>
    /// This overload queues exactly the same path as the one-argument overload.
    /// </summary>
    public void PlaySound(string sound, int objNum)
    {
        if (sound == "")
        {
            return;
        }

        string fileName = "SNDS/" + sound + ".SFL";
        audioQueue.Add(fileName);
    }

    /// <summary>
    /// Starts at most one clip per frame, and only when nothing is playing, so the queued sounds
    /// play one after another in the order they were added. The first entry is removed before
    /// loading. If the archive returns null, the clip is set to null and the entry is still
    /// consumed.
    /// </summary>
    private void PlaySound()
    {
        if (!audio.isPlaying && audioQueue.Count > 0)
        {
            string sfl = audioQueue[0];
            audioQueue.Remove(audioQueue[0]);
            audio.clip = MWImporter.MWArchive.Instance.Load<MWImporter.MWSFLFile>(sfl)?.audioClip;
            audio.Play();
        }
    }

    /// <summary>
    /// Writes Success straight into the objective at the given table and index, without checking
    /// activation. An index outside the table or array throws.
    /// </summary>
    public void SetObjectiveComplete(int starID, int index)
    {
        MissionData.missionTables[starID].Objectives[index].condition = (int)RecordResult.Success;
    }

    /// <summary>
    /// Scans the table in order and returns the first objective that is active and still has
    /// condition None. If none qualifies, it returns the last objective of the table. For a table
    /// with no objectives, it returns the freshly constructed default. Example: objectives 0 and 1
    /// are done and objective 2 is active and None, so objective 2 is returned.
    /// </summary>
    public MWImporter.BWD.BWDMtbl.MissionObjective GetCurrentObjectives(int starID)
    {
        MWImporter.BWD.BWDMtbl.MissionObjective result = new MWImporter.BWD.BWDMtbl.MissionObjective();
        MWImporter.BWD.BWDMtbl mtbl = MissionData.missionTables[starID];
        for (int i = 0; i < mtbl.Objectives.Length; i++)
        {
            result = mtbl.Objectives[i];
            if (GetObjectiveActive(result) && GetObjectiveCondition(result, RecordResult.None))
            {
                return result;
            }
        }

        return result;
    }

    /// <summary>
    /// Evaluates every objective of every table once per frame. Each case sets the objective's
    /// condition and queues its sound. The color chosen here is used only when printing table 0,
    /// where white means pending, green means resolved and red means failed or inactive. Actions
    /// without a case keep the color white.
    /// </summary>
    private void UpdateResults()
    {
        int i;
        int starID;
        // missionNumber must be a valid table index, because this read happens on every frame
        // before the loop starts.
        MWImporter.BWD.BWDMtbl mtbl = MissionData.missionTables[missionNumber];
        for (starID = 0; starID < MissionData.missionTables.Count; starID++)
        {
            mtbl = MissionData.missionTables[starID];
            for (i = 0; i < mtbl.Objectives.Length; i++)
            {
                string color = "white";
                MWImporter.BWD.BWDMtbl.MissionObjective objective = mtbl.Objectives[i];
                switch (objective.Action)
                {
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_UNLOCK_NEW_OBJ:
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_UNLOCK_OPTONLY_OBJ:
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_UNLOCK_SECONLY_OBJ:
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_COMPLETE_OBJ:
                        break;
                    // This action needs no activation. Its first evaluation moves it from None to
                    // Completed and queues its success sound. After that, the condition check
                    // keeps it from firing again.
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_ORX_16:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            objective.condition = (int)RecordResult.Completed;
                            PlaySound(objective.SuccessAudioName, i);
                        }

                        break;
                    // This case does not check the condition, so it is re-evaluated every frame,
                    // even after a Success. While the objective is active, a target group missing
                    // from entityRegistry fails it. If the group is present and timeElapsed has
                    // reached objective.Time, it succeeds. Example: with Time 120, it succeeds at
                    // 120 seconds of active play.
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_TIME_PROTECT_GIVEN_MISSION:
                        if (GetObjectiveActive(objective))
                        {
                            color = "white";
                            if (entityRegistry.ContainsKey(objective.TargetBwdName))
                            {
                                if (timeElapsed >= objective.Time)
                                {
                                    objective.condition = (int)RecordResult.Success;
                                }
                            }
                            else
                            {
                                objective.condition = (int)RecordResult.Failed;
                                color = "red";
                            }
                        }

                        break;
                    // Succeeds only when the target group is registered and its list has become
                    // empty. Example: a list of 3 entities stays None until all 3 are removed. A
                    // group that was never registered never succeeds.
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_COMPLETE_ENTITY_GROUP:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                if (entityRegistry.ContainsKey(objective.TargetBwdName) &&
                                    entityRegistry[objective.TargetBwdName].Count == 0)
                                {
                                    objective.condition = (int)RecordResult.Success;
                                    PlaySound(objective.SuccessAudioName, i);
                                }
                            }
                        }
                        else
                        {
                            color = "green";
                        }

                        break;
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_MARK_ENTITY_GROUP_AS_COMPLETE:
                        break;
                    // Success is set when this table's GPS group object is at or beyond the nav
                    // point radius. Example: with radius 50, a distance of 60 succeeds, and a
                    // later distance of 40 resets the condition to None. leaveLevels makes the
                    // success and its sound happen once per exit. Both gpsGroupRegistry[StarId]
                    // and navps[lower-cased name] must exist, or the lookups throw.
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_LEAVE_LEVEL:
                        if (GetObjectiveActive(objective))
                        {
                            color = "white";
                            string bwd = objective.TargetBwdName.ToLower();
                            if (UnityEngine.Vector3.Distance(gpsGroupRegistry[mtbl.StarId].transform.position, navps[bwd].coords) >=
                                navps[objective.TargetBwdName.ToLower()].radius)
                            {
                                if (!leaveLevels.Contains(objective))
                                {
                                    leaveLevels.Add(objective);
                                    objective.condition = (int)RecordResult.Success;
                                    UnityEngine.Debug.Log(string.Format("Mission {0}, Objective {1} completed", starID, i));
                                    PlaySound(objective.SuccessAudioName, i);
                                }
                            }
                            else
                            {
                                if (leaveLevels.Contains(objective))
                                {
                                    objective.condition = (int)RecordResult.None;
                                    leaveLevels.Remove(objective);
                                }
                            }
                        }
                        else
                        {
                            color = "red";
                        }

                        break;
                    // This fails as soon as its activation records are satisfied. It then ends the
                    // mission directly with the failure debrief and a red status line. Because
                    // missionFinished is now true, Update skips CheckMissionEnd, so FinishMission
                    // does not overwrite the status set here.
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_FAIL_TIMEOUT:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                objective.condition = (int)RecordResult.Failed;
                                PlaySound(mtbl.FailAudioName);
                                baseBWD.deBriefSuffix = "DBFF.BWD"; //FAIL
                                // The character 'M' has the same value as Critical.Mandatory, so
                                // this marks the objective as mandatory.
                                objective.Critical = (int)'M';
                                baseBWD.missionStatus = "<color=\"red\">You have failed to complete your mission!</color>";
                                missionFinished = true;
                            }
                        }
                        else
                        {
                            color = "red";
                        }

                        break;
                    // Completes itself and also marks objective TargetNumber of table 0 as
                    // Completed. The sound queued here is the table's success audio, not the
                    // objective's own.
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_SET_OBJ_COMPLETE:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                objective.condition = (int)RecordResult.Completed;
                                mtbls[0].Objectives[objective.TargetNumber].condition = (int)RecordResult.Completed;
                                PlaySound(mtbl.SuccessAudioName);
                                UnityEngine.Debug.Log(string.Format("Mission {0}, Objective {1} completed", starID, i));
                            }
                        }

                        break;
                    // This objective records itself as Completed and pushes Failed onto objective
                    // TargetNumber of table 0. CheckMissionEnd ends the mission if that target is
                    // mandatory.
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_SET_OBJ_FAILED:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                objective.condition = (int)RecordResult.Completed;
                                mtbls[0].Objectives[objective.TargetNumber].condition = (int)RecordResult.Failed;
                                PlaySound(objective.SuccessAudioName);
                                UnityEngine.Debug.Log(string.Format("Mission {0}, Objective {1} completed", starID, i));
                            }
                        }
                        else
                        {
                            color = "green";
                        }

                        break;
                    // Records itself as Completed and sets objective TargetNumber of table 0 to
                    // Success. Both Completed and Success count as done in CheckMissionEnd.
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_SET_OBJ_SUCCEEDED:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                objective.condition = (int)RecordResult.Completed;
                                mtbls[0].Objectives[objective.TargetNumber].condition = (int)RecordResult.Success;
                                PlaySound(objective.SuccessAudioName);
                                UnityEngine.Debug.Log(string.Format("Mission {0}, Objective {1} completed", starID, i));
                            }
                        }
                        else
                        {
                            color = "green";
                        }

                        break;
                    // Fires once, then flips the Type of the target objective in table 0. Visible
                    // becomes Hidden, and any other value becomes Visible, which shows or hides
                    // that objective in PrintObjective from the next print onward.
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_TOGGLE_VISIBLE:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                UnityEngine.Debug.Log(string.Format("Mission {0}, Objective {1} completed", starID, i));
                                objective.condition = (int)RecordResult.Success;
                                PlaySound(objective.SuccessAudioName, i);
                                if (mtbls[0].Objectives[objective.TargetNumber].Type == (int)ObjectiveType.Visible)
                                {
                                    mtbls[0].Objectives[objective.TargetNumber].Type = (int)ObjectiveType.Hidden;
                                }
                                else
                                {
                                    mtbls[0].Objectives[objective.TargetNumber].Type = (int)ObjectiveType.Visible;
                                }
                            }
                        }
                        else
                        {
                            color = "green";
                        }

                        break;
                    // Has the same effect as ACTION_SET_OBJ_COMPLETE. Both this objective and its
                    // table 0 target become Completed, and the table's success audio is queued.
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_KILL_OBJ:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                objective.condition = (int)RecordResult.Completed;
                                mtbls[0].Objectives[objective.TargetNumber].condition = (int)RecordResult.Completed;
                                PlaySound(mtbl.SuccessAudioName);
                                UnityEngine.Debug.Log(string.Format("Mission {0}, Objective {1} completed", starID, i));
                            }
                        }
                        else
                        {
                            color = "green";
                        }
                        break;
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_PROTECT_TARGET:
                        break;
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_PROTECT_ZONE:
                        break;
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_ANDX_256:
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_ORX_256:
                        break;
                    // Succeeds once the GPS group is within the nav point radius. Example: with
                    // radius 50, a distance of 30 succeeds. Unlike the leave-level case, leaving
                    // the radius again does not reset the result. The same two dictionary keys
                    // must exist.
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_REACH_ENTITY_GROUP:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                string bwd = objective.TargetBwdName.ToLower();
                                if (UnityEngine.Vector3.Distance(gpsGroupRegistry[mtbl.StarId].transform.position, navps[bwd].coords) <=
                                    navps[objective.TargetBwdName.ToLower()].radius)
                                {
                                    objective.condition = (int)RecordResult.Success;
                                    UnityEngine.Debug.Log(string.Format("Mission {0}, Objective {1} completed", starID, i));
                                    PlaySound(objective.SuccessAudioName, i);
                                }
                            }
                        }
                        else
                        {
                            color = "green";
                        }

                        break;
                    // The guard tests entityRegistry, but the loop reads inspectionRegistry, so
                    // any group registered in the first dictionary must also have an entry in the
                    // second. Entities that carry neither GameThingParams nor GPSParams are
                    // ignored. An empty list succeeds at once, because completed starts out true.
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_INSPECTION:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if (GetObjectiveActive(objective))
                            {
                                if (entityRegistry.ContainsKey(objective.TargetBwdName))
                                {
                                    bool completed = true;
                                    foreach (UnityEngine.GameObject entity in inspectionRegistry[objective.TargetBwdName])
                                    {
                                        GameThingParams gameThing = entity.GetComponent<GameThingParams>();

                                        if (gameThing != null)
                                        {
                                            if (!gameThing.inspected)
                                            {
                                                completed = false;
                                            }
                                        }
                                        else
                                        {
                                            GPSParams gpsThing = entity.GetComponent<GPSParams>();
                                            if (gpsThing != null && !gpsThing.inspected)
                                            {
                                                completed = false;
                                            }
                                        }
                                    }
                                    if (completed)
                                    {
                                        UnityEngine.Debug.Log(string.Format("Mission {0}, Objective {1} completed", starID, i));
                                        objective.condition = (int)RecordResult.Success;
                                        PlaySound(objective.SuccessAudioName, i);
                                    }
                                }
                            }
                        }
                        else
                        {
                            color = "green";
                        }
                        break;
                    // Succeeds when the objective is active and either its first record points at
                    // a nonzero objective number or its target is "null.bwd". Because the first
                    // record is read before the other tests, recordList needs at least one entry.
                    case (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_ORX_4096:
                        if (GetObjectiveCondition(objective, RecordResult.None))
                        {
                            color = "white";
                            if ((objective.recordList[0].ObjectiveNumber != 0 || objective.TargetBwdName == "null.bwd") && GetObjectiveActive(objective))
                            {
                                objective.condition = (int)RecordResult.Success;
                                UnityEngine.Debug.Log(string.Format("Mission {0}, Objective {1} completed", starID, i));
                                PlaySound(objective.SuccessAudioName, i);
                            }
                        }
                        else
                        {
                            color = "green";
                        }

                        break;
                }

                // Only table 0 is shown to the player. The other tables are still evaluated
                // because their objectives can be referenced by activation records.
                if (starID == 0) PrintObjective(objective, i, color);
            }
        }
    }

    /// <summary>
    /// Builds the end-of-mission status from every objective of table 0, starting at index 0.
    /// Mandatory objectives are green when Completed or Success and red otherwise. Optional
    /// objectives are green when done, red when Failed and yellow when still open. The debrief
    /// defaults to the failure suffix and switches to the success suffix only if every mandatory
    /// objective is done.
    /// </summary>
    private void FinishMission()
    {
        bool mandatoryCompleted = true;
        baseBWD.deBriefSuffix = "DBFF.BWD";
        baseBWD.missionStatus = string.Empty;
        for (int i = 0; i < mtbls[0].Objectives.Length; i++)
        {
            MWImporter.BWD.BWDMtbl.MissionObjective obj = mtbls[0].Objectives[i];
            if (obj.Critical == (int)Critical.Mandatory)
            {
                if (obj.condition == (int)RecordResult.Completed || obj.condition == (int)RecordResult.Success)
                {
                    baseBWD.missionStatus += "<color=green>" + obj.Description + "</color>\n";
                }
                else
                {
                    baseBWD.missionStatus += "<color=red>" + obj.Description + "</color>\n";
                    mandatoryCompleted = false;
                }
            }
            else
            {
                if (obj.condition == (int)RecordResult.Completed || obj.condition == (int)RecordResult.Success)
                {
                    baseBWD.missionStatus += "<color=green>" + obj.Description + "</color>\n";
                }
                else if (obj.condition == (int)RecordResult.Failed)
                {
                    baseBWD.missionStatus += "<color=red>" + obj.Description + "</color>\n";
                }
                else
                {
                    baseBWD.missionStatus += "<color=yellow>" + obj.Description + "</color>\n";
                }
            }
        }

        if (mandatoryCompleted)
        {
            baseBWD.deBriefSuffix = "DBFS.BWD";
        }

        missionFinished = true;
    }

    /// <summary>
    /// Counts mandatory objectives in table 0 from index 1 on, so index 0 is never counted. mandatoryTotal
    /// is the total and mandatoryDone is the number done. The mission ends when all are done or any one
    /// has failed.
    /// </summary>
    private void CheckMissionEnd()
    {
        bool somethingFailed = false;
        mandatoryTotal = 0;
        mandatoryDone = 0;
        // Conditions other than None and Failed count as done, so Initial, Completed and Success
        // all add to mandatoryDone. Example: three mandatory objectives with Success, None and
        // Completed give 2 of 3, and the mission continues.
        for (int i = 1; i < mtbls[0].Objectives.Length; i++)
        {
            string color;
            MWImporter.BWD.BWDMtbl.MissionObjective obj = mtbls[0].Objectives[i];
            if (obj.Critical == (int)Critical.Mandatory)
            {
                mandatoryTotal++;
                if (obj.condition == (int)RecordResult.None)
                {
                    color = "yellow";
                }
                else if (obj.condition == (int)RecordResult.Failed)
                {
                    color = "red";
                    somethingFailed = true;
                }
                else
                {
                    color = "green";
                    mandatoryDone++;
                }

                descriptionDisplay.text += string.Format("<color=\"{0}>{1},</color>", color, i);
            }
        }

        descriptionDisplay.text += "\n";

        // If table 0 has no mandatory objectives after index 0, then 0 equals 0 and the mission
        // finishes on the first active frame.
        if (mandatoryTotal == mandatoryDone || somethingFailed)
        {
            FinishMission();
        }
    }

    /// <summary>
    /// Hidden objectives are skipped. Null characters are stripped from the description. Priority
    /// and Critical are printed by enum name, and a value that matches no member prints as its
    /// number. For example, a Priority of 3 prints "3".
    /// </summary>
    private void PrintObjective(MWImporter.BWD.BWDMtbl.MissionObjective objective, int num, string color)
    {
        if (objective.Type == (int)ObjectiveType.Hidden)
        {
            return;
        }
        else
        {
            descriptionDisplay.text += string.Format("<color={0}>#############\n{1} Objective: {2}\n{3}: {4}</color>\n", color, ((Priority)objective.Priority).ToString(), num, ((Critical)objective.Critical).ToString(), objective.Description.Replace("\0", ""));
        }
    }

    private bool CheckObjectiveRecords(MWImporter.BWD.BWDMtbl.MissionObjective objective)
    {
        return GetObjectiveActive(objective);
    }

    /// <summary>
    /// Initial counts as a positive result here, alongside Completed and Success.
    /// </summary>
    private bool IsPositiveResult(RecordResult result)
    {
        return result == RecordResult.Completed || result == RecordResult.Success || result == RecordResult.Initial;
    }

    /// <summary>
    /// Neutral results are never tested by the activation methods. A record that asks for None
    /// matches neither positive nor negative.
    /// </summary>
    private bool IsNeutralResult(RecordResult result)
    {
        return result == RecordResult.None;
    }

    private bool IsNegativeResult(RecordResult result)
    {
        return result == RecordResult.Failed;
    }

    /// <summary>
    /// ORX_16 objectives count as active exactly while their condition is None. Under AND, the
    /// method returns false at the first record whose required outcome is not met. Under OR, it
    /// returns true at the first record that matches. Otherwise the result comes from the last
    /// record's branch. An objective with no records is always active.
    /// </summary>
    public bool GetObjectiveActive(MWImporter.BWD.BWDMtbl.MissionObjective objective)
    {
        bool result = true;

        if (objective.Action == (int)MWImporter.BWD.BWDMtbl.Actions.ACTION_ORX_16)
        {
            if (objective.condition == (int)RecordResult.None)
            {
                return true;
            }

            return false;
        }

        for (int r = 0; r < objective.recordList.Count; r++)
        {
            MWImporter.BWD.BWDMtbl.ActivationRecord record = objective.recordList[r];

            int starID = record.StarId;
            int objNum = record.ObjectiveNumber;
            // A record names an objective by table and index. Both are used directly as indexes,
            // so a value out of range throws.
            MWImporter.BWD.BWDMtbl.MissionObjective recordObjective = MissionData.missionTables[starID].Objectives[objNum];

            switch (objective.RecordOperator)
            {
                // Example: the records require obj 2 positive and obj 3 negative, with conditions
                // Success and None. The first record passes and the second fails, so the objective
                // is inactive. A record whose required result is None never blocks under AND.
                case (int)RecordOperator.AND:
                    if (IsPositiveResult((RecordResult)record.Result) && !IsPositiveResult((RecordResult)recordObjective.condition))
                    {
                        return false;
                    }

                    if (IsNegativeResult((RecordResult)record.Result) && !IsNegativeResult((RecordResult)recordObjective.condition))
                    {
                        return false;
                    }

                    result = true;
                    break;
                // Example: the records require obj 2 positive, whose condition is None, and obj 3
                // negative, whose condition is Failed. The first record sets result to false, and
                // the second returns true.
                case (int)RecordOperator.OR:
                    if (IsPositiveResult((RecordResult)record.Result) && IsPositiveResult((RecordResult)recordObjective.condition))
                    {
                        return true;
                    }

                    if (IsNegativeResult((RecordResult)record.Result) && IsNegativeResult((RecordResult)recordObjective.condition))
                    {
                        return true;
                    }

                    result = false;
                    break;
                default:
                    UnityEngine.Debug.LogError("UNKNOWN OBJECTIVE OPERATOR " + objective.RecordOperator);
                    result = false;
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Counts how many records are satisfied, using the same tests as GetObjectiveActive. Under
    /// AND, a record counts unless its required outcome is unmet, so a record requiring None
    /// counts. Under OR, only matching records count. An unknown operator logs one error per
    /// record.
    /// </summary>
    public int GetNumRecordsActive(MWImporter.BWD.BWDMtbl.MissionObjective objective)
    {
        int num = 0;
        for (int r = 0; r < objective.recordList.Count; r++)
        {
            MWImporter.BWD.BWDMtbl.ActivationRecord record = objective.recordList[r];

            int starID = record.StarId;
            int objNum = record.ObjectiveNumber;
            MWImporter.BWD.BWDMtbl.MissionObjective recordObjective = MissionData.missionTables[starID].Objectives[objNum];

            switch (objective.RecordOperator)
            {
                case (int)RecordOperator.AND:
                    if ((IsPositiveResult((RecordResult)record.Result) && !IsPositiveResult((RecordResult)recordObjective.condition)) ||
                        (IsNegativeResult((RecordResult)record.Result) && !IsNegativeResult((RecordResult)recordObjective.condition)))
                    {
                        break;
                    }

                    num++;
                    break;
                case (int)RecordOperator.OR:
                    if (IsPositiveResult((RecordResult)record.Result) && IsPositiveResult((RecordResult)recordObjective.condition))
                    {
                        num++;
                    }
                    else if (IsNegativeResult((RecordResult)record.Result) && IsNegativeResult((RecordResult)recordObjective.condition))
                    {
                        num++;
                    }

                    break;
                default:
                    UnityEngine.Debug.LogError("UNKNOWN OBJECTIVE OPERATOR " + objective.RecordOperator);
                    break;
            }
        }

        return num;
    }

    /// <summary>
    /// Asking for Completed means "resolved in any way": every condition except None returns true,
    /// including Failed. Every other result must match exactly. Example: a condition of Failed
    /// returns true for Completed and false for Success.
    /// </summary>
    private bool GetObjectiveCondition(MWImporter.BWD.BWDMtbl.MissionObjective objective, RecordResult result)
    {
        if (result == RecordResult.Completed)
        {
            if (GetObjectiveCondition(objective, RecordResult.None))
            {
                return false;
            }

            return true;
        }
        if (objective.condition == (int)result)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Derives a result only from the records' required outcomes, without looking at any
    /// objective's current condition. With no records, it stays None. Under OR, the first record
    /// that requires neither Failed nor Initial gives Completed. Any record that requires Failed
    /// and is reached first gives Failed. Otherwise the result is Completed.
    /// </summary>
    private RecordResult GetResult(MWImporter.BWD.BWDMtbl.MissionObjective objective)
    {
        RecordResult result = RecordResult.None;
        for (int i = 0; i < objective.recordList.Count; i++)
        {
            result = RecordResult.Completed;
            if (objective.RecordOperator == (int)RecordOperator.OR && objective.recordList[i].Result != (int)RecordResult.Failed && objective.recordList[i].Result != (int)RecordResult.Initial)
            {
                result = RecordResult.Completed;
                break;
            }
            else if (objective.recordList[i].Result == (int)RecordResult.Failed)
            {
                result = RecordResult.Failed;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Joins the description, with null characters removed, to the enum name from GetResult,
    /// separated by one space. For example, an objective whose first record requires Failed gets "
    /// Failed" appended.
    /// </summary>
    private string GetDescriptionText(MWImporter.BWD.BWDMtbl.MissionObjective objective)
    {
        return objective.Description.Replace("\0", "") + " " + GetResult(objective).ToString();
    }
}
