/*
 * Places a Unity camera around a vehicle in one of several scripted modes, each picked by a
 * numeric command. Enter copies that command's preset and resets the per-entry state. SimStep
 * feeds held keys into four I76KeyAxis integrators and turns their values into zoom, track angles
 * and overhead height. Apply then writes the camera transform each frame from that state. Ordnance
 * and radar modes follow external delegates and set Done once their hold timer runs out with no
 * fresh data.
 */
using UnityEngine;

/// <summary>Scripted external camera placements.</summary>
public sealed class I76ExternalCamera
{
	public enum Kind
	{
		Orbit,
		Track,
		Overhead,
		Hood,
		Fixed,
		Ordnance,
		RadarFromTarget,
		RadarFromPlayer,
		Inside,
	}

	public bool Active{get; private set;}

	public Kind Current
	{
		get{return kind;}
	}

	public bool Radar
	{
		get{return kind == Kind.RadarFromTarget || kind == Kind.RadarFromPlayer;}
	}

	/// <summary>
	/// Set by Apply when an ordnance or radar view has had nothing to follow for longer than its
	/// hold; while it is set, SimStep and Apply leave the camera alone.
	/// </summary>
	public bool Done{get; private set;}

	public struct State
	{
		internal Kind Kind;
		internal float Yaw;
		internal float Pitch;
		internal float YawTo;
		internal float PitchTo;
		internal float Zoom;
		internal float SmoothZoom;
		internal float Height;
		internal float Hold;
		internal Vector3 At;
		internal Quaternion Heading;
		internal object Round;
		internal Pose RoundPose;
		internal Vector3 LastTarget;
	}

	/// <summary>
	/// The snapshot holds only per-mode fields, so bounds, Far, the delegates and the key axes keep
	/// their current values across Restore.
	/// </summary>
	public State Save()
	{
		return new State{Kind = kind, Yaw = yaw, Pitch = pitch, YawTo = yawTo, PitchTo = pitchTo, Zoom = zoom, SmoothZoom = smoothZoom, Height = height, Hold = hold, At = at, Heading = heading, Round = round, RoundPose = roundPose, LastTarget = lastTarget};
	}

	public void Restore(State p_state)
	{
		kind = p_state.Kind;
		yaw = p_state.Yaw;
		pitch = p_state.Pitch;
		yawTo = p_state.YawTo;
		pitchTo = p_state.PitchTo;
		zoom = p_state.Zoom;
		smoothZoom = p_state.SmoothZoom;
		height = p_state.Height;
		hold = p_state.Hold;
		at = p_state.At;
		heading = p_state.Heading;
		round = p_state.Round;
		roundPose = p_state.RoundPose;
		lastTarget = p_state.LastTarget;
		// Restoring always resumes the view, even if it had already finished when it was saved.
		Done = false;
		Active = true;
	}

	private struct Preset
	{
		public Kind Kind;
		public float Yaw;
		public float Pitch;
		public Vector3 At;
		public bool Known;
	}

	/// <summary>
	/// Commands First to Last map to Presets indices 0 to 12, so Presets needs Last - First + 1 =
	/// 13 entries, the value of Binoculars.
	/// </summary>
	private const int First = 15;

	private const int Last = 27;

	/// <summary>
	/// Binoculars and Cockpit lie below First, so Has rejects them; Track, Ordnance, RadarA, RadarB
	/// and InsideView fall inside the range.
	/// </summary>
	public const int Binoculars = 13;
	public const int Cockpit = 14;
	public const int Track = 15;
	public const int Ordnance = 18;
	public const int RadarA = 24;
	public const int RadarB = 25;
	public const int InsideView = 27;

	private static readonly Preset[] Presets = new Preset[Binoculars];

	/// <summary>
	/// 0.2617994 is 15 degrees in radians. Index 11 (command 26) gets no preset, so its Known flag
	/// stays false.
	/// </summary>
	static I76ExternalCamera()
	{
		Presets[0] = new Preset{Kind = Kind.Track, Yaw = 0f, Pitch = 0.2617994f, Known = true};
		Presets[1] = new Preset{Kind = Kind.Orbit, Yaw = 180f * Mathf.Deg2Rad, Pitch = 0.2617994f, Known = true};
		Presets[2] = new Preset{Kind = Kind.Hood, At = new Vector3(0f, 0.7f, 3.5f), Known = true};
		Presets[4] = new Preset{Kind = Kind.Fixed, Yaw = 0f, At = new Vector3(-1.5f, 0f, 0.2f), Known = true};
		Presets[5] = new Preset{Kind = Kind.Fixed, Yaw = 180f * Mathf.Deg2Rad, At = new Vector3(-1.5f, 0f, -0.25f), Known = true};
		Presets[6] = new Preset{Kind = Kind.Orbit, Yaw = 150f * Mathf.Deg2Rad, Pitch = 0.2617994f, Known = true};
		Presets[7] = new Preset{Kind = Kind.Orbit, Yaw = 30f * Mathf.Deg2Rad, Pitch = 0.2617994f, Known = true};
		Presets[8] = new Preset{Kind = Kind.Overhead, Known = true};
		Presets[3] = new Preset{Kind = Kind.Ordnance, Known = true};
		Presets[9] = new Preset{Kind = Kind.RadarFromTarget, Known = true};
		Presets[10] = new Preset{Kind = Kind.RadarFromPlayer, Known = true};
		Presets[12] = new Preset{Kind = Kind.Inside, Known = true};
	}

	private const float MaxDistance = 150f;
	private const float Lift = 2f;
	private const float GroundGap = 0.5f;
	private const float OverheadStart = 100f;
	private const float FloorSlack = 0.1f;
	private const float FloorLift = 0.6f;
	/// <summary>
	/// 20 degrees in radians: the ordnance eye sits 5 units back along this angle and pitches down
	/// by the same amount.
	/// </summary>
	private const float OrdnancePitch = 0.3490658f;
	private const float OrdnanceBack = 5f;
	private const float OrdnanceHold = 1f;
	private const float EyeBase = 3f;
	private const float EyeBack = 7.5f;
	/// <summary>
	/// Compared with the inverse of the eye-to-target length, so tilting starts when the two points
	/// are closer than about 33.3 units.
	/// </summary>
	private const float TiltFrom = 0.03f;
	private const float TiltRate = 7.5f;
	private const float TiltMax = 0.5235988f;
	/// <summary>
	/// One degree in radians, so each SimStep moves the track pitch or yaw target by the axis value
	/// in degrees, with pitch kept between 1 and 90 degrees.
	/// </summary>
	private const float TrackStep = 0.017453292f;
	private const float TrackPitchMin = 0.017453292f;
	private const float TrackPitchMax = 1.5707964f;
	private const float OverheadRate = 0.01f;
	private const float OverheadMin = 4f;
	/// <summary>
	/// OverheadMin multiplies radius and OverheadMax multiplies Far, giving a height range of 28 to
	/// 850 with the defaults of 7 and 1000.
	/// </summary>
	private const float OverheadMax = 0.85f;

	public float Far = 1000f;

	private Kind kind;
	private float yaw;
	private float pitch;
	private float height;

	private Vector3 at;
	private float smoothZoom = ZoomStart;
	private float yawTo;
	private float pitchTo = TrackPitchStart;
	private float zoom = ZoomRest;
	/// <summary>
	/// The distance axis yields whole numbers from 1 to 10, which multiply radius; the pitch, yaw
	/// and zoom axes are centred on 0.
	/// </summary>
	private readonly I76KeyAxis trackDistance = new I76KeyAxis(4, 1, 10, 4, 16);
	private readonly I76KeyAxis trackPitch = new I76KeyAxis(0, -10, 10, 3, 16);
	private readonly I76KeyAxis trackYaw = new I76KeyAxis(0, -10, 10, 3, 16);
	private readonly I76KeyAxis overviewZoom = new I76KeyAxis(0, -32, 32, 4, 16);
	private float radius = 7f;
	private Vector3 centre;
	private Quaternion heading = Quaternion.identity;

	/// <summary>
	/// Opaque handle of the followed round, compared by reference with LastRound's result to tell
	/// whether a newer round has replaced it.
	/// </summary>
	private object round;

	private Pose roundPose;

	private float hold;

	private Vector3 lastTarget;

	/// <summary>The newest round fired by the vehicle, or null when there is none.</summary>
	public System.Func<object> LastRound;

	/// <summary>Where that round is this frame; null once it is gone.</summary>
	public System.Func<object, Pose?> RoundPose;

	/// <summary>
	/// Position of the radar target, or null when there is none; null makes Apply count down the
	/// hold.
	/// </summary>
	public System.Func<Vector3?> RadarTarget;

	/// <summary>
	/// Enter indexes Presets without checking the range, so callers test the command here first.
	/// </summary>
	public static bool Has(int p_command)
	{
		return p_command >= First && p_command <= Last && Presets[p_command - First].Known;
	}

	/// <summary>
	/// A zero or negative radius keeps the previous one, which starts at 7.
	/// </summary>
	public void SetBounds(Vector3 p_centre, float p_radius)
	{
		centre = p_centre;
		if(p_radius > 0f)
			radius = p_radius;
	}

	/// <summary>
	/// The axes advance even while the view is inactive or done, so distance changes made earlier
	/// apply when Enter next reads them.
	/// </summary>
	public void SimStep(I76DriveInput p_input, float p_rawDt)
	{
		if(p_input == null)
			return;

		trackDistance.Step(p_input.HeldInFrame("track_distance_plus"), p_input.HeldInFrame("track_distance_minus"), p_input.HeldInFrame("track_distance_reset"), p_rawDt);
		trackPitch.Step(p_input.HeldInFrame("track_pitch_plus"), p_input.HeldInFrame("track_pitch_minus"), false, p_rawDt);
		trackYaw.Step(p_input.HeldInFrame("track_yaw_plus"), p_input.HeldInFrame("track_yaw_minus"), false, p_rawDt);
		overviewZoom.Step(p_input.HeldInFrame("overview_zoom_plus"), p_input.HeldInFrame("overview_zoom_minus"), false, p_rawDt);

		if(!Active || Done)
			return;

		if(kind == Kind.Track)
			{
			// For example, an axis value of 3 lowers the pitch target by 3 degrees on each call.
			pitchTo = Mathf.Clamp(pitchTo - trackPitch.Value * TrackStep, TrackPitchMin, TrackPitchMax);
			yawTo -= trackYaw.Value * TrackStep;
			zoom = Mathf.Clamp(trackDistance.Value, 1f, 10f);
			}
		else if(kind == Kind.Orbit)
			zoom = Mathf.Clamp(trackDistance.Value, 1f, 10f);
		else if(kind == Kind.Overhead)
			{
			// A value of 10 shrinks the height by 10% per call and negative values raise it. The
			// ceiling is applied before the floor, so the floor wins if radius*4 exceeds Far*0.85.
			height *= 1f - overviewZoom.Value * OverheadRate;
			if(height > Far * OverheadMax)
				height = Far * OverheadMax;
			if(height < radius * OverheadMin)
				height = radius * OverheadMin;
			}
	}

	/// <summary>
	/// Flattens the forward vector onto the ground plane. A car pointing straight up or down gives
	/// a near-zero vector, so identity is returned instead of calling LookRotation.
	/// </summary>
	private static Quaternion Heading(Transform p_car)
	{
		Vector3 flat = p_car.forward;
		flat.y = 0f;
		return flat.sqrMagnitude < 0.000001f ? Quaternion.identity : Quaternion.LookRotation(flat.normalized);
	}

	public void Enter(int p_command, Transform p_car)
	{
		Preset preset = Presets[p_command - First];
		kind = preset.Kind;
		yaw = preset.Yaw;
		pitch = preset.Pitch;
		at = preset.At;
		zoom = Mathf.Clamp(trackDistance.Value, 1f, 10f);

		// Track starts at its targets so it does not ease in, while other kinds ease from the old
		// smoothZoom.
		if(kind == Kind.Track)
			{
			smoothZoom = zoom;
			pitch = pitchTo;
			yaw = yawTo;
			}
		height = OverheadStart;
		heading = Heading(p_car);
		Done = false;

		// Starts from the car's pose so the ordnance view has a place to look even without a round
		// or its pose.
		roundPose = new Pose(p_car.position, p_car.rotation);
		round = kind == Kind.Ordnance ? LastRound?.Invoke() : null;
		if(round != null)
			{
			Pose? p = RoundPose?.Invoke(round);
			if(p != null)
				roundPose = p.Value;
			}

		// Ordnance views last 1 second and all other kinds 3 seconds after their subject is lost.
		if(kind == Kind.Ordnance)
			hold = OrdnanceHold;
		else
			hold = RadarHold;
		Active = true;
	}

	public void Leave()
	{
		Active = false;
	}

	private const float ZoomRest = 4f;

	private const float ZoomStart = 5.5f;

	private const float TrackPitchStart = 0.5235988f;

	/// <summary>
	/// Puts the eye 3 units above p_from and 7.5 units back along the line to p_to, aiming from a
	/// point 2 units below p_from. Equal points leave the camera untouched.
	/// </summary>
	private static void LookFromTo(Camera p_view, Vector3 p_from, Vector3 p_to, System.Func<Vector3, float> p_ground)
	{
		Vector3 direction = p_to - (p_from - Vector3.up * AimDrop);
		float length = direction.magnitude;
		if(length < 0.000001f)
			return;

		float inverse = 1f / length;
		direction *= inverse;
		Vector3 eye = p_from + Vector3.up * EyeBase;
		Quaternion rotation = Quaternion.LookRotation(direction);
		Vector3 offset = direction * -EyeBack;

		// A horizontal vector at right angles to the aim; it is zero for a vertical aim, which
		// skips the tilt.
		Vector3 turn = new Vector3(direction.z, 0f, -direction.x);
		if(inverse > TiltFrom && turn.sqrMagnitude > 0.000000000001f)
			{
			// At a length of 20, inverse is 0.05, giving (0.05 - 0.03) * 7.5 = 0.15 rad (about 8.6
			// degrees). At 10 it reaches the 30 degree cap, so the eye rises and looks down more
			// as the points close in.
			Quaternion tilt = Quaternion.AngleAxis(Mathf.Min((inverse - TiltFrom) * TiltRate, TiltMax) * Mathf.Rad2Deg, turn.normalized);
			rotation = tilt * rotation;
			offset = tilt * offset;
			}
		Vector3 position = eye + offset;
		position.y = Floor(position.y, p_ground.Invoke(position));
		p_view.transform.SetPositionAndRotation(position, rotation);
	}

	private static float Ease(float p_from, float p_to, float p_k)
	{
		// Snaps to the target for a step above 0.95, a negative step or a gap under 0.005;
		// otherwise it moves the fraction p_k of the way.
		return p_k < 0f || p_k > 0.95f || Mathf.Abs(p_to - p_from) < 0.005f ? p_to : p_from + (p_to - p_from) * p_k;
	}

	public void Apply(Camera p_view, Transform p_car, I76DriveInput p_input, System.Func<Vector3, float> p_ground, float p_dt, Vector3 p_eye)
	{
		if(!Active || Done)
			return;

		if(kind == Kind.Ordnance)
			{
			object last = LastRound?.Invoke();
			// Reference equality: a newer round, or a null pose, stops updates and runs the hold
			// down from the last known pose.
			if(last != null && last == round && RoundPose?.Invoke(round) is Pose pose)
				{
				hold = OrdnanceHold;
				roundPose = pose;
				}
			else if((hold -= p_dt) <= 0f)
				{
				Done = true;
				return;
				}
			// This works out to (0, 1.71, -4.70) in the round's frame, behind the round and above
			// it.
			Vector3 back = new Vector3(0f, Mathf.Sin(OrdnancePitch), -Mathf.Cos(OrdnancePitch)) * OrdnanceBack;
			p_view.transform.SetPositionAndRotation(roundPose.position + roundPose.rotation * back, roundPose.rotation * Quaternion.Euler(OrdnancePitch * Mathf.Rad2Deg, 0f, 0f));
			return;
			}

		if(Radar)
			{
			if(RadarTarget?.Invoke() is Vector3 target)
				{
				hold = RadarHold;
				lastTarget = target;
				}
			else if((hold -= p_dt) <= 0f)
				{
				Done = true;
				return;
				}

			// RadarFromTarget views the car from the target, and RadarFromPlayer views the target
			// from the car.
			if(kind == Kind.RadarFromTarget)
				{
				LookFromTo(p_view, lastTarget, p_car.position, p_ground);
				return;
				}
			LookFromTo(p_view, p_car.position, lastTarget, p_ground);
			return;
			}

		if(kind == Kind.Hood)
			{
			// p_eye holds radians, converted to degrees for Euler and applied on top of the car's
			// rotation.
			p_view.transform.SetPositionAndRotation(p_car.TransformPoint(at), p_car.rotation * Quaternion.Euler(p_eye.x * Mathf.Rad2Deg, p_eye.y * Mathf.Rad2Deg, p_eye.z * Mathf.Rad2Deg));
			return;
			}

		if(kind == Kind.Inside)
			{
			// A point 2 units up and one radius behind the bounds centre, in car space.
			Vector3 position = p_car.TransformPoint(centre + new Vector3(0f, Lift, -radius));
			position.y = Floor(position.y, p_ground.Invoke(position));
			p_view.transform.SetPositionAndRotation(position, p_car.rotation);
			return;
			}

		if(kind == Kind.Fixed)
			{
			Vector3 position = p_car.TransformPoint(at + centre);
			// Uses a plain 0.5 gap rather than Floor, so the camera is lifted only as far as the
			// gap.
			float floor = p_ground.Invoke(position) + GroundGap;
			if(position.y < floor)
				position.y = floor;
			p_view.transform.SetPositionAndRotation(position, p_car.rotation * Quaternion.Euler(0f, yaw * Mathf.Rad2Deg, 0f));
			return;
			}

		if(kind == Kind.Overhead)
			{
			Vector3 position = p_car.position;
			// The height is measured from the ground under the car, and Euler(90, 0, 0) looks
			// straight down.
			position.y = p_ground.Invoke(position) + height;
			p_view.transform.SetPositionAndRotation(position, Quaternion.Euler(90f, 0f, 0f));
			return;
			}

		// Orbit and Track fall through to here. With k = dt * 2, any frame longer than 0.475 s
		// snaps every eased value.
		float k = p_dt * 2f;
		smoothZoom = Ease(smoothZoom, zoom, k);

		heading = Quaternion.Slerp(heading, Heading(p_car), Mathf.Min(0.95f, p_dt * 2f));
		// Orbit aims 2 units above the centre point, and Track aims at the centre itself.
		Vector3 focus = p_car.TransformPoint(centre) + (kind == Kind.Track ? Vector3.zero : Vector3.up * Lift);

		if(kind == Kind.Track)
			{
			pitch = Ease(pitch, pitchTo, k);
			yaw = Ease(yaw, yawTo, k);
			}

		// A radius of 7 at zoom 4 gives 28. A radius of 50 at zoom 4 gives 200, which is capped at
		// 150.
		float distance = Mathf.Min(MaxDistance, radius * smoothZoom);

		// Yaw and pitch are relative to the smoothed ground heading, so the view swings after the
		// car as it turns.
		Quaternion orbit = heading * Quaternion.Euler(0f, yaw * Mathf.Rad2Deg, 0f) * Quaternion.Euler(pitch * Mathf.Rad2Deg, 0f, 0f);
		Vector3 cameraPosition = focus + orbit * new Vector3(0f, 0f, -distance);

		cameraPosition.y = Floor(cameraPosition.y, p_ground.Invoke(cameraPosition));
		p_view.transform.SetPositionAndRotation(cameraPosition, orbit);
	}

	private const float RadarHold = 3f;

	private const float AimDrop = 2f;

	/// <summary>Keeps the eye above the ground.</summary>
	private static float Floor(float p_y, float p_ground)
	{
		// With ground at 10, a y of 10.55 gives 10.45 < 10.5 and is lifted to 10.6, while a y of
		// 10.65 stays as it is.
		return p_y - FloorSlack < p_ground + GroundGap ? p_ground + FloorLift : p_y;
	}
}
