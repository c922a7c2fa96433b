/*
 * Forwards hover and use on a child object to the Vehicle found among its parents, adding nothing
 * when none is found.
 */
using UnityEngine;

namespace Gunworks
{
  // The door of a vehicle: it hands the interaction to the vehicle.
  public class Door : MonoBehaviour, Hoverable, Interactable
  {
    // The vehicle it belongs to.
  private Vehicle m_vehicle;
    private void Awake() => m_vehicle = GetComponentInParent<Vehicle>();
    public string GetHoverName() => m_vehicle != null ? m_vehicle.Name : "";
    public string GetHoverText() => m_vehicle == null ? "" : Localization.instance.Localize($"{m_vehicle.Name}\n[<color=yellow><b>$KEY_Use</b></color>] Get in, then {Vehicle.SeatKey} for the next seat");
    public bool Interact(Humanoid user, bool hold, bool alt)
    { if (hold || m_vehicle == null) return false; m_vehicle.Take(user); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public float GetHoverOffset() => 0;
  }
}
