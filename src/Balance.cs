/*
 * Uprights a wheeled gun that stays tilted at least 50° from vertical for 1.5 seconds.
 */
using UnityEngine;

namespace Gunworks;

// a gun lying on its side for a while rights itself slowly, unless it is owned
// elsewhere or being pulled
public class Balance : MonoBehaviour {
  /// <summary>
  /// Tipped is in degrees, Wait in seconds and TurnSpeed in degrees per second.
  /// </summary>
  private const float Tipped = 50f, Wait = 1.5f, TurnSpeed = 120f;
  public Vector3 m_center;
  private Rigidbody m_body;
  private ZNetView m_nview;
  private Vagon m_vagon;
  private float m_tippedSince = -1f;

  private void Awake() {
    m_body = GetComponent<Rigidbody>();
    m_nview = GetComponent<ZNetView>();
    m_vagon = GetComponent<Vagon>();
    m_body.centerOfMass = m_center;
    m_body.angularDamping = 2f;
  }

  private void FixedUpdate() {
    if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() ||
        (m_vagon != null && m_vagon.IsAttached())) { m_tippedSince = -1f; return; }
    if (Vector3.Angle(transform.up, Vector3.up) < Tipped) { m_tippedSince = -1f; return; }
    // A value of -1 means not tipped. The first tipped frame only stamps the time, so the wait
    // restarts whenever the gun levels, loses ownership or is attached.
    if (m_tippedSince < 0f) { m_tippedSince = Time.time; return; }
    if (Time.time - m_tippedSince < Wait) return;
    Vector3 level = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
    // When forward points almost straight up or down, its level projection is nearly zero, so
    // world forward is used as the heading.
    Quaternion upright = Quaternion.LookRotation(level.sqrMagnitude > 0.01f ? level : Vector3.forward, Vector3.up);
    m_body.angularVelocity = Vector3.zero;
    m_body.MoveRotation(Quaternion.RotateTowards(m_body.rotation, upright, TurnSpeed * Time.fixedDeltaTime));
    // Lifts the body 0.5 units per second while turning, so it clears the ground.
    m_body.MovePosition(m_body.position + Vector3.up * 0.5f * Time.fixedDeltaTime);
  }
}
