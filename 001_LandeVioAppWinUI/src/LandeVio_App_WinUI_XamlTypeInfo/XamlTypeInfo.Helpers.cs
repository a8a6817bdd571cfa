#nullable disable
using System.Reflection;
using Microsoft.UI.Xaml.Markup;

namespace LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo
{
    /// <summary>
    /// What the XAML compiler writes beside the two generated XamlTypeInfo files: the provider's
    /// caches, static initializers and collection adders, the lookup in WinUI's own control
    /// metadata, and the type and member classes. Members are read through reflection, so a
    /// binding can reach any public property of a registered type.
    /// </summary>
    internal partial class XamlTypeInfoProvider
    {
        public XamlTypeInfoProvider()
        {
            _xamlTypeCacheByName = new Dictionary<string, IXamlType>();
            _xamlTypeCacheByType = new Dictionary<Type, IXamlType>();
            _xamlMembers = new Dictionary<string, IXamlMember>();
        }

        private static void RunClassConstructor(Type type) => global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);

        private void MapAdd_0_XamlControlsResources(object instance, object key, object item) => ((global::System.Collections.Generic.IDictionary<object, object>)instance).Add(key, item);
        private void StaticInitializer_18_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.DashboardMetricRow>));
        private void StaticInitializer_19_DashboardMetricRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.DashboardMetricRow));
        private void StaticInitializer_20_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.DashboardTableRow>));
        private void StaticInitializer_21_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.DashboardTableRow>));
        private void StaticInitializer_22_DashboardTableRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.DashboardTableRow));
        private void StaticInitializer_23_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.ProductRow>));
        private void StaticInitializer_24_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.ProductRow>));
        private void StaticInitializer_25_ProductRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.ProductRow));
        private void StaticInitializer_26_Product() => RunClassConstructor(typeof(global::LandeVio.Domain.Inventory.Product));
        private void StaticInitializer_30_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.CartRow>));
        private void StaticInitializer_31_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.CartRow>));
        private void StaticInitializer_32_CartRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.CartRow));
        private void StaticInitializer_33_SaleLine() => RunClassConstructor(typeof(global::LandeVio.Domain.Sales.SaleLine));
        private void StaticInitializer_34_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.InventoryRow>));
        private void StaticInitializer_35_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.InventoryRow>));
        private void StaticInitializer_36_InventoryRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.InventoryRow));
        private void StaticInitializer_37_InventoryLot() => RunClassConstructor(typeof(global::LandeVio.Domain.Inventory.InventoryLot));
        private void StaticInitializer_38_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.AnalyticsCardRow>));
        private void StaticInitializer_39_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.AnalyticsCardRow>));
        private void StaticInitializer_40_AnalyticsCardRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.AnalyticsCardRow));
        private void StaticInitializer_41_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.MetricBarRow>));
        private void StaticInitializer_42_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.MetricBarRow>));
        private void StaticInitializer_43_MetricBarRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.MetricBarRow));
        private void StaticInitializer_44_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.ComparisonMetricRow>));
        private void StaticInitializer_45_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.ComparisonMetricRow>));
        private void StaticInitializer_46_ComparisonMetricRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.ComparisonMetricRow));
        private void StaticInitializer_47_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.SupplierRow>));
        private void StaticInitializer_48_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.SupplierRow>));
        private void StaticInitializer_49_SupplierRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.SupplierRow));
        private void StaticInitializer_50_Supplier() => RunClassConstructor(typeof(global::LandeVio.Domain.Inventory.Supplier));
        private void StaticInitializer_51_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.SupplierItemRow>));
        private void StaticInitializer_52_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.SupplierItemRow>));
        private void StaticInitializer_53_SupplierItemRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.SupplierItemRow));
        private void StaticInitializer_54_SupplierCatalogItem() => RunClassConstructor(typeof(global::LandeVio.Domain.Inventory.SupplierCatalogItem));
        private void StaticInitializer_55_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.PurchaseRow>));
        private void StaticInitializer_56_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.PurchaseRow>));
        private void StaticInitializer_57_PurchaseRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.PurchaseRow));
        private void StaticInitializer_58_PurchaseInvoice() => RunClassConstructor(typeof(global::LandeVio.Domain.Inventory.PurchaseInvoice));
        private void StaticInitializer_59_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.NavItemRow>));
        private void StaticInitializer_60_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.NavItemRow>));
        private void StaticInitializer_61_NavItemRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.NavItemRow));
        private void StaticInitializer_62_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.SaleSummaryRow>));
        private void StaticInitializer_63_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.SaleSummaryRow>));
        private void StaticInitializer_64_SaleSummaryRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.SaleSummaryRow));
        private void StaticInitializer_65_SaleTransaction() => RunClassConstructor(typeof(global::LandeVio.Domain.Sales.SaleTransaction));
        private void StaticInitializer_66_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.CustomerRow>));
        private void StaticInitializer_67_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.CustomerRow>));
        private void StaticInitializer_68_CustomerRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.CustomerRow));
        private void StaticInitializer_69_Customer() => RunClassConstructor(typeof(global::LandeVio.Domain.Customers.Customer));
        private void StaticInitializer_70_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.FinanceRow>));
        private void StaticInitializer_71_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.FinanceRow>));
        private void StaticInitializer_72_FinanceRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.FinanceRow));
        private void StaticInitializer_73_FinanceEntry() => RunClassConstructor(typeof(global::LandeVio.Domain.Finance.FinanceEntry));
        private void StaticInitializer_74_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.CustomerDebtRow>));
        private void StaticInitializer_75_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.CustomerDebtRow>));
        private void StaticInitializer_76_CustomerDebtRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.CustomerDebtRow));
        private void StaticInitializer_77_CustomerDebtAccount() => RunClassConstructor(typeof(global::LandeVio.Domain.Finance.CustomerDebtAccount));
        private void StaticInitializer_78_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.SupplierPayableRow>));
        private void StaticInitializer_79_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.SupplierPayableRow>));
        private void StaticInitializer_80_SupplierPayableRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.SupplierPayableRow));
        private void StaticInitializer_81_SupplierPayable() => RunClassConstructor(typeof(global::LandeVio.Domain.Finance.SupplierPayable));
        private void StaticInitializer_82_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.TransferRow>));
        private void StaticInitializer_83_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.TransferRow>));
        private void StaticInitializer_84_TransferRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.TransferRow));
        private void StaticInitializer_85_StockTransfer() => RunClassConstructor(typeof(global::LandeVio.Domain.Network.StockTransfer));
        private void StaticInitializer_86_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.StockLocationRow>));
        private void StaticInitializer_87_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.StockLocationRow>));
        private void StaticInitializer_88_StockLocationRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.StockLocationRow));
        private void StaticInitializer_89_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.ExpiryReminderRow>));
        private void StaticInitializer_90_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.ExpiryReminderRow>));
        private void StaticInitializer_91_ExpiryReminderRow() => RunClassConstructor(typeof(global::LandeVio.App.WinUI.ExpiryReminderRow));
        private void StaticInitializer_93_VideoView() => RunClassConstructor(typeof(global::LibVLCSharp.Platforms.Windows.VideoView));
        private void StaticInitializer_94_VideoView() => RunClassConstructor(typeof(global::LibVLCSharp.Platforms.Windows.VideoView<global::LibVLCSharp.Platforms.Windows.InitializedEventArgs>));
        private void StaticInitializer_95_VideoViewBase() => RunClassConstructor(typeof(global::LibVLCSharp.Platforms.Windows.VideoViewBase));
        private void StaticInitializer_97_Array() => RunClassConstructor(typeof(global::System.Array));
        private void StaticInitializer_98_MediaPlayer() => RunClassConstructor(typeof(global::LibVLCSharp.Shared.MediaPlayer));
        private void StaticInitializer_99_Internal() => RunClassConstructor(typeof(global::LibVLCSharp.Shared.Internal));
        private void StaticInitializer_100_AlphaMode() => RunClassConstructor(typeof(global::SharpDX.DXGI.AlphaMode));
        private void StaticInitializer_101_Enum() => RunClassConstructor(typeof(global::System.Enum));
        private void StaticInitializer_102_ValueType() => RunClassConstructor(typeof(global::System.ValueType));
        private void StaticInitializer_103_TreeViewNode() => RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode));
        private void StaticInitializer_104_IList() => RunClassConstructor(typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>));
        private void VectorAdd_14_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<string>)instance).Add((string)item);
        private void VectorAdd_15_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<string>)instance).Add((string)item);
        private void VectorAdd_17_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.DashboardMetricRow>)instance).Add((global::LandeVio.App.WinUI.DashboardMetricRow)item);
        private void VectorAdd_18_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.DashboardMetricRow>)instance).Add((global::LandeVio.App.WinUI.DashboardMetricRow)item);
        private void VectorAdd_20_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.DashboardTableRow>)instance).Add((global::LandeVio.App.WinUI.DashboardTableRow)item);
        private void VectorAdd_21_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.DashboardTableRow>)instance).Add((global::LandeVio.App.WinUI.DashboardTableRow)item);
        private void VectorAdd_23_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.ProductRow>)instance).Add((global::LandeVio.App.WinUI.ProductRow)item);
        private void VectorAdd_24_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.ProductRow>)instance).Add((global::LandeVio.App.WinUI.ProductRow)item);
        private void VectorAdd_30_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.CartRow>)instance).Add((global::LandeVio.App.WinUI.CartRow)item);
        private void VectorAdd_31_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.CartRow>)instance).Add((global::LandeVio.App.WinUI.CartRow)item);
        private void VectorAdd_34_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.InventoryRow>)instance).Add((global::LandeVio.App.WinUI.InventoryRow)item);
        private void VectorAdd_35_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.InventoryRow>)instance).Add((global::LandeVio.App.WinUI.InventoryRow)item);
        private void VectorAdd_38_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.AnalyticsCardRow>)instance).Add((global::LandeVio.App.WinUI.AnalyticsCardRow)item);
        private void VectorAdd_39_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.AnalyticsCardRow>)instance).Add((global::LandeVio.App.WinUI.AnalyticsCardRow)item);
        private void VectorAdd_41_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.MetricBarRow>)instance).Add((global::LandeVio.App.WinUI.MetricBarRow)item);
        private void VectorAdd_42_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.MetricBarRow>)instance).Add((global::LandeVio.App.WinUI.MetricBarRow)item);
        private void VectorAdd_44_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.ComparisonMetricRow>)instance).Add((global::LandeVio.App.WinUI.ComparisonMetricRow)item);
        private void VectorAdd_45_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.ComparisonMetricRow>)instance).Add((global::LandeVio.App.WinUI.ComparisonMetricRow)item);
        private void VectorAdd_47_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.SupplierRow>)instance).Add((global::LandeVio.App.WinUI.SupplierRow)item);
        private void VectorAdd_48_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.SupplierRow>)instance).Add((global::LandeVio.App.WinUI.SupplierRow)item);
        private void VectorAdd_51_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.SupplierItemRow>)instance).Add((global::LandeVio.App.WinUI.SupplierItemRow)item);
        private void VectorAdd_52_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.SupplierItemRow>)instance).Add((global::LandeVio.App.WinUI.SupplierItemRow)item);
        private void VectorAdd_55_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.PurchaseRow>)instance).Add((global::LandeVio.App.WinUI.PurchaseRow)item);
        private void VectorAdd_56_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.PurchaseRow>)instance).Add((global::LandeVio.App.WinUI.PurchaseRow)item);
        private void VectorAdd_59_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.NavItemRow>)instance).Add((global::LandeVio.App.WinUI.NavItemRow)item);
        private void VectorAdd_60_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.NavItemRow>)instance).Add((global::LandeVio.App.WinUI.NavItemRow)item);
        private void VectorAdd_62_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.SaleSummaryRow>)instance).Add((global::LandeVio.App.WinUI.SaleSummaryRow)item);
        private void VectorAdd_63_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.SaleSummaryRow>)instance).Add((global::LandeVio.App.WinUI.SaleSummaryRow)item);
        private void VectorAdd_66_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.CustomerRow>)instance).Add((global::LandeVio.App.WinUI.CustomerRow)item);
        private void VectorAdd_67_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.CustomerRow>)instance).Add((global::LandeVio.App.WinUI.CustomerRow)item);
        private void VectorAdd_70_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.FinanceRow>)instance).Add((global::LandeVio.App.WinUI.FinanceRow)item);
        private void VectorAdd_71_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.FinanceRow>)instance).Add((global::LandeVio.App.WinUI.FinanceRow)item);
        private void VectorAdd_74_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.CustomerDebtRow>)instance).Add((global::LandeVio.App.WinUI.CustomerDebtRow)item);
        private void VectorAdd_75_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.CustomerDebtRow>)instance).Add((global::LandeVio.App.WinUI.CustomerDebtRow)item);
        private void VectorAdd_78_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.SupplierPayableRow>)instance).Add((global::LandeVio.App.WinUI.SupplierPayableRow)item);
        private void VectorAdd_79_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.SupplierPayableRow>)instance).Add((global::LandeVio.App.WinUI.SupplierPayableRow)item);
        private void VectorAdd_82_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.TransferRow>)instance).Add((global::LandeVio.App.WinUI.TransferRow)item);
        private void VectorAdd_83_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.TransferRow>)instance).Add((global::LandeVio.App.WinUI.TransferRow)item);
        private void VectorAdd_86_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.StockLocationRow>)instance).Add((global::LandeVio.App.WinUI.StockLocationRow)item);
        private void VectorAdd_87_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.StockLocationRow>)instance).Add((global::LandeVio.App.WinUI.StockLocationRow)item);
        private void VectorAdd_89_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.ExpiryReminderRow>)instance).Add((global::LandeVio.App.WinUI.ExpiryReminderRow)item);
        private void VectorAdd_90_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::LandeVio.App.WinUI.ExpiryReminderRow>)instance).Add((global::LandeVio.App.WinUI.ExpiryReminderRow)item);
        private void VectorAdd_104_IList(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Controls.TreeViewNode>)instance).Add((global::Microsoft.UI.Xaml.Controls.TreeViewNode)item);

        private List<IXamlMetadataProvider> OtherProviders
            => _otherProviders ??= new List<IXamlMetadataProvider> { new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider() };

        private IXamlType CheckOtherMetadataProvidersForName(string typeName) => CheckOtherMetadataProviders(provider => provider.GetXamlType(typeName));

        private IXamlType CheckOtherMetadataProvidersForType(Type type) => CheckOtherMetadataProviders(provider => provider.GetXamlType(type));

        /// <summary>
        /// A constructible type wins at once; otherwise the last type found is kept.
        /// </summary>
        private IXamlType CheckOtherMetadataProviders(Func<IXamlMetadataProvider, IXamlType> lookup)
        {
            IXamlType found = null;
            foreach (var provider in OtherProviders)
            {
                var xamlType = lookup(provider);
                if (xamlType == null) continue;
                if (xamlType.IsConstructible) return xamlType;
                found = xamlType;
            }

            return found;
        }

        /// <summary>
        /// A long member name is the type's full name, a dot and the property name.
        /// </summary>
        private IXamlMember CreateXamlMember(string longMemberName)
        {
            var dot = longMemberName.LastIndexOf('.');
            var targetType = dot > 0 ? GetXamlTypeByName(longMemberName.Substring(0, dot)) : null;
            var property = targetType?.UnderlyingType?.GetProperty(longMemberName.Substring(dot + 1), BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            return property == null ? null : new XamlMember(this, targetType, property);
        }

        internal IXamlType TypeOf(Type type) => GetXamlTypeByType(type) ?? new XamlSystemBaseType(type.FullName, type);
    }

    internal delegate object Activator();
    internal delegate void StaticInitializer();
    internal delegate void AddToCollection(object instance, object item);
    internal delegate void AddToDictionary(object instance, object key, object item);

    /// <summary>
    /// A type that WinUI itself describes; only its name and runtime type are known here.
    /// </summary>
    internal partial class XamlSystemBaseType : IXamlType
    {
        public XamlSystemBaseType(string fullName, Type underlyingType)
        {
            FullName = fullName;
            UnderlyingType = underlyingType;
        }

        public string FullName { get; }
        public Type UnderlyingType { get; }
        public virtual IXamlType BaseType => null;
        public virtual IXamlType BoxedType => null;
        public virtual IXamlMember ContentProperty => null;
        public virtual bool IsArray => UnderlyingType.IsArray;
        public virtual bool IsBindable => false;
        public virtual bool IsCollection => false;
        public virtual bool IsConstructible => false;
        public virtual bool IsDictionary => false;
        public virtual bool IsMarkupExtension => false;
        public virtual IXamlType ItemType => null;
        public virtual IXamlType KeyType => null;
        public virtual object ActivateInstance() => throw new InvalidOperationException(FullName + " cannot be created from XAML.");
        public virtual void AddToMap(object instance, object key, object item) => throw new InvalidOperationException(FullName + " is not a dictionary.");
        public virtual void AddToVector(object instance, object item) => throw new InvalidOperationException(FullName + " is not a collection.");
        public virtual object CreateFromString(string input) => throw new InvalidOperationException(FullName + " cannot be created from text.");
        public virtual IXamlMember GetMember(string name) => null;
        public virtual void RunInitializer() { }
    }

    /// <summary>
    /// A type of this app or a library it uses, as CreateXamlType describes it.
    /// </summary>
    internal partial class XamlUserType : XamlSystemBaseType
    {
        private readonly XamlTypeInfoProvider _provider;
        private readonly IXamlType _baseType;
        private readonly List<string> _memberNames = new();
        private readonly Dictionary<string, object> _enumValues = new();
        private bool _isBindable;

        public XamlUserType(XamlTypeInfoProvider provider, string fullName, Type fullType, IXamlType baseType)
            : base(fullName, fullType)
        {
            _provider = provider;
            _baseType = baseType;
        }

        public Activator Activator { get; set; }
        public StaticInitializer StaticInitializer { get; set; }
        public AddToCollection CollectionAdd { get; set; }
        public AddToDictionary DictionaryAdd { get; set; }
        public bool IsReturnTypeStub { get; private set; }
        public bool IsLocalType { get; private set; }
        public override IXamlType BaseType => _baseType;
        public override bool IsBindable => _isBindable;
        public override bool IsCollection => CollectionAdd != null;
        public override bool IsConstructible => Activator != null;
        public override bool IsDictionary => DictionaryAdd != null;
        public override IXamlMember ContentProperty => _memberNames.Contains("Content") ? GetMember("Content") : null;

        public override IXamlType ItemType
            => IsCollection && UnderlyingType.IsGenericType ? _provider.TypeOf(UnderlyingType.GetGenericArguments()[0]) : IsCollection || IsDictionary ? _provider.TypeOf(typeof(object)) : null;

        public override IXamlType KeyType => IsDictionary ? _provider.TypeOf(typeof(object)) : null;

        public void SetIsReturnTypeStub() => IsReturnTypeStub = true;
        public void SetIsLocalType() => IsLocalType = true;
        public void SetIsBindable() => _isBindable = true;
        public void AddMemberName(string shortName) => _memberNames.Add(shortName);
        public void AddEnumValue(string name, object value) => _enumValues[name] = value;

        public override object ActivateInstance() => Activator();
        public override void AddToVector(object instance, object item) => CollectionAdd(instance, item);
        public override void AddToMap(object instance, object key, object item) => DictionaryAdd(instance, key, item);
        public override void RunInitializer() => StaticInitializer?.Invoke();
        public override IXamlMember GetMember(string name) => _provider.GetMemberByLongName(FullName + "." + name);

        /// <summary>
        /// Enum text may join several names with commas, as flags do in XAML.
        /// </summary>
        public override object CreateFromString(string input)
        {
            if (_enumValues.Count == 0) return base.CreateFromString(input);
            long value = 0;
            foreach (var part in input.Split(','))
            {
                var name = part.Trim();
                value |= _enumValues.TryGetValue(name, out var named) ? Convert.ToInt64(named) : long.Parse(name);
            }

            return Enum.ToObject(UnderlyingType, value);
        }
    }

    /// <summary>
    /// A public property reached through reflection.
    /// </summary>
    internal partial class XamlMember : IXamlMember
    {
        private readonly XamlTypeInfoProvider _provider;
        private readonly PropertyInfo _property;

        public XamlMember(XamlTypeInfoProvider provider, IXamlType targetType, PropertyInfo property)
        {
            _provider = provider;
            _property = property;
            TargetType = targetType;
        }

        public string Name => _property.Name;
        public IXamlType TargetType { get; }
        public IXamlType Type => _provider.TypeOf(_property.PropertyType);
        public bool IsAttachable => false;
        public bool IsDependencyProperty => false;
        public bool IsReadOnly => !_property.CanWrite;
        public object GetValue(object instance) => _property.GetValue(instance);
        public void SetValue(object instance, object value) => _property.SetValue(instance, value);
    }
}
