// Stand-in for Unity: a non-public field that JsonUtility (and Unity's inspector) serializes.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public partial class SerializeField : Attribute
    {
    }
}
