/*
 * Routes inventory refreshes to the single tab the index selects, clamped to the seven tab values
 * 0 through 6. Each world snapshot is passed to the storage, pet inventory, trade and stall
 * observers, whichever tab is shown.
 */
using TallaRa.Services;
using Alrorex.Shared;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

partial class BotWindowViewModel
{
    public InventoryTab InventoryTabSelected =>
        (InventoryTab)Math.Clamp(InventoryTabIndex, 0, 6);

    private void RefreshInventoryTabs(bool force)
    {
        switch (InventoryTabSelected)
        {
            case InventoryTab.Bag: RefreshBagTab(force); break;
            case InventoryTab.Storage: RefreshStorageTab(force); break;
            case InventoryTab.Avatar: RefreshAvatarTab(force); break;
            case InventoryTab.Pet: RefreshPetInventoryTab(force); break;
            case InventoryTab.Caravan: RefreshCaravanTab(force); break;
            case InventoryTab.Guild: RefreshGuildStorageTab(force); break;
            case InventoryTab.Trade: RefreshTradeTab(force); break;
        }
    }

    private void ObserveInventoryTabs(WorldSnapshot? value)
    {
        ObserveStorage(value);
        ObserveCosInventory(value);
        ObserveTrade(value);
        ObserveStall(value);
    }
}
