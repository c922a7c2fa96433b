/*
 * Builds wearable pieces at runtime by cloning a vanilla item prefab, stripping its worn models
 * and attaching a new mesh with generated materials, then keeps the clone and a recipe in
 * ObjectDB. Register queues a spec. Build runs on database Awake, database copy, scene Awake or
 * Refresh, makes each missing piece through Make and keeps its item and recipe in the current
 * database. Make either skins the mesh to the player body's bones from a .skin file or bakes it
 * into the helmet joint's space, and may add a strap mesh. Textures, status effects and strap sets
 * gather in static collections that Stop destroys or clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gunworks;

// Things the player wears, built from a mesh copied onto a vanilla item. A
// skinned piece carries its own bone weights (the .skin file) and is bent by
// the body's skeleton; any other piece is moved onto the helmet joint.
//
// A backpack may carry straps: a second attach_skin whose helper bones are
// posed from the .strap file.
public static class Clothes
{
	/// <summary>
	/// Only a renderer whose shader bears exactly this name counts as a shader donor in ShaderOf.
	/// </summary>
	const string WornShader = "Custom/Creature";
	const string ShaderSource = "ArmorPaddedCuirass";
	// the gloss used for metal in baked fabrics
	const float MetalGloss = 0.6f;

	/// <summary>
	/// One registered piece. Its item stays null until Make succeeds, and its recipe is created
	/// once and then only updated, so repeated Builds reuse both.
	/// </summary>
	sealed class Entry
	{
		public IModHost host = null!;
		public ClothesSpec spec = null!;
		public GameObject? item;
		public Recipe? recipe;
	}

	static readonly List<Entry> entries = new();
	/// <summary>
	/// Every texture, worn mesh and status effect made here is tracked so Stop can destroy them. setEffects
	/// holds one effect per set object, and straps holds each strap set under its mod-qualified
	/// key.
	/// </summary>
	static readonly List<Texture2D> textures = new();
	static readonly List<Mesh> meshes = new();
	static readonly Dictionary<string, StrapSet> straps = new();
	static readonly List<StatusEffect> effects = new();
	static readonly Dictionary<ClothesSet, StatusEffect> setEffects = new();
	/// <summary>
	/// Inactive parent of every made prefab that survives scene loads. Being inactive keeps the
	/// clones out of play, and destroying it in Stop destroys them all.
	/// </summary>
	static GameObject? holder;

	public static void Register(IModHost host, ClothesSpec spec)
	{
		entries.Add(new Entry { host = host, spec = spec });
		// Without a database yet, the piece waits for the ObjectDB Awake patch. With one, it is
		// built at once, which also builds any other pending entries.
		if (ObjectDB.instance != null) Build(ObjectDB.instance);
	}

	public static void Refresh()
	{
		if (ObjectDB.instance != null) Build(ObjectDB.instance);
	}

	/// <summary>
	/// An item's registers are rebuilt only if it was actually removed from the list. Entries are
	/// dropped, so nothing is rebuilt until pieces are registered again.
	/// </summary>
	internal static void Stop()
	{
		var objectDb = ObjectDB.instance;
		foreach (var e in entries)
		{
			if (objectDb != null && e.item != null && objectDb.m_items.Remove(e.item))
				objectDb.UpdateRegisters();
			if (objectDb != null && e.recipe != null) objectDb.m_recipes.Remove(e.recipe);
		}
		entries.Clear();

		// Destroy the fabrics and effects with it: the next Build makes fresh ones.
		foreach (var t in textures) UnityEngine.Object.Destroy(t);
		textures.Clear();
		foreach (var m in meshes) UnityEngine.Object.Destroy(m);
		meshes.Clear();
		foreach (var e in effects) UnityEngine.Object.Destroy(e);
		effects.Clear();
		setEffects.Clear();
		straps.Clear();

		if (holder != null)
		{
			UnityEngine.Object.Destroy(holder);
			holder = null;
		}
	}

	/// <summary>
	/// Takes the player prefab from the running game, else the start menu, else the network scene's
	/// "Player" prefab. Returns null when none is loaded, and then Build does nothing.
	/// </summary>
	static GameObject? PlayerPrefab()
	{
		if (Game.instance != null && Game.instance.m_playerPrefab != null)
			return Game.instance.m_playerPrefab;
		if (FejdStartup.instance != null && FejdStartup.instance.m_playerPrefab != null)
			return FejdStartup.instance.m_playerPrefab;
		return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
	}

	// ZNetScene.prefabs is per scene instance, so every prefab we have made is
	// pushed into any scene that arrives after us.
	[HarmonyPatch(typeof(ZNetScene), "Awake")]
	static class RegisterPrefabs
	{
		static void Prefix(ZNetScene __instance)
		{
			// Build runs first so pieces exist before the loop hands every made prefab to the
			// arriving scene through the host.
			if (ObjectDB.instance != null) Build(ObjectDB.instance);
			foreach (var e in entries.Where(e => e.item != null))
				e.host.AddPrefabs(__instance, new[] { e.item! });
		}
	}

	[HarmonyPatch(typeof(ObjectDB), "Awake")]
	static class OnDatabase
	{
		static void Postfix(ObjectDB __instance) => Build(__instance);
	}

	[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
	static class OnCopiedDatabase
	{
		static void Postfix(ObjectDB __instance) => Build(__instance);
	}

	// Makes each registered piece once, then keeps it and its recipe in the database.
	static void Build(ObjectDB db)
	{
		// An empty item list, a missing body model or no entries make Build return unchanged; a
		// later database Awake, copy or Refresh tries again.
		if (db.m_items.Count == 0) return;
		var player = PlayerPrefab();
		var look = player != null ? player.GetComponent<VisEquipment>() : null;
		if (look == null || look.m_bodyModel == null || entries.Count == 0) return;

		if (holder == null)
		{
			holder = new GameObject("GunworksClothes");
			holder.SetActive(false);
			UnityEngine.Object.DontDestroyOnLoad(holder);
		}

		CraftingStation? station = null;
		// Records whether this call made any new piece, which decides whether worn hashes are
		// reset at the end.
		var anyMade = false;
		foreach (var entry in entries)
		{
			if (entry.item == null)
			{
				entry.item = Make(entry, db, look);
				if (entry.item == null) continue;
				anyMade = true;
				if (ZNetScene.instance != null)
					entry.host.AddPrefabs(ZNetScene.instance, new[] { entry.item });
			}
			// The item is re-added whenever this database lacks it, as after a copy or a new
			// database instance. Removing same-named items first leaves one prefab per name in the
			// list.
			if (!db.m_items.Contains(entry.item))
			{
				// replace any item of the same name
				db.m_items.RemoveAll(go => go != null && go.name == entry.item.name);
				db.m_items.Add(entry.item);
				db.UpdateRegisters();
			}

			// The station is looked up again only when this entry names another one than the
			// station in hand. For example, three pieces in a row naming the same station find it
			// once, provided the found object bears that name.
			station = station != null && station.name == entry.spec.Station
				? station : Guns.FindStation(db, entry.spec.Station);
			if (entry.recipe == null)
			{
				entry.recipe = ScriptableObject.CreateInstance<Recipe>();
				entry.recipe.name = "Recipe_" + entry.spec.Prefab;
				entry.recipe.m_item = entry.item.GetComponent<ItemDrop>();
				entry.recipe.m_amount = 1;
			}
			// Station and costs are set on every Build, so a changed spec shows up on the next
			// Refresh.
			entry.recipe.m_craftingStation = station;
			entry.recipe.m_resources = Guns.Costs(entry.host, db, entry.spec.Cost(), entry.spec.Name, true);
			if (!db.m_recipes.Contains(entry.recipe)) db.m_recipes.Add(entry.recipe);
		}

		if (anyMade) Rewear();
	}

	// A piece has just been made: forget the worn hashes of our pieces, so every
	// player's look attaches the new models on its next update.
	static void Rewear()
	{
		var ours = new HashSet<int>(entries.Where(e => e.item != null)
			.Select(e => e.item!.name.GetStableHashCode()));
		foreach (var human in Player.GetAllPlayers())
		{
			var look = human != null ? human.GetComponent<VisEquipment>() : null;
			if (look == null) continue;

			// Only slots wearing one of our pieces are reset; other slots keep their hash.
			if (ours.Contains(look.m_currentChestItemHash)) look.m_currentChestItemHash = 0;
			if (ours.Contains(look.m_currentLegItemHash)) look.m_currentLegItemHash = 0;
			if (ours.Contains(look.m_currentHelmetItemHash)) look.m_currentHelmetItemHash = 0;
			if (ours.Contains(look.m_currentTrinketItemHash)) look.m_currentTrinketItemHash = 0;
		}
	}

	static GameObject? Make(Entry entry, ObjectDB db, VisEquipment look)
	{
		var spec = entry.spec;
		// spec.Copy names the donor; all its components, ItemDrop included, come along in the
		// clone.
		var copy = db.GetItemPrefab(spec.Copy);
		if (copy == null)
		{
			entry.host.Log.LogError($"{spec.Name}: no vanilla item {spec.Copy} to copy");
			return null;
		}

		// Parented under the inactive holder, the clone is inactive in the hierarchy, so its
		// components do not wake as a live object.
		var prefab = UnityEngine.Object.Instantiate(copy, holder!.transform, false);
		prefab.name = spec.Prefab;

		// The copy's own worn models go; their shader is kept, or borrowed from
		// the padded cuirass when the donor has none.
		Shader? bodyShader = null;
		// The children are listed first because destroying them while enumerating the transform
		// would change the set being walked. The first matching shader found among the removed
		// models wins.
		foreach (var donor in prefab.transform.Cast<Transform>().ToList())
			if (donor.name == "attach" || donor.name == "attach_skin" || donor.name == "attach_back")
			{
				bodyShader = bodyShader ?? ShaderOf(donor.gameObject);
				UnityEngine.Object.DestroyImmediate(donor.gameObject);
			}

		var source = bodyShader == null ? db.GetItemPrefab(ShaderSource) : null;
		bodyShader = bodyShader ?? (source != null ? ShaderOf(source) : null);
		if (bodyShader == null)
		{
			entry.host.Log.LogError($"{spec.Name}: neither {spec.Copy} nor {ShaderSource} has a worn model with the shader {WornShader}");
			UnityEngine.Object.DestroyImmediate(prefab);
			return null;
		}

		var model = Files.Mesh(entry.host, spec.Mesh);
		// one material per slot of the mesh
		var materials = model.slots.Select(slot => Fabric(entry, bodyShader, slot)).ToArray();
		var body = look.m_bodyModel!;
		// The child's name marks the kind of worn model, attach_skin when skinned and attach
		// otherwise; it takes the prefab's layer.
		var attach = new GameObject(spec.Skinned ? "attach_skin" : "attach")
		{
			layer = prefab.layer,
		};
		attach.transform.SetParent(prefab.transform, false);
		attach.SetActive(false);

		if (spec.Skinned)
		{
			// The mesh is weighted to the body's bones and uses the body's
			// bind poses (Weigh).
			var mesh = UnityEngine.Object.Instantiate(model.mesh);
			if (!Weigh(entry, mesh, body))
			{
				UnityEngine.Object.DestroyImmediate(mesh);
				UnityEngine.Object.DestroyImmediate(prefab);
				return null;
			}

			var renderer = attach.AddComponent<SkinnedMeshRenderer>();
			renderer.sharedMesh = mesh;
			renderer.sharedMaterials = materials;
			// Bones come from the body whose bind poses Weigh copied, so each weight's index names
			// the same bone in both. updateWhenOffscreen recomputes bounds every frame, so a posed
			// mesh is not culled by stale bounds.
			renderer.bones = body.bones;
			renderer.rootBone = body.rootBone;
			renderer.updateWhenOffscreen = true;

			// A strap failure discards the whole piece, not only the straps.
			if (!string.IsNullOrEmpty(spec.Strap)
				&& !AddStraps(entry, prefab, model, materials))
			{
				UnityEngine.Object.DestroyImmediate(mesh);
				UnityEngine.Object.DestroyImmediate(prefab);
				return null;
			}
			meshes.Add(mesh);
		}
		else
		{
			// Not skinned: the mesh is moved into the helmet joint's space.
			var mesh = OnHelmetJoint(entry, model.mesh, body, look.m_helmet);
			if (mesh == null)
			{
				UnityEngine.Object.DestroyImmediate(prefab);
				return null;
			}
			meshes.Add(mesh);
			attach.AddComponent<MeshFilter>().sharedMesh = mesh;
			attach.AddComponent<MeshRenderer>().sharedMaterials = materials;
		}

		// Our own shared data: the donor's is shared with the donor item.
		var item = prefab.GetComponent<ItemDrop>();
		// MemberwiseClone is protected, so it is reached through reflection. It makes a shallow
		// copy, and the fields below are replaced rather than edited, leaving the donor's shared
		// data untouched.
		var shared = (ItemDrop.ItemData.SharedData)typeof(object)
			.GetMethod("MemberwiseClone", System.Reflection.BindingFlags.NonPublic
				| System.Reflection.BindingFlags.Instance)!
			.Invoke(item.m_itemData.m_shared, null)!;
		shared.m_name = spec.Name;
		shared.m_description = spec.Description;
		// The icon file defaults to the mesh's name when the spec names none.
		shared.m_icons = new[] { Files.Icon(entry.host, string.IsNullOrEmpty(spec.Icon) ? spec.Mesh : spec.Icon) };
		shared.m_armor = spec.Armor;
		// Armour does not grow with quality level.
		shared.m_armorPerLevel = 0;
		shared.m_weight = spec.Weight;
		shared.m_armorMaterial = null;

		shared.m_setName = spec.Set != null ? spec.Set.Name : "";
		// A piece without a set gets an empty set name, size 0 and no set effect.
		shared.m_setSize = spec.Set?.Size ?? 0;
		shared.m_setStatusEffect = spec.Set != null
			? SetEffect(spec.Set, shared.m_icons[0]) : null;

		// The equip effect exists only when the spec lists at least one resistance.
		shared.m_equipStatusEffect = spec.Resist.Length > 0
			? Resistance(spec, shared.m_icons[0]) : null;

		// nothing of the donor's damage modifiers or adrenaline is kept
		shared.m_damageModifiers = new List<HitData.DamageModPair>();
		shared.m_maxAdrenaline = 0;
		shared.m_fullAdrenalineSE = null;

		// Only Hidden is ever set; otherwise the donor's hair setting stays.
		if (spec.HidesBeard) shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Hidden;

		item.m_itemData.m_shared = shared;
		// Renew runs after the new shared data is in place, so carried items pick up the final
		// values.
		Renew(prefab, shared);

		entry.host.Log.LogInfo($"{spec.Name} built: {spec.Prefab}, {model.mesh.vertexCount} vertices, "
			+ (spec.Skinned ? "bent by the body" : "on the helmet joint"));
		return prefab;
	}

	/// <summary>
	/// Returns the first renderer shader named WornShader, inactive children included, or null if
	/// there is none.
	/// </summary>
	static Shader? ShaderOf(GameObject worn)
		=> worn.GetComponentsInChildren<Renderer>(true)
			.Select(r => r.sharedMaterial?.shader)
			.FirstOrDefault(s => s != null && s.name == WornShader);

	static StatusEffect Resistance(ClothesSpec spec, Sprite? icon)
	{
		var effect = ScriptableObject.CreateInstance<SE_Stats>();
		effect.name = "SE_" + spec.Prefab;
		effect.m_name = spec.Name;
		effect.m_icon = icon;
		// ToList gives the effect its own list, apart from the spec's array.
		effect.m_mods = spec.Resist.ToList();
		effects.Add(effect);
		return effect;
	}

	// One effect per set, shared by every piece of it.
	static StatusEffect SetEffect(ClothesSet set, Sprite? icon)
	{
		// Later pieces of a set get the first piece's effect, icon included.
		if (setEffects.TryGetValue(set, out var existing)) return existing;
		var effect = ScriptableObject.CreateInstance<SE_Stats>();
		effect.name = "SE_" + set.Name;
		effect.m_name = set.Title;
		effect.m_icon = icon;
		effect.m_skillLevel = set.Skill;
		effect.m_skillLevelModifier = set.SkillLevel;
		effects.Add(effect);
		setEffects[set] = effect;
		return effect;
	}

	// strapped prefabs, by "{mod}/{file}"
	internal static bool TryStraps(string key, out StrapSet set)
		=> straps.TryGetValue(key, out set);

	// Each vertex of the strap mesh follows one helper bone: the point of its
	// strap it belongs to.
	static bool AddStraps(Entry entry, GameObject prefab, Model cloth,
		Material[] materials)
	{
		var spec = entry.spec;
		var model = Files.Mesh(entry.host, spec.Strap!);
		var set = StrapSet.Read(entry.host.ReadAsset("meshes/" + spec.Strap + ".strap"));
		// Strap data is per vertex, so its count must equal the mesh's.
		if (set.vertexStrap.Length != model.mesh.vertexCount)
		{
			entry.host.Log.LogError($"{spec.Strap}.strap has {set.vertexStrap.Length} corners, the mesh {model.mesh.vertexCount}");
			return false;
		}

		var mesh = UnityEngine.Object.Instantiate(model.mesh);
		var weights = new BoneWeight[mesh.vertexCount];
		// Each vertex gets weight 1 on bone first plus point of its strap. For example, a vertex
		// of a strap whose helpers start at 10, at point 3, follows bone 13.
		for (var v = 0; v < weights.Length; v++)
			weights[v] = new BoneWeight { boneIndex0 = set.straps[set.vertexStrap[v]].first + set.vertexPoint[v], weight0 = 1f };

		// The binds are the inverses of the pose each helper is built in.
		var binds = new Matrix4x4[set.helpers];
		// Each path fills consecutive helpers from its first. LookRotation faces along the tangent
		// with the normal as up, and the inverse takes mesh space into that helper's space.
		foreach (var path in set.straps)
			for (var p = 0; p < path.places.Length; p++)
				binds[path.first + p] = Matrix4x4.TRS(path.places[p],
					Quaternion.LookRotation(path.tangents[p], path.normals[p]),
					Vector3.one).inverse;

		mesh.boneWeights = weights;
		mesh.bindposes = binds;

		// two mods may have strap files of the same name, so the mod's name qualifies the key
		var key = entry.host.Name + "/" + spec.Strap;
		straps[key] = set;

		// A second attach_skin beside the cloth's own. It gets no bones here and its renderer
		// starts disabled; the Straps component holds the key that TryStraps accepts.
		var attach = new GameObject("attach_skin") { layer = prefab.layer };
		attach.transform.SetParent(prefab.transform, false);
		attach.SetActive(false);
		var renderer = attach.AddComponent<SkinnedMeshRenderer>();
		renderer.sharedMesh = mesh;
		// Every strap slot must also be a cloth slot; it takes the cloth's material at that slot's
		// position.
		renderer.sharedMaterials = model.slots.Select(
			slot => materials[Array.IndexOf(cloth.slots, slot)]).ToArray();
		renderer.updateWhenOffscreen = true;
		renderer.enabled = false;
		attach.AddComponent<Straps>().key = key;

		entry.host.Log.LogInfo($"{spec.Name} straps: {set.straps.Length} on {set.helpers} bones, {mesh.vertexCount} vertices");
		return true;
	}

	// A fabric with the shader's extras switched off, so only our maps and
	// colours show.
	static Material Fabric(Entry entry, Shader shader, string slot)
	{
		var spec = entry.spec;
		var fabric = new Material(shader) { name = "gunworks " + slot };
		foreach (var (property, value) in new[]
		{
			("_Hue", 0f), ("_Saturation", 0f), ("_Value", 0f),
			("_Glossiness", spec.Gloss),
			("_UseGlossmap", 0f), ("_BumpScale", 1f), ("_Cull", 0f),
			("_Cutoff", 0.5f), ("_TwoSidedNormals", 0f), ("_AddRain", 0f),
			("_NoiseGlowEnabled", 0f), ("_UseStyles", 0f), ("_SnowCover", 0f),
		})
		{
			// Floats are set only where the shader has the property, so a shader lacking some of
			// them still works.
			if (fabric.HasProperty(property)) fabric.SetFloat(property, value);
		}
		fabric.SetColor("_Color", Color.white);
		fabric.SetColor("_EmissionColor", Color.black);

		// no textures without a graphics device (a dedicated server)
		var render = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

		// Baked fabrics read three PNGs per slot; a slot "belt" loads belt_color, belt_normal and
		// belt_metal.
		if (spec.Baked)
		{
			// Baked maps: colour, normal and metal.
			fabric.SetFloat("_Metallic", 1f);
			fabric.SetFloat("_MetalGloss", MetalGloss);
			fabric.SetColor("_MetalColor", Color.white);
			if (render)
			{
				fabric.mainTexture = Map(entry.host, slot + "_color");
				fabric.SetTexture("_BumpMap", Map(entry.host, slot + "_normal", true));
				fabric.SetTexture("_MetallicGlossMap", Map(entry.host, slot + "_metal", true));
				// The keywords switch on the shader's normal and metallic map paths; they are set
				// only when the maps were loaded.
				fabric.EnableKeyword("_NORMALMAP");
				fabric.EnableKeyword("_METALLICGLOSSMAP");
			}
			return fabric;
		}

		// No metal: a flat colour per slot.
		fabric.SetFloat("_Metallic", 0f);
		fabric.SetFloat("_MetalGloss", 0f);
		if (render)
		{
			// A slot without a colour shows magenta.
			var flat = new Texture2D(4, 4) { name = "gunworks " + slot + " flat", filterMode = FilterMode.Point };
			flat.SetPixels(Enumerable.Repeat(
				spec.Colors.TryGetValue(slot, out var colour) ? colour : Color.magenta, 16).ToArray());
			flat.Apply();
			textures.Add(flat);
			fabric.mainTexture = flat;
		}
		return fabric;
	}

	// sRGB for colour maps, linear for the data ones (the normal map would
	// otherwise be gamma-corrected twice)
	static Texture2D Map(IModHost host, string name, bool linear = false)
	{
		// LoadImage resizes the texture to the PNG's size. The texture has mipmaps, and the last
		// LoadImage argument marks it non-readable after upload.
		var map = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name };
		ImageConversion.LoadImage(map, host.ReadAsset("textures/" + name + ".png"), true);
		map.filterMode = FilterMode.Point;
		textures.Add(map);
		return map;
	}

	// The BFS1 skin file: bone NAMES, mapped onto the body's order
	static bool Weigh(Entry entry, Mesh mesh, SkinnedMeshRenderer body)
	{
		// Layout: the four ASCII bytes BFS1, a bone count and each bone name as a length-prefixed
		// UTF-8 string. Then come a vertex count and four pairs of UInt16 bone and float weight
		// per vertex.
		using var file = new BinaryReader(new MemoryStream(entry.host.ReadAsset("meshes/" + entry.spec.Mesh + ".skin")));
		if (Encoding.ASCII.GetString(file.ReadBytes(4)) != "BFS1")
		{
			entry.host.Log.LogError($"{entry.spec.Mesh}.skin is not a skin file");
			return false;
		}
		var bones = file.ReadInt32();
		var order = new int[bones];
		var missing = new List<string>();
		for (var b = 0; b < bones; b++)
		{
			var name = Encoding.UTF8.GetString(file.ReadBytes(file.ReadInt32()));
			// order maps the file's bone index to the body's. A name the body lacks falls back to
			// body bone 0 and is reported as a warning, not an error.
			order[b] = Array.FindIndex(body.bones,
				t => t != null && t.name == name);
			if (order[b] < 0) { missing.Add(name); order[b] = 0; }
		}

		var vertices = file.ReadInt32();
		if (vertices != mesh.vertexCount)
		{
			entry.host.Log.LogError($"{entry.spec.Mesh}.skin has {vertices} vertices, the mesh {mesh.vertexCount}");
			return false;
		}
		// File bone indexes refer to the file's own list and are translated through order: file
		// bone 2 naming a bone at body index 7 is written as 7.
		var weights = new BoneWeight[vertices];
		for (var v = 0; v < vertices; v++)
		{
			var idx = new int[4];
			var w = new float[4];
			for (var i = 0; i < 4; i++)
			{
				idx[i] = order[file.ReadUInt16()];
				w[i] = file.ReadSingle();
			}
			weights[v] = new BoneWeight
			{
				boneIndex0 = idx[0], weight0 = w[0],
				boneIndex1 = idx[1], weight1 = w[1],
				boneIndex2 = idx[2], weight2 = w[2],
				boneIndex3 = idx[3], weight3 = w[3],
			};
		}
		mesh.boneWeights = weights;
		// Sharing the body's bind poses means the mesh must be modelled in the body's rest pose.
		mesh.bindposes = body.sharedMesh.bindposes;
		if (missing.Count > 0)
			entry.host.Log.LogWarning($"{entry.spec.Mesh}: bones not in the body: {string.Join(", ", missing)}");
		return true;
	}

	// A mesh made in the body's bind pose, moved into the helmet joint's space:
	// through the head bone's bind pose, then from the head bone to the joint.
	static Mesh? OnHelmetJoint(Entry entry, Mesh made, SkinnedMeshRenderer body, Transform joint)
	{
		var head = Array.FindIndex(body.bones,
			t => t != null && t.name == "Head");
		if (head < 0 || joint == null)
		{
			entry.host.Log.LogError($"{entry.spec.Name}: the body has no Head bone or helmet joint");
			return null;
		}
		// headBind takes a point from the body's model space into the head bone's space in bind pose.
		var headBind = body.sharedMesh.bindposes[head];
		// the joint's place relative to the head bone
		var jointToHead = body.bones[head].worldToLocalMatrix * joint.localToWorldMatrix;
		// jointToHead takes joint space to head space, so its inverse after headBind takes a
		// bind-pose point into joint space.
		var toJoint = jointToHead.inverse * headBind;

		var mesh = UnityEngine.Object.Instantiate(made);
		mesh.vertices = made.vertices.Select(v => toJoint.MultiplyPoint3x4(v)).ToArray();
		// Normals get only rotation and scale and are renormalised, since scale would change their
		// length.
		mesh.normals = made.normals.Select(n => toJoint.MultiplyVector(n).normalized).ToArray();
		// Tangents are made again in joint space, as Files.Mesh made them, so normal maps follow.
		mesh.RecalculateTangents();
		mesh.RecalculateBounds();
		return mesh;
	}

	// Items of this name already carried by the local player take the new
	// shared data and prefab.
	static void Renew(GameObject prefab, ItemDrop.ItemData.SharedData shared)
	{
		// Only the local player's inventory is touched, and items are matched by display name.
		var player = Player.m_localPlayer;
		if (player == null) return;
		foreach (var carried in player.GetInventory().GetAllItems()
			.Where(i => i.m_shared.m_name == shared.m_name))
		{
			carried.m_shared = shared;
			carried.m_dropPrefab = prefab;
		}
	}

	// A worn trinket whose shared data hides the beard hides it too.
	[HarmonyPatch(typeof(VisEquipment), "GetHairItem")]
	static class BeardUnderMask
	{
		static void Prefix(VisEquipment __instance, ref ItemDrop.ItemData.HelmetHairType type,
			ItemDrop.ItemData.AccessoryType accessory)
		{
			// Only the beard is checked, and only with a worn trinket and a loaded database.
			if (accessory != ItemDrop.ItemData.AccessoryType.Beard
				|| __instance.m_currentTrinketItemHash == 0 || ObjectDB.instance == null) return;
			var trinket = ObjectDB.instance.GetItemPrefab(__instance.m_currentTrinketItemHash)?.GetComponent<ItemDrop>();
			if (trinket != null && trinket.m_itemData.m_shared.m_helmetHideBeard == ItemDrop.ItemData.HelmetHairType.Hidden) type = ItemDrop.ItemData.HelmetHairType.Hidden;
		}
	}
}
