using UnityEngine;

/// <summary>The "Manager" object's marker the legacy loaders look for beside the SceneManager's
/// texture holder; it carries no options of its own.</summary>
public sealed class GraphicsOptions : MonoBehaviour
{
}
