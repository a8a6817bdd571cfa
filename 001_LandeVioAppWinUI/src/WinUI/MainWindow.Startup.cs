using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LandeVio.Domain.Inventory;

namespace LandeVio.App.WinUI;

/// <summary>
/// Start-up and shell members that no first-commit file holds.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Open and held cart lines are already taken off their lots in memory; the snapshot written
    /// to disk keeps that stock until the sale completes, so their movements are added back.
    /// </summary>
    private IReadOnlyList<InventoryLot> LotsWithOpenCartMovementsReverted()
    {
        var openByLot = currentLineMovements.Values
            .Concat(heldLineMovements.Values)
            .SelectMany(movements => movements)
            .Where(movement => movement.LotId is not null)
            .GroupBy(movement => movement.LotId!.Value)
            .ToDictionary(group => group.Key, group => group.Sum(movement => movement.QuantityBase));
        return lots
            .Select(lot => openByLot.TryGetValue(lot.Id, out var open) ? lot with { QuantityBase = lot.QuantityBase - open } : lot)
            .ToList();
    }

    /// <summary>
    /// Up to six floor products whose nearest lot expires soonest, then by name.
    /// </summary>
    private void RefreshExpiryReminderRows()
    {
        ExpiringSoonRows.Clear();
        var today = DateOnly.FromDateTime(DateTime.Today);
        foreach (var row in products
            .Select(product => BuildExpiryReminderRow(product, today))
            .Where(row => row is not null)
            .Select(row => row!)
            .OrderBy(row => row.DaysLeft)
            .ThenBy(row => row.ProductName)
            .Take(6))
            ExpiringSoonRows.Add(row);
        ExpiryReminderPanel.Visibility = ExpiringSoonRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The marketplace orders goods for the store, so it follows the right of the supplier buttons.
    /// </summary>
    private void UpdateMarketplaceAccess()
        => MarketplaceButton.Visibility = RoleAccess.CanEditInventoryDirectly(currentUser.Role) ? Visibility.Visible : Visibility.Collapsed;

    private async void OpenMarketplace_Click(object sender, RoutedEventArgs e) => await ShowMarketplaceSuppliersDialogAsync();

    private void PosChat_Click(object sender, RoutedEventArgs e) => ShowPanel("chat");

    private void MoveToFloor_Click(object sender, RoutedEventArgs e) => ToStoreShelf_Click(sender, e);
}
