/*
 * Builds the objects of a named scene in code, and fills each field that the scene would set in
 * the inspector. Build takes a scene name, creates that scene's GameObjects and components, and
 * sets their fields directly when the fields are public or through Wire when they are not. Wire
 * finds a field by name through reflection. Components that must not wake before their fields are
 * set are added to an inactive holder through Unwired, and they wake only when the holder is
 * switched on after wiring. Prefab returns a fresh object carrying the loader components for a
 * Resources path, or null for a path it doesn't know.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace MekEngine.Player
{
    /// <summary>
    /// What each scene of the Unity project holds, built in code. A field that the scene wires in the
    /// inspector is set here, in its plainest working form.
    /// </summary>
    public static class Scenes
    {
        public static readonly string[] Names =
        {
            ShellMain.Scene, WorldScene.Scene, I76WorldScene.Scene, "MechViewer", "TextureViewer", "MeshPreview", "I76WorldViewer",
        };

        public static void Build(string p_scene)
        {
            // The switch has no default, so a name with no case here, including a name added to
            // Names without a case, builds nothing and raises no error.
            switch (p_scene)
            {
                case ShellMain.Scene:
                    new GameObject("ShellMain").AddComponent<ShellMain>();
                    break;
                case WorldScene.Scene:
                    var world = new GameObject("World").AddComponent<WorldScene>();
                    Wire(world, "environment", world.gameObject.AddComponent<WorldEnvironment>());
                    // FreeCamera goes on the new camera's own GameObject, so the field holds a
                    // component whose object also carries the Camera tagged MainCamera.
                    Wire(world, "freeCamera", NewCamera().gameObject.AddComponent<FreeCamera>());
                    break;
                case I76WorldScene.Scene:
                    // The view field gets the Camera component itself, not a FreeCamera.
                    Wire(new GameObject("I76World").AddComponent<I76WorldScene>(), "view", NewCamera());
                    break;
                case "MechViewer":
                    NewCamera();
                    // MechViewer is built inactive, so its Awake waits for the SetActive(true)
                    // below, after groundMaterial and skyProfile are both set.
                    var viewer = Unwired<MechViewer>("MechViewer");
                    Wire(viewer, "groundMaterial", new Material(Shader.Find("HDRP/Lit")));
                    // A VolumeProfile made by CreateInstance is empty and has no overrides.
                    Wire(viewer, "skyProfile", ScriptableObject.CreateInstance<VolumeProfile>());
                    viewer.gameObject.SetActive(true);
                    break;
                case "TextureViewer":
                    NewCamera();
                    var textures = Unwired<TextureViewer>("TextureViewer");
                    // TextureViewer's fields are public, so they are set directly instead of
                    // through Wire.
                    textures.quad = new GameObject("Quad").AddComponent<MeshRenderer>();
                    textures.text = new GameObject("Text").AddComponent<TextMesh>();
                    textures.baseMat = new Material(Shader.Find("HDRP/Lit"));
                    // Each of these is a separate copy of baseMat, so changing the quad's
                    // material, the transparent material or the window material leaves the others
                    // and baseMat unchanged.
                    textures.quad.sharedMaterial = new Material(textures.baseMat);
                    textures.transparentMat = new Material(textures.baseMat);
                    textures.windowMat = new Material(textures.baseMat);
                    textures.gameObject.SetActive(true);
                    break;
                case "MeshPreview":
                    NewCamera();
                    new GameObject("MWOVisualizer").AddComponent<MWOVisualizer>();
                    // The AudioSource comes with the GameObject's constructor, so it is already on
                    // the object when MeshPreview is added and wakes.
                    var preview = new GameObject("MeshPreview", typeof(AudioSource)).AddComponent<MeshPreview>();
                    Wire(preview, "text", new GameObject("Text").AddComponent<TextMesh>());
                    // The prefab: active itself, kept out of the scene under an inactive holder.
                    var prefabs = new GameObject("Prefabs");
                    prefabs.SetActive(false);
                    var mesh = new GameObject("Mesh");
                    mesh.transform.SetParent(prefabs.transform, false);
                    mesh.AddComponent<MeshFilter>();
                    mesh.AddComponent<MeshRenderer>();
                    // meshPrefab gets the GameObject itself, not one of its components.
                    Wire(preview, "meshPrefab", mesh);
                    break;
                case "I76WorldViewer":
                    Wire(new GameObject("I76WorldViewer").AddComponent<I76WorldViewer>(), "freeCamera",
                        NewCamera().gameObject.AddComponent<FreeCamera>());
                    break;
            }
        }

        // A component whose object wakes once its fields are set, as a scene's are before Awake.
        static T Unwired<T>(string p_name) where T : Component
        {
            // The holder is deactivated before AddComponent, so the component's Awake does not run
            // until the caller calls SetActive(true).
            var holder = new GameObject(p_name);
            holder.SetActive(false);
            return holder.AddComponent<T>();
        }

        /// <summary>The project's prefabs by Resources path: the loaders that build a mech or a mesh
        /// where they are copied.</summary>
        public static GameObject Prefab(string p_path)
        {
            switch (p_path)
            {
                case "Prefabs/MechLoader":
                    // Each call creates a new, active GameObject in the open scene with the listed
                    // components. The same path twice gives two separate objects.
                    return new GameObject("MechLoader", typeof(MechLoad));
                case "Prefabs/MeshLoader":
                    return new GameObject("MeshLoader", typeof(ObjectParams), typeof(UseMesh));
                default:
                    return null;
            }
        }

        static Camera NewCamera()
        {
            var camera = new GameObject("Main Camera").AddComponent<Camera>();
            // The MainCamera tag is what Camera.main looks for.
            camera.gameObject.tag = "MainCamera";
            return camera;
        }

        static void Wire(object p_component, string p_field, object p_value)
        {
            // Only instance fields are searched, public or not, and the name must match exactly.
            // If the type has no such field (a private field declared in a base class is not
            // found), GetField returns null and the chained SetValue throws
            // NullReferenceException. A value that doesn't fit the field's type makes SetValue
            // throw ArgumentException.
            p_component.GetType().GetField(p_field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .SetValue(p_component, p_value);
        }
    }
}
