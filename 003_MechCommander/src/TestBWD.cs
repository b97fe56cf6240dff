/*
 * A MonoBehaviour that holds a file name; its Start does nothing.
 */
using System;
using UnityEngine;

public class TestBWD : MonoBehaviour
{
    public String file;

    public void Start()
    {
    }
}
