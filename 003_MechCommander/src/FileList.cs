/*
 * An empty MonoBehaviour whose Start and Update do nothing.
 */
using UnityEngine;

public class FileList : MonoBehaviour
{
    void Start()
    {
    }
    void Update()
    {
    }
}
