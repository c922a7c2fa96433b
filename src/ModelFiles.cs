/*
 * A loaded mesh, the material slot names for its renderer in order, and boxes with center, size
 * and rotation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Gunworks
{
  public sealed class Model
  {
    public Mesh mesh;
    public string[] slots;
    public List<Box> boxes;
  }

  public sealed class Box
  {
    public Vector3 center;
    public Vector3 size;
    public Quaternion rotation;
  }
}
