using System.Collections.Generic;
using MWImporter.BWD;
using UnityEngine;

/// <summary>
/// The texture holder on the object tagged "SceneManager": the texture containers of the
/// scenario that is loaded, the first of them the one faces are drawn from.
/// </summary>
public sealed class SceneLoad : MonoBehaviour
{
    public List<BWDTextureContainer> textures = new List<BWDTextureContainer>();
}
