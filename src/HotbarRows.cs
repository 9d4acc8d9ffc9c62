namespace SyvaRio;

internal static class HotbarRows
{
    /// <summary>
    /// Indica si el inventario es el del jugador local y la barra doble está activa.
    /// </summary>
    internal static bool Applies(Inventory inventory, out Player? player)
    {
        // The player is reported even when the result is false, so callers can still use it.
        player = Player.m_localPlayer;
        return player != null && ReferenceEquals(inventory, player.GetInventory())
            && DualHotbarPlugin.BarActive(player);
    }
}
