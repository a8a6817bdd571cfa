/*
 * Lets the user pick a warehouse and view its replenishment plan. PopulateWarehouseCombo rebuilds
 * the warehouse list from the chain's stores and keeps the current selection when it can.
 * SelectWarehouseInCombo fills the list first if it is empty. OpenWarehouseView switches tab,
 * picks the warehouse and starts loading. RenderReplenishment then turns the loaded plan into
 * store cards and a summary line.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application.Erp;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Switches to the replenishment tab and preselects the warehouse before loading starts. The
    /// returned task is discarded rather than awaited, so this method returns before the plan has
    /// loaded.
    /// </summary>
    private void OpenWarehouseView(Guid warehouseId)
    {
        ShowErpTab(ErpTab.Replenishment);
        SelectWarehouseInCombo(warehouseId);
        _ = LoadReplenishmentAsync();
    }

    private void PopulateWarehouseCombo()
    {
        if (erpWarehouseCombo is null)
        {
            return;
        }

        // The selected warehouse id is read before Items.Clear, because clearing the list also
        // clears the selection.
        var previous = (erpWarehouseCombo.SelectedItem as ComboBoxItem)?.Tag as Guid?;
        erpWarehouseCombo.Items.Clear();
        // With no chain loaded the list is empty, which leads to the no-warehouses message below
        // and leaves nothing selected.
        var warehouses = erpChain?.Stores.Where(s => IsWarehouse(s.Type)).ToList() ?? [];
        foreach (var warehouse in warehouses)
        {
            erpWarehouseCombo.Items.Add(new ComboBoxItem { Content = warehouse.Name, Tag = warehouse.StoreId });
        }

        if (erpReplenishStatus is not null)
        {
            erpReplenishStatus.Foreground = Res("LandeVioMutedTextBrush");
            erpReplenishStatus.Text = warehouses.Count == 0
                ? "В сети нет складов. Добавьте склад на вкладке «Сеть», чтобы планировать пополнение."
                : "Выберите склад и нажмите «Рассчитать».";
        }

        // Restoring by id means a warehouse that is no longer in the chain ends up with nothing
        // selected; the first item is taken only when there was no earlier selection.
        if (previous.HasValue)
        {
            SelectWarehouseInCombo(previous.Value);
        }
        else if (erpWarehouseCombo.Items.Count > 0)
        {
            erpWarehouseCombo.SelectedIndex = 0;
        }
    }

    private void SelectWarehouseInCombo(Guid warehouseId)
    {
        if (erpWarehouseCombo is null)
        {
            return;
        }

        // An empty combo is filled first, so a call made before the list was ever built, such as
        // from OpenWarehouseView, can still find the warehouse.
        if (erpWarehouseCombo.Items.Count == 0)
        {
            PopulateWarehouseCombo();
        }

        foreach (var item in erpWarehouseCombo.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is Guid id && id == warehouseId)
            {
                erpWarehouseCombo.SelectedItem = item;
                return;
            }
        }
    }

    private void RenderReplenishment(ReplenishmentPlanDto plan)
    {
        if (erpReplenishResults is null || erpReplenishStatus is null || erpReplenishApplyButton is null)
        {
            return;
        }

        erpReplenishResults.Children.Clear();
        erpReplenishChecks.Clear();

        // Stores without lines are skipped as cards, while the summary text below shows the counts
        // from plan.Summary as the plan supplies them.
        var stores = plan.Stores.Where(p => p.Lines.Count > 0).ToList();
        if (stores.Count == 0)
        {
            erpReplenishStatus.Visibility = Visibility.Visible;
            erpReplenishStatus.Foreground = Res("LandeVioMutedTextBrush");
            erpReplenishStatus.Text = "Пополнение не требуется: у магазинов достаточно остатков или на складе нечего отправлять.";
            erpReplenishApplyButton.IsEnabled = false;
            return;
        }

        erpReplenishStatus.Visibility = Visibility.Visible;
        erpReplenishStatus.Foreground = Res("LandeVioTextBrush");
        erpReplenishStatus.Text = $"Рекомендовано отправить: магазинов {plan.Summary.StoreCount}, позиций {plan.Summary.LineCount}, всего ≈ {FmtQty((double)plan.Summary.TotalUnits)} ед. Отметьте нужные строки.";

        foreach (var store in stores)
        {
            erpReplenishResults.Children.Add(BuildReplenishStoreCard(store));
        }

        // When there are lines, the apply button's state is left to UpdateReplenishApplyState;
        // only the empty branch above disables it directly.
        UpdateReplenishApplyState();
    }
}
