/*
 * Keeps this object snapped to a grid anchor that follows the main camera in the x, z plane. Set
 * must run first to give the grid its span and the parent world transform; each LateUpdate then
 * feeds the camera position in hundredths of a unit to UpdateGrid.
 */
using UnityEngine;
using Demech2;

/// <summary>Warps this object to multiple of grid unit in x, z plane.</summary>
public sealed class ScroungeFollower : MonoBehaviour
{
  private readonly GridObject grid = new GridObject();

  private Transform world;

  /// <summary>Sets/resets state.</summary>
  public void Set(int p_span, bool p_hasChildren, Transform p_world)
  {
    this.world = p_world;
    this.grid.SetGridObject(p_span, p_hasChildren);
  }

  /// <summary>Updates grid position.</summary>
  public void UpdateGrid(Vector3 p_eye)
  {
    // Positions are rounded to whole hundredths; nothing moves unless the grid reports a change.
    if(!this.grid.UpdateGridObject(Mathf.RoundToInt(p_eye.x), Mathf.RoundToInt(p_eye.z)))
    {
      return;
    }

    // Anchor values are hundredths, so they are divided by 100 and y is pinned to 0.
    Vector3 pos = new Vector3(this.grid.m_anchorX, 0.0f, this.grid.m_anchorZ) / 100;

    this.transform.position = this.world != null ? this.world.TransformPoint(pos) : pos;
  }

  private void LateUpdate()
  {
    Camera cam = Camera.main;
    if(cam == null)
    {
      return;
    }

    Vector3 eye = this.world != null ? this.world.InverseTransformPoint(cam.transform.position) : cam.transform.position;

    this.UpdateGrid(eye * 100);
  }
}
