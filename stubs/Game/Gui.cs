// Stand-in for the game's HUD and inventory screen (Hud, HotkeyBar, InventoryGui, InventoryGrid,
// InventoryElement): they lay out their elements and keep them as the plugin reads them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TMP_Text m_hoverName;
}

public class HotkeyBar : MonoBehaviour
{
    private class ElementData
    {
        public GameObject m_go;
        public ItemDrop.ItemData m_item;
    }

    public float m_elementSpace = 70f;
    private readonly List<ElementData> m_elements = new List<ElementData>();
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    private void Update()
    {
        UpdateIcons(Player.m_localPlayer);
    }

    // A button for each hotkey, showing the bound item in its column; the positions are set anew
    // every frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateIcons(Player player)
    {
        if (player == null || player.IsDead())
        {
            m_elements.ForEach(element => Destroy(element.m_go));
            m_elements.Clear();
            return;
        }
        Inventory inventory = player.GetInventory();
        inventory.GetBoundItems(m_items);
        while (m_elements.Count < inventory.GetWidth())
        {
            GameObject go = new GameObject("element", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(64f, 64f);
            m_elements.Add(new ElementData { m_go = go });
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            m_elements[i].m_go.transform.localPosition = new Vector3(i * m_elementSpace, 0f, 0f);
            m_elements[i].m_item = m_items.Find(item => item.m_gridPos.x == i);
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    private const float PanelMargin = 30f;

    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;

    private void Update()
    {
        if (Player.m_localPlayer != null)
        {
            m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory());
        }
    }

    // The player panel fits the grid's rows.
    public void SetInventorySize(int rows)
    {
        m_player.sizeDelta = new Vector2(m_player.sizeDelta.x, rows * m_playerGrid.m_elementSpace + PanelMargin);
    }
}

public class InventoryElement : MonoBehaviour
{
}

public class InventoryGrid : MonoBehaviour
{
    private static readonly Color BindingColor = new Color(1f, 0.82f, 0.35f, 1f);

    public float m_elementSpace = 70f;
    public RectTransform m_gridRoot;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        UpdateGui();
    }

    // An element a cell at (x·space, −y·space); the first row shows its hotkey numbers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui()
    {
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            m_elements.ForEach(element => Destroy(element.gameObject));
            m_elements.Clear();
            for (int i = 0; i < width * height; i++)
            {
                GameObject go = new GameObject("element", typeof(RectTransform));
                go.transform.SetParent(m_gridRoot, false);
                GameObject binding = new GameObject("binding", typeof(RectTransform));
                binding.transform.SetParent(go.transform, false);
                TMP_Text label = binding.AddComponent<TextMeshProUGUI>();
                label.text = i < width ? (i + 1).ToString() : "";
                label.enabled = i < width;
                label.color = BindingColor;
                m_elements.Add(go.AddComponent<InventoryElement>());
            }
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            ((RectTransform)m_elements[i].transform).anchoredPosition = new Vector2(i % width * m_elementSpace, -(i / width) * m_elementSpace);
        }
        m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height * m_elementSpace);
    }
}
