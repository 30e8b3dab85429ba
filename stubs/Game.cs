// Stand-in for the game's own types that the plug-in touches: TeleportWorld (a portal), Player,
// Minimap with its pins, ZNetView, ZDO and ZDOID. The host builds them; only the members that the
// plug-in calls are here.
using System.Collections.Generic;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // The tag a player wrote on the portal; the game keeps it in the portal's ZDO.
    public string GetText()
    {
        return m_nview.GetZDO().m_text;
    }

    public void SetText(string text)
    {
        m_nview.GetZDO().m_text = text;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
    }

    private readonly List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }
}

// The network view of a game object: a new one gets a new ZDO with a new id.
public class ZNetView : MonoBehaviour
{
    private static uint s_nextId;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO { m_uid = new ZDOID(1L, ++s_nextId) };
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public class ZDO
{
    public ZDOID m_uid;
    internal string m_text = "";
}

// A value type: equal ids compare equal, so it serves as a HashSet or Dictionary key.
public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0u;
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}
