/*
 * Animates the shoes of one track on the visible model from how the vehicle's root moved since the
 * last frame. Each LateUpdate measures forward speed and yaw rate, combines them per side, and
 * slides every child shoe along the loop of reference points.
 */
using UnityEngine;

namespace Gunworks
{
  // Treads: the shoes of a track moved along a loop of reference points as
  // the body drives and turns.
  public class Treads : MonoBehaviour
  {
    public Vector3[] m_places;
    public Quaternion[] m_turns;

    // 1 on the right, -1 on the left.
    public float m_side;

    // The distance between two reference points.
    public float m_pitch;

    private Transform m_body;
    private Transform[] m_shoes;
    private Vector3 m_lastPlace;
    private float m_lastYaw;
    private float m_run;

    private void Awake()
    {
      ZNetView view = GetComponentInParent<ZNetView>();
      if (view == null || view.GetZDO() == null) { enabled = false; return; }
      m_body = view.transform;
      m_shoes = new Transform[transform.childCount];

      for (int i = 0; i < m_shoes.Length; i++)
        m_shoes[i] = transform.GetChild(i);

      m_lastPlace = m_body.position; m_lastYaw = m_body.eulerAngles.y;
    }

    private void LateUpdate()
    {
      float scale = transform.lossyScale.x;
      float dt = Time.deltaTime; if (dt <= 0)
        return;

      Vector3 place = m_body.position;
      float yaw = m_body.eulerAngles.y;
      Vector3 dir = Vector3.ProjectOnPlane(m_body.forward, Vector3.up).normalized;
      float speed = Vector3.Dot(place - m_lastPlace, dir) / dt;

      float turn = Mathf.DeltaAngle(m_lastYaw, yaw) * Mathf.Deg2Rad / dt;
      m_lastPlace = place; m_lastYaw = yaw;

      // A turn speeds one side and slows the other: at 2 m/s and 0.5 rad/s, the side at 1 gets 1.5
      // and the side at -1 gets 2.5, scaled by the x scale.
      float slip = speed - turn * m_side * scale;
      // negligible.
      if (Mathf.Abs(slip) < 0.01f) return;

      // m_run advances by slip over pitch, in reference points, and wraps into [0,
      // m_places.Length).
      int number = m_places.Length; m_run = Mathf.Repeat(m_run + slip * dt / (m_pitch * scale), number);
      int between = Mathf.FloorToInt(m_run); float along = m_run - between;

      for (int i = 0; i < m_shoes.Length; i++)
      {
        // Shoe i sits between points between+i and the one after it, wrapping round the loop, and
        // is blended by the fraction.
        int first = (i + between) % number, second = (first + 1) % number;
        m_shoes[i].SetLocalPositionAndRotation(
          Vector3.Lerp(m_places[first], m_places[second], along),
          Quaternion.Slerp(m_turns[first], m_turns[second], along));
      }
    }
  }
}
