/*
 * Loads a binary strap description and drives a strap mesh so it follows the wearer's skinned body
 * each frame. StrapSet.Read parses bone names, per-strap point paths and anchor pins, then Spread
 * records where each point falls between neighbouring anchors. The Straps component finds the set
 * by key, builds one helper transform per path point and makes them the strap renderer's bones.
 * Each LateUpdate it skins every anchor pin against the body's current bones and lays the helpers
 * along a Catmull-Rom curve through the anchors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Gunworks;

/// <summary>
/// A pin ties one strap point to the body through a triangle: each of its three corners has four
/// joint/weight pairs, and shares blend the corners. rest is the share-weighted corner position in
/// bind pose.
/// </summary>
public sealed class StrapPin {
  public Vector3 rest;
  public Vector3[] corners = new Vector3[3];
  public int[] joints = new int[12];
  public float[] weights = new float[12];
  public float[] shares = new float[3];
}

/// <summary>
/// first is the offset of this path's points in the shared helper array. anchors lists the indices
/// of pinned points, and segment and share are filled by Spread.
/// </summary>
public sealed class StrapPath {
  public Vector3[] places, normals, tangents;
  public int[] anchors;
  public StrapPin[] pins;
  public int[] segment;
  public float[] share;
  public int first;
}

public sealed class StrapSet {
  public string[] bones;
  public StrapPath[] straps;
  public int[] vertexStrap;
  public int[] vertexPoint;
  public int helpers;

  public static StrapSet Read(byte[] bytes) {
    using BinaryReader reader = new(new MemoryStream(bytes));
    // The data must start with the 4-byte ASCII tag BFT2, otherwise reading throws
    // InvalidDataException.
    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "BFT2")
      throw new InvalidDataException("not a strap file");
    StrapSet set = new() { bones = new string[reader.ReadInt32()] };
    for (int i = 0; i < set.bones.Length; i++)
      set.bones[i] = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
    set.straps = new StrapPath[reader.ReadInt32()];
    for (int i = 0; i < set.straps.Length; i++) {
      int count = reader.ReadInt32();
      StrapPath strap = new() {
        places = new Vector3[count], normals = new Vector3[count], tangents = new Vector3[count],
        pins = new StrapPin[count], first = set.helpers
      };
      List<int> marks = new();
      for (int j = 0; j < count; j++) {
        strap.places[j] = Vector(reader); strap.normals[j] = Vector(reader);
        strap.tangents[j] = Vector(reader);
        // A zero flag byte means no pin data follows, so pins[j] stays null and only pinned points
        // become anchors.
        if (reader.ReadByte() == 0) continue;
        marks.Add(j);
        StrapPin pin = new();
        for (int c = 0; c < 3; c++) {
          pin.corners[c] = Vector(reader);
          for (int p = 0; p < 4; p++) {
            // Joint numbers index set.bones, not the body's bones; Straps maps them through
            // bodyIndex.
            pin.joints[c * 4 + p] = reader.ReadUInt16();
            pin.weights[c * 4 + p] = reader.ReadSingle();
          }
        }
        for (int c = 0; c < 3; c++) {
          pin.shares[c] = reader.ReadSingle();
          pin.rest += pin.corners[c] * pin.shares[c];
        }
        strap.pins[j] = pin;
      }
      strap.anchors = marks.ToArray();
      Spread(strap);
      set.helpers += count;
      set.straps[i] = strap;
    }
    int total = reader.ReadInt32();
    set.vertexStrap = new int[total];
    set.vertexPoint = new int[total];
    for (int i = 0; i < total; i++) {
      set.vertexStrap[i] = reader.ReadInt16();
      set.vertexPoint[i] = reader.ReadUInt16();
    }
    return set;
  }

  /// <summary>
  /// For each pair of neighbouring anchors, marks the points from start to end with that segment
  /// and their arc-length fraction. With points at x = 0, 1 and 3 and anchors 0 and 2, the shares
  /// are 0, 1/3 and 1. A shared end anchor is overwritten by the next segment with share 0. Points
  /// outside the anchors keep segment 0 and share 0.
  /// </summary>
  private static void Spread(StrapPath path) {
    int places = path.places.Length;
    path.segment = new int[places];
    path.share = new float[places];
    for (int i = 0; i + 1 < path.anchors.Length; i++) {
      int start = path.anchors[i], end = path.anchors[i + 1];
      float length = 0f;
      for (int j = start; j < end; j++) length += (path.places[j + 1] - path.places[j]).magnitude;
      float along = 0f;
      for (int j = start; j <= end; j++) {
        if (j > start) along += (path.places[j] - path.places[j - 1]).magnitude;
        path.segment[j] = i;
        path.share[j] = length > 0f ? along / length : 0f;
      }
    }
  }

  private static Vector3 Vector(BinaryReader reader) => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}

public sealed class Straps : MonoBehaviour {
  public string key;
  private StrapSet set;
  private SkinnedMeshRenderer body, strap;
  private Matrix4x4[] binds;
  private int[] bodyIndex;
  private Vector3[] anchorPlaces = new Vector3[0];
  private Quaternion[] anchorTurns = new Quaternion[0];
  private Transform holder;
  private Transform[] helpers;

  private void Start() {
    VisEquipment equipment = GetComponentInParent<VisEquipment>();
    strap = GetComponent<SkinnedMeshRenderer>();
    // The component turns itself off when the key has no strap set, there is no VisEquipment with
    // a body model above it, or it has no renderer.
    if (!Clothes.TryStraps(key, out set) || equipment == null || equipment.m_bodyModel == null || strap == null) {
      enabled = false;
      return;
    }
    body = equipment.m_bodyModel;
    binds = body.sharedMesh.bindposes;
    bodyIndex = new int[set.bones.Length];
    for (int i = 0; i < set.bones.Length; i++)
      bodyIndex[i] = Array.FindIndex(body.bones, b => b != null && b.name == set.bones[i]);
    holder = new GameObject("strap bones").transform;
    holder.SetParent(transform, false);
    helpers = new Transform[set.helpers];
    for (int i = 0; i < helpers.Length; i++) {
      helpers[i] = new GameObject("strap " + i).transform;
      helpers[i].SetParent(holder, false);
    }
    // The strap mesh's bone weights now index these helpers, one per path point in the order the
    // paths were read.
    strap.bones = helpers;
    strap.rootBone = helpers[0];
    Place();
    strap.enabled = true;
  }

  private void LateUpdate() => Place();

  private void Place() {
    foreach (StrapPath path in set.straps) {
      if (anchorPlaces.Length < path.anchors.Length) {
        anchorPlaces = new Vector3[path.anchors.Length];
        anchorTurns = new Quaternion[path.anchors.Length];
      }
      float length = 1f;
      for (int i = 0; i < path.anchors.Length; i++) {
        int a = path.anchors[i];
        StrapPin pin = path.pins[a];
        Matrix4x4 sum = default;
        Vector3 p = Vector3.zero;
        for (int c = 0; c < 3; c++) {
          Matrix4x4 skin = Skin(pin.joints, pin.weights, c * 4);
          p += skin.MultiplyPoint3x4(pin.corners[c]) * pin.shares[c];
          Add(ref sum, skin, pin.shares[c]);
        }
        // The blended skin matrix moves the pin's rest point, and the point's offset from rest is
        // carried along by the same matrix.
        anchorPlaces[i] = p + sum.MultiplyVector(path.places[a] - pin.rest);
        Vector3 tangent = sum.MultiplyVector(path.tangents[a]);
        // Only the last anchor's tangent length survives the loop and sets the scale for the whole
        // path.
        length = tangent.magnitude;
        anchorTurns[i] = Quaternion.LookRotation(tangent, sum.MultiplyVector(path.normals[a]));
      }
      // Dividing by the holder's world scale keeps each helper's world scale equal to that
      // stretch.
      float scale = length / Mathf.Max(holder.lossyScale.x, 1e-6f);
      int last = path.anchors.Length - 1;
      for (int j = 0; j < path.places.Length; j++) {
        int gap = path.segment[j];
        float t = path.share[j];
        // End neighbours are clamped to the first and last anchors. The lookup reads gap + 1, so
        // each path needs at least two anchors.
        Vector3 at = CatmullRom(anchorPlaces[Mathf.Max(gap - 1, 0)], anchorPlaces[gap],
            anchorPlaces[gap + 1], anchorPlaces[Mathf.Min(gap + 2, last)], t);
        Transform helper = helpers[path.first + j];
        helper.SetPositionAndRotation(at, Quaternion.Slerp(anchorTurns[gap], anchorTurns[gap + 1], t));
        helper.localScale = new Vector3(scale, scale, scale);
      }
    }
  }

  /// <summary>
  /// Blends bone world matrices times bind poses for the four influences starting at from. Zero
  /// weights and unmatched bones are dropped without renormalising the rest.
  /// </summary>
  private Matrix4x4 Skin(int[] joints, float[] weights, int from) {
    Matrix4x4 sum = default;
    for (int i = from; i < from + 4; i++) {
      int at = bodyIndex[joints[i]];
      if (weights[i] > 0f && at >= 0) Add(ref sum, body.bones[at].localToWorldMatrix * binds[at], weights[i]);
    }
    return sum;
  }

  private static void Add(ref Matrix4x4 sum, Matrix4x4 value, float weight) {
    // Adds a weighted copy of all 16 entries.
    for (int i = 0; i < 16; i++) sum[i] += value[i] * weight;
  }

  /// <summary>
  /// Uniform Catmull-Rom: t = 0 returns p1 and t = 1 returns p2, with p0 and p3 shaping the
  /// tangents.
  /// </summary>
  private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t) {
    float t2 = t * t, t3 = t2 * t;
    return 0.5f * (2f * p1 + (p2 - p0) * t +
        (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
  }
}
