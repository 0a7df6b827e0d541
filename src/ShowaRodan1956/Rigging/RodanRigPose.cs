/*
 * Named pose data: a name plus an array of local transform matrices.
 */
using UnityEngine;
using ShowaRodan1956.Rigging;

namespace ShowaRodan1956.Rigging
{
    public sealed class RodanRigPose
    {
        public string Name;
        public Matrix4x4[] Local;
    }
}
