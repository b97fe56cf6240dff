/*
 * Steps through the names the archive lists under POLY, one prefab instance at a time. Start
 * fetches the list and places a first instance. Update turns arrow, page, Home and End keys into a
 * new index, wraps it, shows the name and index, and on any change replaces the instance with a
 * fresh one named after the file.
 */
using UnityEngine;


[RequireComponent(typeof(AudioSource))]
public class MeshPreview : MonoBehaviour
{
    [SerializeField] TextMesh text;
    [SerializeField] GameObject meshPrefab;
    float distance = 10f;

    string[] meshFileList;
    GameObject go;

    int index;
    void Start()
    {
        // Index 0 is read right away, so the listing must not be empty.
        meshFileList = MWImporter.MWArchive.Instance.ListDirectory("POLY");
        go = Instantiate(meshPrefab, transform.position, Quaternion.identity);
        go.name = meshFileList[0];
    }
    void Update()
    {
        bool updateMesh = false;
        if (Input.GetKeyDown(KeyCode.RightArrow))
        {
            index++;
            updateMesh = true;
        }
        else if (Input.GetKeyDown(KeyCode.LeftArrow))
        {
            index--;
            updateMesh = true;
        }
        else if (Input.GetKeyDown(KeyCode.PageUp))
        {
            index += 20;
            updateMesh = true;
        }
        else if (Input.GetKeyDown(KeyCode.PageDown))
        {
            index -= 20;
            updateMesh = true;
        }

        if (Input.GetKeyDown(KeyCode.Home))
        {
            index = 0;
            updateMesh = true;
        }
        else if (Input.GetKeyDown(KeyCode.End))
        {
            // End jumps to the middle: 40 names give index 20.
            index = Mathf.RoundToInt(meshFileList.Length * .5f);
            updateMesh = true;
        }

        // An out-of-range index jumps to the other end rather than wrapping by modulo: PageUp from
        // 35 of 40 gives 55, then 0.
        if (index < 0)
        {
            index = meshFileList.Length - 1;
            updateMesh = true;
        }
        if (index >= meshFileList.Length)
        {
            index = 0;
            updateMesh = true;
        }

        text.text = "Mesh File: " + meshFileList[index];
        text.text += "\n Index: " + index;

        if (updateMesh)
        {
            Destroy(go);
            go = Instantiate(meshPrefab, transform.position, Quaternion.identity);
            go.name = meshFileList[index];
        }
    }
}
