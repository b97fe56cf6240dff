using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

using Demech2;

// The camera behind the simulation's eyepoint.  The point of view itself is
// computed in Eyepoint; this places the camera there, follows the pilot's eye
// through constraints, draws the shrunk cockpit shape on top and hides the pilot's
// own head while looking forward from the cockpit.
public sealed class CockpitCamera : MonoBehaviour, IEyepointHost
{
	/// <summary>
	/// In centimetres at full cockpit scale; scaled the same as the cockpit, the near plane becomes
	/// 8 * 0.333 / 100 = 0.02664.
	/// </summary>
	const float CockpitNearPlane = 8f;
	/// <summary>
	/// One third of the original size, so the shrunk cockpit fits inside the near plane set in
	/// Attach.
	/// </summary>
	const float CockpitScale = 0.333f;

	static CockpitCamera s_current;

	public static CockpitCamera Attach( Camera p_camera, Transform p_eye,
										Transform p_mech, Transform p_head,
										Transform p_cockpit, int p_cockpitHeight )
	{
		// A free-flying camera would fight the constraints, so it is switched off.
		if ( p_camera.TryGetComponent( out FreeCamera free ) ) { free.enabled = false; }

		CockpitCamera behaviour = p_camera.GetComponent<CockpitCamera>();
		if ( behaviour == null ) { behaviour = p_camera.gameObject.AddComponent<CockpitCamera>(); }
		// Only the most recently attached camera answers Regenerated and HidesHead.
		s_current = behaviour;

		behaviour.mech = p_mech;
		behaviour.head = p_head;
		behaviour.cockpitShape = p_cockpit;

		// Shrunk before the eye is constrained, placed about the eye after.
		if ( p_cockpit != null ) { behaviour.ShrinkCockpit( p_cockpit ); }

		// p_cockpitHeight is in centimetres; 150 puts the anchor 1.5 units above the eye.
		behaviour.baseLocalPosition = new Vector3( 0, p_cockpitHeight / 100f, 0 );
		behaviour.Constrain( p_eye );
		// Needs the camera already at the eye, which Constrain has just placed it on.
		behaviour.PlaceShrunkCockpit();
		behaviour.eyeCamera = p_camera;

		// A new mech or a respawn starts its view afresh.
		( behaviour.view ??= new Eyepoint( behaviour ) ).FirstEyepoint();

		behaviour.DrawCockpitOnTop( p_cockpit );
		p_camera.nearClipPlane = CockpitNearPlane * CockpitScale / 100f;
		p_camera.fieldOfView = Eyepoint.VerticalFov( 1f );

		// Place the camera now so the first frame is not drawn from the
		// constraint's neutral origin.
		behaviour.LateUpdate();

		return behaviour;
	}

	// Regeneration has rebuilt the model under the eye: the look and the shake are
	// reset, the eye is constrained again and the view starts afresh.
	public static void Regenerated()
	{
		CockpitCamera current = s_current;
		// Does nothing before Attach has constrained the camera to an eye.
		if ( current == null || current.eye == null ) { return; }

		current.view.ResetLook();
		CameraShake.ClearCameraShakeKeys();
		current.Constrain( current.eye );
		current.PlaceShrunkCockpit();
		current.view.FirstEyepoint();
	}

	Eyepoint view;
	Vector3 baseLocalPosition;
	Camera eyeCamera;
	Transform mech;
	Transform head;
	MechPilot pilot;

	bool headHidden;

	Transform eye;            // the pilot's cockpit eye, while constrained to it
	Transform eyeAnchor;      // a child of that eye at cockpit height
	Transform orbitEye;       // follows the player's eye in orbit view
	PositionConstraint orbitConstraint;
	Transform orbitSource;
	PositionConstraint positionConstraint;
	RotationConstraint rotationConstraint;
	Transform constraintTarget;

	Transform cockpitShape;   // shrunk about the eye
	Transform cockpitHolder;  // its parent, moved to keep the shrunk shape about the eye
	CustomPassVolume cockpitPass;
	int cockpitLayerMask;     // the cockpit layer, drawn by the custom pass

	// The cockpit shape is scaled down inside a holder of its own.
	void ShrinkCockpit( Transform p_cockpit )
	{
		cockpitHolder = new GameObject( "cockpit holder" ).transform;
		cockpitHolder.SetParent( p_cockpit.parent, false );
		p_cockpit.SetParent( cockpitHolder, false );
		p_cockpit.localScale *= CockpitScale;
	}

	// Moves the holder so the point under the camera stays where the full-size
	// shape had it.
	void PlaceShrunkCockpit()
	{
		if ( cockpitShape == null || cockpitHolder == null ) { return; }

		// Reset first, so repeated calls do not add up offsets.
		cockpitHolder.localPosition = Vector3.zero;
		Vector3 shapePosition = cockpitShape.position;
		Vector3 eyePosition = transform.position;
		// Scaling about the shape's own origin pulls a point p to origin + (p - origin) * 0.333;
		// moving the holder by the difference brings the eye point back onto the eye.
		Vector3 shrunk = shapePosition + ( eyePosition - shapePosition ) * CockpitScale;
		cockpitHolder.position += eyePosition - shrunk;
	}

	// The cockpit is culled from the camera and drawn by a custom pass after
	// everything else, so the world never cuts into it.
	void DrawCockpitOnTop( Transform p_cockpit )
	{
		if ( p_cockpit == null ) { return; }

		int layer = LayerMask.NameToLayer( "MechCockpits" );
		// Without the layer the cockpit stays in the normal camera pass.
		if ( layer < 0 ) { return; }

		cockpitLayerMask = 1 << layer;
		KeepCockpitOnLayer();

		if ( cockpitPass == null )
		{
			cockpitPass = eyeCamera.gameObject.AddComponent<CustomPassVolume>();
			cockpitPass.isGlobal = true;
			cockpitPass.targetCamera = eyeCamera;
			// Drawn after the scene but before post-processing, so the cockpit still gets post
			// effects.
			cockpitPass.injectionPoint = CustomPassInjectionPoint.BeforePostProcess;

			DrawRenderersCustomPass pass = new DrawRenderersCustomPass
			{
				name = "Cockpit",
				renderQueueType = CustomPass.RenderQueueType.All,
			};
			pass.targetColorBuffer = CustomPass.TargetBuffer.Camera;
			pass.targetDepthBuffer = CustomPass.TargetBuffer.Custom;
			pass.clearFlags = ClearFlag.Depth;
			pass.overrideDepthState = true;
			// The pass draws into its own cleared depth, so LessEqual with depth write sorts the
			// cockpit against itself only; the cull below keeps the main pass from drawing it twice.
			pass.depthCompareFunction = CompareFunction.LessEqual;
			pass.depthWrite = true;
			cockpitPass.customPasses.Add( pass );
		}

		( (DrawRenderersCustomPass)cockpitPass.customPasses[0] ).layerMask = cockpitLayerMask;
		// Called directly to apply the culling mask now, since the cockpit mask has only just been
		// set.
		OnEnable();
	}

	void KeepCockpitOnLayer()
	{
		if ( cockpitShape == null || cockpitLayerMask == 0 ) { return; }

		int layer = LayerMask.NameToLayer( "MechCockpits" );
		// Runs again every view update, so renderers added to the shape later are also moved onto
		// the layer.
		cockpitShape.GetComponentsInChildren( true, cockpitRenderers );
		foreach ( Renderer renderer in cockpitRenderers )
		{
			if ( renderer.gameObject.layer != layer ) { renderer.gameObject.layer = layer; }
			// Cockpit renderers are kept out of ray tracing, so the shrunk shape does not show in
			// traced effects.
			renderer.rayTracingMode = RayTracingMode.Off;
		}
	}

	void OnEnable()
	{
		if ( eyeCamera != null ) { eyeCamera.cullingMask &= ~cockpitLayerMask; }
		if ( eyeCamera != null && ViewHiddenTwin.HiddenLayer >= 0 )
		{
			// The hidden-body layer is culled every time the camera is enabled, so only
			// reflections and shadows show the twins.
			eyeCamera.cullingMask &= ~( 1 << ViewHiddenTwin.HiddenLayer );
		}
	}

	// Leaving a view puts the cockpit layer and the head back and clears the
	// cockpit flags.
	void OnDisable()
	{
		if ( cockpitPass != null ) { cockpitPass.enabled = false; }
		// The cockpit layer is put back into the mask, but the hidden-body layer stays culled.
		if ( eyeCamera != null ) { eyeCamera.cullingMask |= cockpitLayerMask; }
		ShowHead( true );
		Eyepoint.g_inCockpitView = Eyepoint.g_cockpitEyeSteady = false;
	}

	// The pilot's own body, seen from the inside.
	//
	//   "View::render - if in a cockpit AND looking forward, no body parts are
	//    displayed, period. (since it blocks the view)  Otherwise, it draws the
	//    model normally."
	//
	// Satellite cam looks back at his body from inside, so the head IS drawn there.
	void ShowHead( bool p_show )
	{
		headHidden = !p_show;
		if ( head == null ) { return; }

		if ( head.TryGetComponent( out MeshRenderer headRenderer ) ) { ShowRenderer( headRenderer, p_show ); }

		foreach ( Transform child in head )
		{
			// Children that carry UseMesh are skipped, so they stay as they are.
			if ( child.GetComponent<UseMesh>() == null && child.TryGetComponent( out MeshRenderer childRenderer ) )
			{
				ShowRenderer( childRenderer, p_show );
			}
		}

		foreach ( WindshieldFaces faces in head.GetComponentsInChildren<WindshieldFaces>( true ) )
		{
			faces.Show( p_show );
		}
	}

	public static bool HidesHead( Transform p_mesh )
	{
		// True only for the head mesh itself while the current camera is hiding it.
		return s_current != null && s_current.headHidden && p_mesh == s_current.head;
	}

	static void ShowRenderer( MeshRenderer p_renderer, bool p_show )
	{
		p_renderer.enabled = p_show;
		ViewHiddenTwin.Show( p_renderer, p_show );
	}

	public float RenderTicks => SimClock.RenderTicks;
	public float FrameDelta => SimClock.FrameDelta;
	public float FrameSeconds => Time.deltaTime;

	// The eye's position in simulation units and its angles relative to the body.
	public void ReadEye( out Vector3 p_units, out float p_heading, out float p_pitch, out float p_roll )
	{
		p_units = WorldSounds.ToUnits( transform.position );
		Quaternion local = SimShapeObject.Root != null
			? Quaternion.Inverse( SimShapeObject.Root.rotation ) * transform.rotation : transform.rotation;
		Vector3 angles = local.eulerAngles;
		// DeltaAngle maps Unity's 0..360 Euler angles into -180..180, so 350 reads as -10.
		p_pitch = Mathf.DeltaAngle( 0f, angles.x );
		p_heading = Mathf.DeltaAngle( 0f, angles.y );
		p_roll = Mathf.DeltaAngle( 0f, angles.z );
	}

	public void SetVerticalFov( float p_degrees )
	{
		if ( eyeCamera != null && eyeCamera.fieldOfView != p_degrees ) { eyeCamera.fieldOfView = p_degrees; }
	}

	// Turns the cockpit eye by the torso, the pilot's own look and the camera shake.
	public void PoseCockpitEye( float p_pan, float p_tilt )
	{
		// mech must be set, which Attach ensures before LateUpdate reaches this.
		if ( pilot == null ) { pilot = mech.GetComponent<MechPilot>(); }

		float twist = pilot != null ? pilot.RenderTorsoTwistDegrees : 0f;
		float pitch = pilot != null ? pilot.RenderTorsoPitchDegrees : 0f;
		// Only half of the eye's roll is passed to the camera.
		float roll = eye != null ? Mathf.DeltaAngle( 0f, eye.eulerAngles.z ) * 0.5f : 0f;

		Vector3 shake = Vector3.zero;
		if ( CameraShake.UpdateCameraShake( SimClock.RenderTicks ) )
		{
			Transform body = SimShapeObject.Root;
			// The shake offset is in centimetres, and it is turned into the body's frame so it
			// follows the mech's facing.
			Vector3 offset = CameraShake.PositionOffset / 100f;
			transform.position += body != null ? body.TransformVector( offset ) : offset;
			shake = CameraShake.AngleOffset;
		}

		transform.rotation = Quaternion.Euler( pitch + p_tilt + shake.x,
											   mech.eulerAngles.y + twist + p_pan + shake.y,
											   roll + shake.z );
	}

	public void GetPlayerEyeView( Demech2.Mech p_mech, out Vector3 p_units, out float p_heading )
	{
		MechPilot player = MechPilot.Of( p_mech );
		Transform playerEye = player.Sim.m_eyeObj;

		if ( playerEye == null )
		{
			p_units = (Vector3)player.Sim.Position;
			// HeadingFixed is 16.16 fixed point; 0x5A0000 gives 90 degrees.
			p_heading = player.Sim.HeadingFixed / 65536f;
			return;
		}

		// Raised to cockpit height the same way as the eye anchor.
		p_units = WorldSounds.ToUnits( playerEye.TransformPoint( baseLocalPosition ) );

		// Once the local mech is lost, the heading comes from the eye relative to the body root
		// rather than from the torso twist.
		if ( Debris.g_localMechLost )
		{
			Transform body = SimShapeObject.Root;
			Quaternion local = body != null ? Quaternion.Inverse( body.rotation ) * playerEye.rotation : playerEye.rotation;
			p_heading = local.eulerAngles.y;
			return;
		}

		p_heading = player.transform.eulerAngles.y + player.RenderTorsoTwistDegrees;
	}

	public bool AimRay( out Vector3 p_origin, out Vector3 p_direction )
	{
		p_origin = transform.position;
		p_direction = Vector3.forward;

		if ( mech == null ) { return false; }
		if ( pilot == null ) { pilot = mech.GetComponent<MechPilot>(); }

		float heading = eye != null ? eye.eulerAngles.y : mech.eulerAngles.y;
		float roll = eye != null ? eye.eulerAngles.z : 0f;
		// RenderTorsoPitch is 16.16 fixed point, like HeadingFixed.
		float pitch = pilot != null ? pilot.RenderTorsoPitch / 65536f : 0f;

		p_direction = Quaternion.Euler( pitch, heading, roll ) * Vector3.forward;
		return true;
	}

	void LateUpdate()
	{
		// Nothing to follow before a mech is attached.
		if ( mech == null ) { return; }
		view.UpdateEyepoint();
	}

	// Modes 0 and 6 are the cockpit views and follow the eye anchor; mode 1 is
	// orbit; every other view places the camera itself.
	public void TargetView( int p_mode )
	{
		// Modes other than 0, 6 and 1 free the camera for PlaceEye to move.
		Transform target = p_mode == 0 || p_mode == 6 ? eyeAnchor
						 : ( p_mode == 1 ? orbitEye : null );
		Target( target );
	}

	public void ViewUpdated( int p_mode )
	{
		bool inCockpit = p_mode == 0 || p_mode == 6;
		// The cockpit modes are left to the constraints and not placed here.
		if ( !inCockpit ) { PlaceEye(); }

		KeepCockpitOnLayer();
		if ( cockpitPass != null && cockpitPass.enabled != inCockpit ) { cockpitPass.enabled = inCockpit; }

		ShowHead( !inCockpit || Demech2.Cockpit.IsSatelliteView );
	}

	void PlaceEye()
	{
		Transform body = SimShapeObject.Root;
		Quaternion orientation = Quaternion.Euler( view.m_eyePitch, view.m_eyeHeading, view.m_eyeRoll );
		Quaternion placed = body != null ? body.rotation * orientation : orientation;

		if ( constraintTarget != orbitEye )
		{
			transform.SetPositionAndRotation( WorldSounds.ToWorld( view.m_eyeUnits ), placed );
			return;
		}

		// In orbit the orbit eye follows the player's eye, kept at the offset the
		// view puts it from there.
		MechPilot s_player = CombatSession.MechOf( Eyepoint.CameraPlayer );
		Transform playersEye = s_player != null ? s_player.Sim.m_eyeObj : null;

		if ( playersEye != null )
		{
			if ( playersEye != orbitSource )
			{
				orbitSource = playersEye;
				orbitConstraint.SetSources( new List<ConstraintSource> {
					new ConstraintSource { sourceTransform = playersEye, weight = 1 } } );
				orbitConstraint.constraintActive = true;
			}

			// The offset is redone each update, so the orbit eye keeps the view's distance as the
			// player's eye moves.
			orbitConstraint.translationOffset = WorldSounds.ToWorld( view.m_eyeUnits ) - playersEye.position;
		}
		else
		{
			orbitSource = null;
			orbitConstraint.constraintActive = false;
		}

		orbitEye.SetPositionAndRotation(
			WorldSounds.ToWorld( view.m_eyeUnits ),
			placed );
	}

	void Constrain( Transform p_eye )
	{
		// The camera sits at the scene root and follows the eye through position
		// and rotation constraints on an anchor under it.
		transform.SetParent( null, true );

		eye = p_eye;

		// The anchor is reused and parented to the new eye when the model is rebuilt.
		if ( eyeAnchor == null ) { eyeAnchor = new GameObject( "eye anchor" ).transform; }
		eyeAnchor.SetParent( p_eye, false );
		eyeAnchor.localPosition = baseLocalPosition;
		eyeAnchor.localRotation = Quaternion.identity;

		if ( orbitEye == null )
		{
			orbitEye = new GameObject( "orbit eye" ).transform;
			orbitConstraint = orbitEye.gameObject.AddComponent<PositionConstraint>();
			orbitConstraint.weight = 1;
		}

		if ( !TryGetComponent( out positionConstraint ) ) { positionConstraint = gameObject.AddComponent<PositionConstraint>(); }
		if ( !TryGetComponent( out rotationConstraint ) ) { rotationConstraint = gameObject.AddComponent<RotationConstraint>(); }
		// Cleared so that Target always rebinds the sources, even to the same anchor.
		constraintTarget = null;
		Target( eyeAnchor );
	}

	void Target( Transform p_target )
	{
		// A destroyed Unity object compares equal to null but is not a null reference; turning it
		// into a real null lets the checks below treat it as no target.
		if ( p_target == null && !ReferenceEquals( p_target, null ) ) { p_target = null; }
		// Skips rebinding the same target; a null target still passes once while the constraints
		// are active, so that they get switched off.
		if ( p_target == constraintTarget && ( p_target != null || !positionConstraint.constraintActive ) ) { return; }
		constraintTarget = p_target;

		if ( p_target == null )
		{
			positionConstraint.constraintActive = rotationConstraint.constraintActive = false;
			return;
		}

		ConstraintSource source = new ConstraintSource { sourceTransform = p_target, weight = 1 };
		positionConstraint.SetSources( new List<ConstraintSource> { source } );
		rotationConstraint.SetSources( new List<ConstraintSource> { source } );
		positionConstraint.translationOffset = positionConstraint.translationAtRest = Vector3.zero;
		rotationConstraint.rotationOffset = rotationConstraint.rotationAtRest = Vector3.zero;
		positionConstraint.weight = rotationConstraint.weight = 1;
		// Locked so that the zero offsets set just above are kept and the constraint does not
		// capture the current pose as an offset.
		positionConstraint.locked = rotationConstraint.locked = true;
		positionConstraint.constraintActive = rotationConstraint.constraintActive = true;

		// Jumps to the target now, so the first frame is not drawn before the constraint has run.
		transform.SetPositionAndRotation( p_target.position, p_target.rotation );
	}

	readonly List<Renderer> cockpitRenderers = new List<Renderer>();
}
