/*
 * Measures how much of a bed a player's body covers by marking points, boxes or capsules onto a
 * body field in the bed's local space. Start clears the field, collects bones and renderers, and
 * handles every readable mesh at once. Skinned meshes that can only be read from the graphics card
 * are queued and finished across later Poll calls or by their readback callback. A per-renderer
 * open count shared by all measures makes GPU-readable vertex buffers possible and restores each
 * renderer's original buffer target once nobody needs it. Uninstall undoes everything left open
 * and frees the shared baked mesh.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvleNo.DoubleBed;

// Marks on a body field which parts of a bed a player's body covers. Each
// renderer's points are read where possible: a readable skinned mesh is baked,
// an unreadable one that is drawn is read back from the graphics card, and a
// plain mesh is read or else taken by its bounds. A skinned mesh's points are
// tried in several spaces, and the space whose points lie closest to the bones
// is used. Whatever cannot be read is replaced by a skeleton of capsules.
internal sealed class Measure
{
	const float Highest = 0.6f;        // points higher than this above the spot are left out
	const float ArmorRoom = 0.04f;     // room for the straps and padding the skeleton cannot show
	const float Wait = 1f;             // how long a graphics card readback may take
	// Median distance from the bones under which a skinned mesh counts as on the body.
	const float NearBones = 0.35f;
	// Size limits of a skinned mesh's points for a space to be considered.
	const float SmallestPiece = 0.1f;
	const float LargestPiece = 3f;

	// Bone pairs of the stand-in skeleton with their radii; a pair is skipped
	// unless both of its bones exist.
	static readonly (string A, string B, float Radius)[] s_skeleton =
	{
		("Hips", "Spine", 0.14f), ("Spine", "Spine1", 0.13f), ("Spine1", "Spine2", 0.13f),
		("Spine2", "Neck", 0.14f),
		("LeftUpLeg", "LeftLeg", 0.08f), ("LeftLeg", "LeftFoot", 0.06f), ("LeftFoot", "LeftToeBase", 0.045f),
		("RightUpLeg", "RightLeg", 0.08f), ("RightLeg", "RightFoot", 0.06f), ("RightFoot", "RightToeBase", 0.045f),
		("LeftArm", "LeftForeArm", 0.055f), ("LeftForeArm", "LeftHand", 0.045f), ("LeftHand", "LeftHandMiddle3_end", 0.040f),
		("RightArm", "RightForeArm", 0.055f), ("RightForeArm", "RightHand", 0.045f), ("RightHand", "RightHandMiddle3_end", 0.040f),
	};

	/// <summary>
	/// Per renderer, the buffer target it had before the first Open and how many measures still
	/// hold it open; shared by every Measure so overlapping measures restore the target only once.
	/// </summary>
	static readonly Dictionary<SkinnedMeshRenderer, (GraphicsBuffer.Target Target, int Count)> s_opened =
		new Dictionary<SkinnedMeshRenderer, (GraphicsBuffer.Target Target, int Count)>();
	/// <summary>
	/// One point list reused by baking, plain reads and readbacks; its contents only last until the
	/// next fill.
	/// </summary>
	static readonly List<Vector3> s_points = new List<Vector3>();
	static Mesh s_baked;

	readonly Field m_body;
	readonly Transform m_bed;
	readonly Dictionary<string, Transform> m_bones = new Dictionary<string, Transform>();
	readonly List<SkinnedMeshRenderer> m_waiting = new List<SkinnedMeshRenderer>();
	readonly StringBuilder m_report = new StringBuilder();
	List<(Vector3 From, Vector3 To)> m_boneSegments;
	/// <summary>
	/// Counts queued GPU reads, both still waiting for a buffer and already requested; Poll keeps
	/// returning false while it is above zero and the deadline has not passed.
	/// </summary>
	int m_pending;
	float m_deadline;
	bool m_closed;
	bool m_skeletonDone;
	/// <summary>
	/// The MinValue default means no point is left out by depth when there is no Neck bone.
	/// </summary>
	float m_neckZ = float.MinValue;
	float m_topY = float.MaxValue;

	/// <summary>
	/// Bed-space depth of the top edge, taken from the spot and moved to just past the shoulders
	/// when both arm bones exist.
	/// </summary>
	public float TopZ;

	public string Report => m_report.ToString();

	Measure(Field body, Transform bed)
	{
		m_body = body;
		m_bed = bed;
	}

	/// <summary>
	/// Linear search of the visual's transforms; returns the first one with this exact name, or
	/// null.
	/// </summary>
	public static Transform Bone(Player player, string name)
	{
		if (player == null || Access.Visual(player) == null)
			return null;
		foreach (Transform child in Access.Visual(player).GetComponentsInChildren<Transform>())
		{
			if (child.name == name)
				return child;
		}
		return null;
	}

	public static Measure Start(Player player, Transform bed, Field body, Vector3 spot)
	{
		float headZ = spot.z;
		// With a spot at y 0.5, points above bed-space y 1.1 are left out.
		var measure = new Measure(body, bed) { TopZ = headZ - 0.48f, m_topY = spot.y + Highest };
		// Every cell starts at MinValue, so a cell nothing marks reads as empty.
		body.Fill(float.MinValue);
		if (player == null || Access.Visual(player) == null)
		{
			measure.m_report.Append("nobody: flat on the bed");
			measure.m_closed = true;
			return measure;
		}

		foreach (Transform bone in Access.Visual(player).GetComponentsInChildren<Transform>())
		{
			// Only the first transform with a given name is kept, so duplicate names further down
			// the hierarchy are ignored.
			if (!measure.m_bones.ContainsKey(bone.name))
				measure.m_bones[bone.name] = bone;
		}
		if (measure.m_bones.TryGetValue("Neck", out Transform neck))
			measure.m_neckZ = measure.InBed(neck.position).z;
		if (measure.m_bones.TryGetValue("LeftArm", out Transform leftArm) && measure.m_bones.TryGetValue("RightArm", out Transform rightArm))
		{
			float shoulders = (measure.InBed(leftArm.position).z + measure.InBed(rightArm.position).z) * 0.5f;
			// Example: headZ 1.0 and shoulders at 0.5 give 0.6, inside [0.15, 0.8]; shoulders at
			// 0.9 give 1.0, which is clamped to 0.8.
			measure.TopZ = Mathf.Clamp(shoulders + 0.1f, headZ - 0.85f, headZ - 0.2f);
		}

		// Hair, beard and helmet are not counted.
		VisEquipment equipment = Access.VisEquip(player);
		var skipped = new List<Transform>();
		if (equipment != null)
		{
			foreach (GameObject item in new[] { Access.HairInstance(equipment), Access.BeardInstance(equipment), Access.HelmetInstance(equipment) })
			{
				if (item != null)
					skipped.Add(item.transform);
			}
		}

		foreach (Renderer renderer in Access.Visual(player).GetComponentsInChildren<Renderer>())
		{
			if (!renderer.enabled || !renderer.gameObject.activeInHierarchy)
				continue;
			// A renderer anywhere under the hair, beard or helmet object is skipped.
			if (skipped.Exists(t => renderer.transform.IsChildOf(t)))
				continue;
			if (renderer is SkinnedMeshRenderer skinned)
				measure.Skinned(skinned);
			else if (renderer is MeshRenderer plain)
				measure.Plain(plain);
		}

		measure.m_deadline = Time.time + Wait;
		// Nothing to wait for, so the first Poll returns true at once.
		if (measure.m_pending == 0)
			measure.m_closed = true;
		return measure;
	}

	Transform BoneOrNull(string name) => m_bones.TryGetValue(name, out Transform bone) ? bone : null;

	Vector3 InBed(Vector3 world) => m_bed.InverseTransformPoint(world);

	/// <summary>
	/// Points behind the neck (toward the head end) or above the height limit are not marked.
	/// </summary>
	bool LeftOut(Vector3 p) => p.z < m_neckZ || p.y > m_topY;

	void Skinned(SkinnedMeshRenderer skinned)
	{
		Mesh mesh = skinned.sharedMesh;
		if (mesh == null)
			return;
		if (mesh.isReadable)
		{
			if (s_baked == null)
				s_baked = new Mesh { name = "DoubleBed_blanket_measure" };
			// Baked into one shared scratch mesh, so the result must be used before the next bake.
			skinned.BakeMesh(s_baked, true);
			s_baked.GetVertices(s_points);
			Points(skinned, s_points, "skinned here");
			return;
		}
		// An unreadable mesh that is not drawn has no skinned vertex buffer to read back.
		if (!skinned.isVisible)
		{
			Skeleton(skinned.name, "not drawn now (hidden, or out of view)");
			return;
		}
		if (SystemInfo.supportsAsyncGPUReadback)
		{
			// Opening before queueing lets the renderer's next skinning produce a buffer that can
			// be read back.
			Open(skinned);
			m_waiting.Add(skinned);
			m_pending++;
			return;
		}
		Skeleton(skinned.name, "cannot be read");
	}

	void Plain(MeshRenderer plain)
	{
		Mesh mesh = plain.TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
		if (mesh == null)
			return;
		if (mesh.isReadable)
		{
			mesh.GetVertices(s_points);
			Splat(plain.localToWorldMatrix, s_points, plain.name, "read");
			return;
		}

		Bounds bounds = plain.bounds;
		Vector3 min = Vector3.one * float.MaxValue;
		Vector3 max = Vector3.one * float.MinValue;
		// Each bit of corner picks the minus or plus extent on one axis, so the eight values reach
		// every corner of the world bounds before they are turned into bed space.
		for (int corner = 0; corner < 8; corner++)
		{
			var sign = new Vector3((corner & 1) != 0 ? 1 : -1, (corner & 2) != 0 ? 1 : -1, (corner & 4) != 0 ? 1 : -1);
			Vector3 p = InBed(bounds.center + Vector3.Scale(bounds.extents, sign));
			min = Vector3.Min(min, p);
			max = Vector3.Max(max, p);
		}
		if (LeftOut((min + max) * 0.5f))
			return;
		// The box is only clipped at the top; its depth is kept even if part lies behind the neck.
		max.y = Mathf.Min(max.y, m_topY);
		m_body.Box(min, max);
		m_report.AppendLine(plain.name + ": its box (cannot be read)");
	}

	void Points(SkinnedMeshRenderer skinned, List<Vector3> points, string how)
	{
		Transform own = skinned.transform;
		Transform root = skinned.rootBone != null ? skinned.rootBone : own;
		// The same points are tried as local to the renderer, its position and rotation without
		// scale, the root bone with and without scale, and as already in world space.
		Matrix4x4[] spaces =
		{
			own.localToWorldMatrix,
			Matrix4x4.TRS(own.position, own.rotation, Vector3.one),
			root.localToWorldMatrix,
			Matrix4x4.TRS(root.position, root.rotation, Vector3.one),
			Matrix4x4.identity,
		};

		List<(Vector3 From, Vector3 To)> bones = BoneSegments();
		if (bones.Count == 0)
		{
			Skeleton(skinned.name, how + ", but there are no bones to check its points against");
			return;
		}

		// At most about 300 points are sampled per space; 6000 points give step 20 and 300
		// samples, while fewer than 600 points are all sampled.
		int step = Mathf.Max(1, points.Count / 300);
		var distances = new List<float>(points.Count / step + 1);
		int bestSpace = -1;
		float bestDistance = float.MaxValue;
		for (int space = 0; space < spaces.Length; space++)
		{
			distances.Clear();
			Vector3 min = Vector3.one * float.MaxValue;
			Vector3 max = Vector3.one * float.MinValue;
			for (int i = 0; i < points.Count; i += step)
			{
				Vector3 p = spaces[space].MultiplyPoint3x4(points[i]);
				min = Vector3.Min(min, p);
				max = Vector3.Max(max, p);
				distances.Add(ToBones(p, bones));
			}
			float size = (max - min).magnitude;
			// Spaces whose sampled extent is under 10 cm or over 3 m across are rejected as the
			// wrong scale.
			if (distances.Count == 0 || size < SmallestPiece || size > LargestPiece)
				continue;
			distances.Sort();
			// The median of the sorted distances keeps a few stray vertices from deciding the
			// space.
			float median = distances[distances.Count / 2];
			if (median < bestDistance)
			{
				bestDistance = median;
				bestSpace = space;
			}
		}

		if (bestSpace < 0 || bestDistance > NearBones)
		{
			Skeleton(skinned.name, string.Format("{0}, but its points are not on the body ({1:F0} cm from the bones)", how, bestDistance * 100f));
			return;
		}
		// The chosen space is applied to all points, not just the sampled ones.
		Splat(spaces[bestSpace], points, skinned.name, string.Format("{0} (space {1}, {2:F0} cm from the bones)", how, bestSpace, bestDistance * 100f));
	}

	List<(Vector3 From, Vector3 To)> BoneSegments()
	{
		// Bone positions are taken at the first call and reused for every later check in this
		// measure.
		if (m_boneSegments != null)
			return m_boneSegments;
		m_boneSegments = new List<(Vector3 From, Vector3 To)>();
		foreach (var (a, b, _) in s_skeleton)
		{
			Transform from = BoneOrNull(a);
			Transform to = BoneOrNull(b);
			if (from != null && to != null)
				m_boneSegments.Add((from.position, to.position));
		}
		if (BoneOrNull("Neck") is Transform neck && BoneOrNull("Head") is Transform head)
			m_boneSegments.Add((neck.position, head.position));
		return m_boneSegments;
	}

	static float ToBones(Vector3 p, List<(Vector3 From, Vector3 To)> bones)
	{
		float best = float.MaxValue;
		foreach (var (from, to) in bones)
		{
			Vector3 along = to - from;
			// t is clamped to the segment, so a point beyond an end is measured to that end; a
			// segment under 0.1 mm long is treated as its start point.
			float t = along.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - from, along) / along.sqrMagnitude) : 0f;
			best = Mathf.Min(best, (from + along * t - p).sqrMagnitude);
		}
		return Mathf.Sqrt(best);
	}

	void Splat(Matrix4x4 toWorld, List<Vector3> points, string name, string how)
	{
		// World-to-bed is folded into one matrix so each point is transformed once.
		Matrix4x4 toBed = m_bed.worldToLocalMatrix * toWorld;
		int marked = 0;
		foreach (Vector3 point in points)
		{
			Vector3 p = toBed.MultiplyPoint3x4(point);
			// Points that are not numbers or fall outside the limits are skipped and not counted
			// as marked.
			if (float.IsNaN(p.x) || LeftOut(p))
				continue;
			m_body.Point(p, 1);
			marked++;
		}
		m_report.AppendLine(string.Format("{0}: {1}, {2} of {3} points", name, how, marked, points.Count));
	}

	void Skeleton(string name, string why)
	{
		m_report.AppendLine(name + ": " + why + ": the skeleton stands in");
		// The reason is reported for every renderer, but the capsules are drawn at most once per
		// measure.
		if (m_skeletonDone)
			return;
		m_skeletonDone = true;
		foreach (var (a, b, radius) in s_skeleton)
		{
			Transform from = BoneOrNull(a);
			Transform to = BoneOrNull(b);
			if (from == null || to == null)
				continue;
			Vector3 p = InBed(from.position);
			Vector3 q = InBed(to.position);
			// A whole capsule is kept or dropped by its midpoint, so one crossing a limit is drawn
			// in full.
			if (!LeftOut((p + q) * 0.5f))
				m_body.Capsule(p, q, radius + ArmorRoom);
		}
	}

	static void Open(SkinnedMeshRenderer skinned)
	{
		if (s_opened.TryGetValue(skinned, out var opened))
		{
			s_opened[skinned] = (opened.Target, opened.Count + 1);
			return;
		}
		s_opened[skinned] = (skinned.vertexBufferTarget, 1);
		// Raw and CopySource are added to the saved target so the skinned buffer can be fetched
		// and read back.
		skinned.vertexBufferTarget |= GraphicsBuffer.Target.Raw | GraphicsBuffer.Target.CopySource;
	}

	static void Close(SkinnedMeshRenderer skinned)
	{
		if (!s_opened.TryGetValue(skinned, out var opened))
			return;
		// Only the last holder restores the saved target.
		if (opened.Count > 1)
		{
			s_opened[skinned] = (opened.Target, opened.Count - 1);
			return;
		}
		s_opened.Remove(skinned);
		// A renderer already destroyed is still dropped from the table but has nothing to restore.
		if (skinned != null)
			skinned.vertexBufferTarget = opened.Target;
	}

	public bool Poll()
	{
		if (m_closed)
			return true;

		// Walking backward lets RemoveAt run without skipping the next entry; a renderer with no
		// buffer yet stays queued and is retried on the next call.
		for (int i = m_waiting.Count - 1; i >= 0; i--)
		{
			SkinnedMeshRenderer skinned = m_waiting[i];
			GraphicsBuffer buffer = skinned != null ? skinned.GetVertexBuffer() : null;
			if (buffer == null)
				continue;
			m_waiting.RemoveAt(i);
			AsyncGPUReadback.Request(buffer, request => Arrived(skinned, buffer, request));
		}

		if (m_pending > 0 && Time.time < m_deadline)
			return false;

		// After the deadline, renderers that never produced a buffer are closed and the skeleton
		// is drawn for them.
		foreach (SkinnedMeshRenderer skinned in m_waiting)
		{
			Close(skinned);
			Skeleton(skinned != null ? skinned.name : "?", "its skinned vertices did not come");
		}
		m_waiting.Clear();
		// Reads already requested but not answered are reported once, and their callbacks are
		// ignored from now on.
		if (m_pending > 0)
			Skeleton("(still on the way)", "the graphics card did not answer in time");
		m_closed = true;
		return true;
	}

	void Arrived(SkinnedMeshRenderer skinned, GraphicsBuffer buffer, AsyncGPUReadbackRequest request)
	{
		// The buffer and the open count are released first, so they are freed even when the answer
		// comes after the measure has closed.
		buffer.Dispose();
		Close(skinned);
		if (m_closed || skinned == null)
			return;
		m_pending--;
		if (request.hasError)
		{
			Skeleton(skinned.name, "reading it back failed");
			return;
		}
		if (!skinned.isVisible)
		{
			Skeleton(skinned.name, "not drawn any more while it was read back (hidden, or out of view)");
			return;
		}

		NativeArray<float> data = request.GetData<float>();
		int vertices = skinned.sharedMesh != null ? skinned.sharedMesh.vertexCount : 0;
		// Example: 1000 vertices and 10000 floats give a stride of 10; at least three floats per
		// vertex are needed for a position.
		if (vertices == 0 || data.Length % vertices != 0 || data.Length / vertices < 3)
		{
			Skeleton(skinned.name, string.Format("its vertex buffer is not laid out as expected ({0} floats, {1} vertices)", data.Length, vertices));
			return;
		}
		int stride = data.Length / vertices;
		s_points.Clear();
		for (int i = 0; i < vertices; i++)
			s_points.Add(new Vector3(data[i * stride], data[i * stride + 1], data[i * stride + 2]));
		Points(skinned, s_points, "read back from the graphics card");
	}

	public void Cancel()
	{
		// Requests already in flight close their renderers themselves when they arrive.
		foreach (SkinnedMeshRenderer skinned in m_waiting)
			Close(skinned);
		m_waiting.Clear();
		m_closed = true;
	}

	public static void Uninstall()
	{
		// Every saved target is restored whatever its open count, since the whole table is then
		// dropped.
		foreach (var opened in s_opened)
		{
			if (opened.Key != null)
				opened.Key.vertexBufferTarget = opened.Value.Target;
		}
		s_opened.Clear();
		if (s_baked != null)
			UnityEngine.Object.DestroyImmediate(s_baked);
		s_baked = null;
	}
}
