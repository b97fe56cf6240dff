/*
 * Browses CEL images from the game archive one at a time on a quad, with the image's name and
 * index shown in a text mesh. Awake opens the archive, lists the CEL directory and shows the first
 * file. Update moves through that list with the arrow and page keys, and Space switches between
 * the two textures a loaded file offers. The file is reloaded only on a frame in which one of
 * these keys was pressed.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using MWImporter;
using UnityEngine.Rendering;

public class TextureViewer : MonoBehaviour
{
    public String[] meshName;
    public int meshNum = 0;
    public Mesh[] meshArray;
    public Material baseMat;
    public Material transparentMat;
    public Material windowMat;
    public Dictionary<int, Material> matArray;
    public int[] matIndexArray;
    public Texture2D[] texArray;
    public Vector2[] texOffsetArray;
    public Vector2[] texScaleArray;

    public MeshRenderer quad;
    public TextMesh text;

    CELDebug celdebug;
    /// <summary>
    /// Chooses texture555 when true and texture when false; it starts false, and Space flips it.
    /// </summary>
    Boolean use555 = false;

    public List<Mesh[]> meshes = new();
    public int numMeshes = -1;
    public int bitmask = 31;
    public float divisor = 31.0f;
    public int preshift = 3;
    public int[] channels = new int[3] { 0, 1, 2 };
    public int alphashift = 12;

    /// <summary>
    /// Names from the archive's CEL directory, which fileIndex points into.
    /// </summary>
    string[] files;
    int index = 0;
    int fileIndex = 0;
    float time;
    public bool cycleLeft = false;

    int textureIndex = 0;

    public bool enableRed = false;
    public int redshift = 0;
    public bool enableGreen = false;
    public int greenshift = 0;
    public bool enableBlue = false;
    public int blueshift = 0;
    public bool enablealpha = false;

    ushort[] pixels;
    int height;
    int width;
    Texture2D texture;

    void Awake()
    {
        MWArchive.Instance.Open(GameFiles.Prj);
        matArray = new Dictionary<int, Material>();

        files =  MWArchive.Instance.ListDirectory("CEL");
        // Awake always shows entry 0, which matches fileIndex's starting value.
        MW555File file = MWArchive.Instance.Load<MW555File>("CEL/"+files[0]);
        Texture2D texture = file?.texture;
        quad.material.mainTexture = texture;
        text.text = texture.name + "\n" + fileIndex;
    }

    void Update()
    {
        float deltaTime = Time.deltaTime;
        time += deltaTime;

        bool updateRequired = false;

        if (Input.GetKeyDown(KeyCode.LeftArrow))
        {
            updateRequired = true;
            fileIndex--;
        }

        if (Input.GetKeyDown(KeyCode.RightArrow))
        {
            updateRequired = true;
            fileIndex++;
        }

        if (Input.GetKeyDown(KeyCode.PageUp))
        {
            updateRequired = true;
            fileIndex+=10;
        }

        if (Input.GetKeyDown(KeyCode.PageDown))
        {
            updateRequired = true;
            fileIndex-=10;
        }

        if (Input.GetKeyDown(KeyCode.Space))
        {
            updateRequired = true;
            use555 = !use555;
        }

        // Wraps around once: with 50 files, −1 becomes 49, and PageDown from 3 gives −7, which
        // becomes 43.
        if (fileIndex < 0)
        {
            fileIndex = files.Length + fileIndex;
        }

        // With 50 files, PageUp from 45 gives 55, which becomes 5.
        if (fileIndex >= files.Length)
        {
            fileIndex -= files.Length;
        }

        if (updateRequired)
        {
            if (use555)
            {
                // Loads the file again on each change instead of caching it, so switching with
                // Space reloads the same entry.
                texture = MWArchive.Instance.Load<MW555File>("CEL/" + files[fileIndex])?.texture555;
            }
            else
            {
                texture = MWArchive.Instance.Load<MW555File>("CEL/" + files[fileIndex])?.texture;
            }

            quad.material.mainTexture = texture;
            // Shows the texture's name and its position in the list.
            text.text = texture.name + "\n" + fileIndex;
        }
    }
}
