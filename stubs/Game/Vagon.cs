// Stand-in for the game's Vagon (the cart: attach, follow what pulls it, mass from its load) and Ship (steered at its helm), written from src/'s calls.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each cart adds itself to a static list so that attaching one detaches every cart first; each
/// physics step an attached cart is dropped once the puller is dead, teleporting or out of reach,
/// or the cart tips (up.y under 0.1), and is otherwise placed and turned by hand at the puller's
/// joint point on the terrain, with the body's velocity set from that move; mass is then base mass
/// plus container weight times the factor, and the attach state is written to the ZDO flag. Ship
/// moves its transform directly from the last control vector, which taking or leaving the helm
/// resets to zero.
/// </summary>
public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    public static List<Vagon> m_instances = new List<Vagon>();

    public string m_name = "Cart";
    public Transform m_attachPoint;
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f);
    public float m_detachDistance = 2f;
    public float m_breakForce = 10000f;
    public float m_spring = 5000f;
    public float m_springDamping = 1000f;
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;
    public Container m_container;

    [NonSerialized] public GameObject m_attachedObject;
    [NonSerialized] public ConfigurableJoint m_attachJoin;

    private ZNetView m_nview;
    private Rigidbody m_body;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_container == null) m_container = GetComponent<Container>();
        if (m_attachPoint == null) m_attachPoint = transform;
        m_instances.RemoveAll(v => v == null);
        m_instances.Add(this);
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }

    private void FixedUpdate()
    {
        if (m_nview != null && !m_nview.IsValid()) return;
        if (IsAttached())
        {
            if (!CanAttach(m_attachedObject)) Detach();
            else Follow(Time.fixedDeltaTime);
        }
        UpdateMass();
    }

    public bool IsAttached()
    {
        return m_attachJoin != null && m_attachedObject != null;
    }

    public bool CanAttach(GameObject go)
    {
        if (go == null || transform.up.y < 0.1f) return false;
        Player player = go.GetComponent<Player>();
        if (player != null && (player.IsTeleporting() || player.IsDead())) return false;
        return Vector3.Distance(go.transform.position + m_attachOffset, m_attachPoint.position) < m_detachDistance;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null) return false;
        if (m_attachedObject == character.gameObject)
        {
            Detach();
            return true;
        }
        if (!CanAttach(character.gameObject)) return false;
        AttachTo(character.gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    // A joint from the shaft to the puller; only one cart is pulled at a time.
    private void AttachTo(GameObject go)
    {
        DetachAll();
        m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
        m_attachJoin.autoConfigureConnectedAnchor = false;
        m_attachJoin.anchor = m_attachPoint.localPosition;
        m_attachJoin.connectedAnchor = m_attachOffset;
        m_attachJoin.breakForce = m_breakForce;
        m_attachJoin.connectedBody = go.GetComponent<Rigidbody>();
        m_attachedObject = go;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, true);
    }

    public void Detach()
    {
        if (m_attachJoin != null) Destroy(m_attachJoin);
        m_attachJoin = null;
        m_attachedObject = null;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, false);
    }

    public static void DetachAll()
    {
        foreach (Vagon vagon in m_instances.ToArray()) vagon.Detach();
    }

    // No physics engine: the shaft is kept at the joint's point on the puller, the cart turned
    // towards it and standing on the ground.
    private void Follow(float dt)
    {
        Vector3 target = m_attachedObject.transform.TransformPoint(m_attachJoin.connectedAnchor);
        Vector3 flat = target - transform.position;
        flat.y = 0f;
        Quaternion rotation = flat.sqrMagnitude > 0.01f ? Quaternion.LookRotation(flat.normalized, Vector3.up) : transform.rotation;
        Vector3 shaft = rotation * Vector3.Scale(transform.InverseTransformPoint(m_attachPoint.position), transform.lossyScale);
        Vector3 position = target - shaft;
        position.y = Ground(position);
        if (m_body != null) m_body.linearVelocity = (position - transform.position) / Mathf.Max(dt, 0.0001f);
        transform.rotation = rotation;
        transform.position = position;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().SetPosition(position);
    }

    // The ground under the point (terrain only, so the cart never stands on itself).
    private static float Ground(Vector3 point)
    {
        if (Physics.Raycast(point + Vector3.up * 20f, Vector3.down, out RaycastHit hit, 100f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
            return hit.point.y;
        return point.y;
    }

    private void UpdateMass()
    {
        if (m_body == null) return;
        float load = m_container != null ? m_container.GetInventory().GetTotalWeight() : 0f;
        m_body.mass = m_baseMass + load * m_itemWeightMassFactor;
    }

    public string GetHoverName() { return m_name; }

    public string GetHoverText()
    {
        Player player = Player.m_localPlayer;
        bool mine = player != null && m_attachedObject == player.gameObject;
        string text = m_name + "\n[<color=yellow><b>E</b></color>] " + (mine ? "Detach" : "Attach");
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
}

// The ship sails on the flat world: Use takes the helm (the player stands at it) and lets go again;
// at the helm, forward held sails it along its heading and the side keys turn it.
public class Ship : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Karve";
    public float m_sailSpeed = 6f;
    public float m_turnSpeed = 30f;
    public Vector3 m_helm = new Vector3(0f, 0f, -3f);
    private Vector3 m_control;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        player.m_ship = player.m_ship == this ? null : this;
        m_control = Vector3.zero;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    // From the helmsman's controller: z > 0 sails, x turns (degrees a second times x).
    public void ApplyControlls(Vector3 moveDir) { m_control = moveDir; }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (m_control.x != 0f) transform.rotation = Quaternion.Euler(0f, m_control.x * m_turnSpeed * dt, 0f) * transform.rotation;
        if (m_control.z > 0f) transform.position += transform.forward * (m_sailSpeed * dt);
    }

    public string GetHoverName() { return m_name; }

    public string GetHoverText()
    {
        Player player = Player.m_localPlayer;
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (player != null && player.m_ship == this ? "Let go of the helm" : "Steer");
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
}
