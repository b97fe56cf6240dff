/*
 * Opens the shared archive on the project file when woken; Update does nothing.
 */
using UnityEngine;
using MWImporter;

public class MWOVisualizer : MonoBehaviour
{
    private void Awake()
    {
        MWArchive archive = MWArchive.Instance;
        archive.Open(GameFiles.Prj);
    }

    void Update()
    {

    }
}
