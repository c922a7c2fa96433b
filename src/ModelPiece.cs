/*
 * Holds plain data for one buildable piece put together from several part prefabs, with no logic
 * of its own. By default the piece uses the forge station, has an empty cost, 3000 health and
 * scale 1, has no vehicle, and has empty lists of boxes, parts and mounts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gunworks
{
    /// <summary>
    /// A whole object registered as one piece: its parts, boxes, cost,
    /// health, vehicle and mounts.
    /// </summary>
    public sealed class ModelPiece
    {
        /// <summary>Prefab name.</summary>
        public string Prefab;

        public string Name;
        public string Description;
        public string Icon;
        public Piece.PieceCategory Category;

        /// <summary>The crafting station.</summary>
        public string Station = "forge";

        public string Cost = "";

        /// <summary>The placed boxes: center, size.</summary>
        public List<(Vector3 position, Vector3 size)> Boxes = new List<(Vector3, Vector3)>();

        /// <summary>
        /// The parts: prefab name, position and rotation relative to the piece.
        /// </summary>
        public List<(string prefab, Vector3 position, Quaternion rotation)> Parts =
            new List<(string, Vector3, Quaternion)>();

        /// <summary>Hit points.</summary>
        public float Health = 3000f;

        public float Scale = 1f;

        /// <summary>
        /// Null unless it is set.
        /// </summary>
        public VehicleSpec Vehicle;

        /// <summary>The mounts on the piece.</summary>
        public List<MountSpec> Mounts = new List<MountSpec>();
    }
}
