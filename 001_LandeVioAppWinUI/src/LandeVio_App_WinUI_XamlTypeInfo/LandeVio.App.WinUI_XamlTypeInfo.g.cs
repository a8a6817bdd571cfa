#pragma warning disable 0105

#if _LandeVio_App_WinUI_UseWindowsUIXamlProjections
using global::Windows.Storage;
using global::Windows.UI.Xaml.Data;
using global::Windows.UI.Xaml.Markup;
using global::Windows.UI.Xaml.Media;
#else
using global::Windows.Storage;
using global::Microsoft.UI.Xaml.Data;
using global::Microsoft.UI.Xaml.Markup;
using global::Microsoft.UI.Xaml.Media;
#endif
using global::System;
using global::System.CodeDom.Compiler;
using global::System.Collections.Generic;
using global::System.Reflection;
using global::System.Runtime.CompilerServices;

namespace LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute( "Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2605")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal partial class XamlTypeInfoProvider
    {
                private string[] _typeNameTable;
        private global::System.Type[] _typeTable;
        private global::System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;
        private global::System.Collections.Generic.Dictionary<string, Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByName;
        private global::System.Collections.Generic.Dictionary<global::System.Type, Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByType;
        private global::System.Collections.Generic.Dictionary<string, Microsoft.UI.Xaml.Markup.IXamlMember> _xamlMembers;

		public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType(global::System.Type type)
		{
			global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
			lock (_xamlTypeCacheByType)
			{
                if (_xamlTypeCacheByType.TryGetValue(type, out xamlType))
                {
                    return xamlType;
                }

                int typeIndex = LookupTypeIndexByType(type);
				if (typeIndex != -1)
				{
                    xamlType = CreateXamlType(typeIndex);

                }

                var userType = xamlType as XamlUserType;
                if (xamlType == null || (userType != null && userType.IsReturnTypeStub && !userType.IsLocalType))
                {
                    var metadataProviderType = CheckOtherMetadataProvidersForType(type);
                    if (metadataProviderType != null && (metadataProviderType.IsConstructible || xamlType == null))
                    {
                        xamlType = metadataProviderType;
                    }
                }

                if (xamlType != null)
                {
                     _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                     _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }

            return xamlType;
        }

		public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByName(string typeName)
		{
			if (string.IsNullOrEmpty(typeName))
			{
				return null;
			}

			global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
			lock (_xamlTypeCacheByType)
			{
                if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
                {
                    return xamlType;
                }

                int typeIndex = LookupTypeIndexByName(typeName);
				if (typeIndex != -1)
				{
                    xamlType = CreateXamlType(typeIndex);

                }

                var userType = xamlType as XamlUserType;
                if (xamlType == null || (userType != null && userType.IsReturnTypeStub && !userType.IsLocalType))
                {
                    var metadataProviderType = CheckOtherMetadataProvidersForName(typeName);
                    if (metadataProviderType != null && (metadataProviderType.IsConstructible || xamlType == null))
                    {
                        xamlType = metadataProviderType;
                    }
                }

                if (xamlType != null)
                {
                     _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                     _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }

            return xamlType;
        }

		public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMemberByLongName(string longMemberName)
		{
			if (string.IsNullOrEmpty(longMemberName))
			{
				return null;
			}

			global::Microsoft.UI.Xaml.Markup.IXamlMember xamlMember;
			lock (_xamlMembers)
			{
                if (_xamlMembers.TryGetValue(longMemberName, out xamlMember))
                {
                    return xamlMember;
                }
                xamlMember = CreateXamlMember(longMemberName);
                if (xamlMember != null)
                {
                    _xamlMembers.Add(longMemberName, xamlMember);
                }
            }

            return xamlMember;
        }

				void InitTypeTables()
        {
            _typeNameTable = new string[105];
            _typeNameTable[0] = "Microsoft.UI.Xaml.Controls.XamlControlsResources";
            _typeNameTable[1] = "Microsoft.UI.Xaml.ResourceDictionary";
            _typeNameTable[2] = "Object";
            _typeNameTable[3] = "Boolean";
            _typeNameTable[4] = "Microsoft.UI.Xaml.Controls.ProgressRing";
            _typeNameTable[5] = "Microsoft.UI.Xaml.Controls.Control";
            _typeNameTable[6] = "Double";
            _typeNameTable[7] = "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings";
            _typeNameTable[8] = "Microsoft.UI.Xaml.DependencyObject";
            _typeNameTable[9] = "Microsoft.UI.Xaml.Controls.ProgressBar";
            _typeNameTable[10] = "Microsoft.UI.Xaml.Controls.Primitives.RangeBase";
            _typeNameTable[11] = "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings";
            _typeNameTable[12] = "LandeVio.App.WinUI.MainWindow";
            _typeNameTable[13] = "Microsoft.UI.Xaml.Window";
            _typeNameTable[14] = "System.Collections.ObjectModel.ObservableCollection`1<String>";
            _typeNameTable[15] = "System.Collections.ObjectModel.Collection`1<String>";
            _typeNameTable[16] = "String";
            _typeNameTable[17] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.DashboardMetricRow>";
            _typeNameTable[18] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.DashboardMetricRow>";
            _typeNameTable[19] = "LandeVio.App.WinUI.DashboardMetricRow";
            _typeNameTable[20] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.DashboardTableRow>";
            _typeNameTable[21] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.DashboardTableRow>";
            _typeNameTable[22] = "LandeVio.App.WinUI.DashboardTableRow";
            _typeNameTable[23] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.ProductRow>";
            _typeNameTable[24] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.ProductRow>";
            _typeNameTable[25] = "LandeVio.App.WinUI.ProductRow";
            _typeNameTable[26] = "LandeVio.Domain.Inventory.Product";
            _typeNameTable[27] = "Microsoft.UI.Xaml.Visibility";
            _typeNameTable[28] = "Microsoft.UI.Xaml.Media.Brush";
            _typeNameTable[29] = "Microsoft.UI.Xaml.Media.ImageSource";
            _typeNameTable[30] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.CartRow>";
            _typeNameTable[31] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.CartRow>";
            _typeNameTable[32] = "LandeVio.App.WinUI.CartRow";
            _typeNameTable[33] = "LandeVio.Domain.Sales.SaleLine";
            _typeNameTable[34] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.InventoryRow>";
            _typeNameTable[35] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.InventoryRow>";
            _typeNameTable[36] = "LandeVio.App.WinUI.InventoryRow";
            _typeNameTable[37] = "LandeVio.Domain.Inventory.InventoryLot";
            _typeNameTable[38] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.AnalyticsCardRow>";
            _typeNameTable[39] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.AnalyticsCardRow>";
            _typeNameTable[40] = "LandeVio.App.WinUI.AnalyticsCardRow";
            _typeNameTable[41] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.MetricBarRow>";
            _typeNameTable[42] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.MetricBarRow>";
            _typeNameTable[43] = "LandeVio.App.WinUI.MetricBarRow";
            _typeNameTable[44] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.ComparisonMetricRow>";
            _typeNameTable[45] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.ComparisonMetricRow>";
            _typeNameTable[46] = "LandeVio.App.WinUI.ComparisonMetricRow";
            _typeNameTable[47] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.SupplierRow>";
            _typeNameTable[48] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.SupplierRow>";
            _typeNameTable[49] = "LandeVio.App.WinUI.SupplierRow";
            _typeNameTable[50] = "LandeVio.Domain.Inventory.Supplier";
            _typeNameTable[51] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.SupplierItemRow>";
            _typeNameTable[52] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.SupplierItemRow>";
            _typeNameTable[53] = "LandeVio.App.WinUI.SupplierItemRow";
            _typeNameTable[54] = "LandeVio.Domain.Inventory.SupplierCatalogItem";
            _typeNameTable[55] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.PurchaseRow>";
            _typeNameTable[56] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.PurchaseRow>";
            _typeNameTable[57] = "LandeVio.App.WinUI.PurchaseRow";
            _typeNameTable[58] = "LandeVio.Domain.Inventory.PurchaseInvoice";
            _typeNameTable[59] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.NavItemRow>";
            _typeNameTable[60] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.NavItemRow>";
            _typeNameTable[61] = "LandeVio.App.WinUI.NavItemRow";
            _typeNameTable[62] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.SaleSummaryRow>";
            _typeNameTable[63] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.SaleSummaryRow>";
            _typeNameTable[64] = "LandeVio.App.WinUI.SaleSummaryRow";
            _typeNameTable[65] = "LandeVio.Domain.Sales.SaleTransaction";
            _typeNameTable[66] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.CustomerRow>";
            _typeNameTable[67] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.CustomerRow>";
            _typeNameTable[68] = "LandeVio.App.WinUI.CustomerRow";
            _typeNameTable[69] = "LandeVio.Domain.Customers.Customer";
            _typeNameTable[70] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.FinanceRow>";
            _typeNameTable[71] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.FinanceRow>";
            _typeNameTable[72] = "LandeVio.App.WinUI.FinanceRow";
            _typeNameTable[73] = "LandeVio.Domain.Finance.FinanceEntry";
            _typeNameTable[74] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.CustomerDebtRow>";
            _typeNameTable[75] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.CustomerDebtRow>";
            _typeNameTable[76] = "LandeVio.App.WinUI.CustomerDebtRow";
            _typeNameTable[77] = "LandeVio.Domain.Finance.CustomerDebtAccount";
            _typeNameTable[78] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.SupplierPayableRow>";
            _typeNameTable[79] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.SupplierPayableRow>";
            _typeNameTable[80] = "LandeVio.App.WinUI.SupplierPayableRow";
            _typeNameTable[81] = "LandeVio.Domain.Finance.SupplierPayable";
            _typeNameTable[82] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.TransferRow>";
            _typeNameTable[83] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.TransferRow>";
            _typeNameTable[84] = "LandeVio.App.WinUI.TransferRow";
            _typeNameTable[85] = "LandeVio.Domain.Network.StockTransfer";
            _typeNameTable[86] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.StockLocationRow>";
            _typeNameTable[87] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.StockLocationRow>";
            _typeNameTable[88] = "LandeVio.App.WinUI.StockLocationRow";
            _typeNameTable[89] = "System.Collections.ObjectModel.ObservableCollection`1<LandeVio.App.WinUI.ExpiryReminderRow>";
            _typeNameTable[90] = "System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.ExpiryReminderRow>";
            _typeNameTable[91] = "LandeVio.App.WinUI.ExpiryReminderRow";
            _typeNameTable[92] = "Int32";
            _typeNameTable[93] = "LibVLCSharp.Platforms.Windows.VideoView";
            _typeNameTable[94] = "LibVLCSharp.Platforms.Windows.VideoView`1<LibVLCSharp.Platforms.Windows.InitializedEventArgs>";
            _typeNameTable[95] = "LibVLCSharp.Platforms.Windows.VideoViewBase";
            _typeNameTable[96] = "String[]";
            _typeNameTable[97] = "System.Array";
            _typeNameTable[98] = "LibVLCSharp.Shared.MediaPlayer";
            _typeNameTable[99] = "LibVLCSharp.Shared.Internal";
            _typeNameTable[100] = "SharpDX.DXGI.AlphaMode";
            _typeNameTable[101] = "System.Enum";
            _typeNameTable[102] = "System.ValueType";
            _typeNameTable[103] = "Microsoft.UI.Xaml.Controls.TreeViewNode";
            _typeNameTable[104] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";

            _typeTable = new global::System.Type[105];
            _typeTable[0] = typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources);
            _typeTable[1] = typeof(global::Microsoft.UI.Xaml.ResourceDictionary);
            _typeTable[2] = typeof(global::System.Object);
            _typeTable[3] = typeof(global::System.Boolean);
            _typeTable[4] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing);
            _typeTable[5] = typeof(global::Microsoft.UI.Xaml.Controls.Control);
            _typeTable[6] = typeof(global::System.Double);
            _typeTable[7] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings);
            _typeTable[8] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
            _typeTable[9] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar);
            _typeTable[10] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase);
            _typeTable[11] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings);
            _typeTable[12] = typeof(global::LandeVio.App.WinUI.MainWindow);
            _typeTable[13] = typeof(global::Microsoft.UI.Xaml.Window);
            _typeTable[14] = typeof(global::System.Collections.ObjectModel.ObservableCollection<string>);
            _typeTable[15] = typeof(global::System.Collections.ObjectModel.Collection<string>);
            _typeTable[16] = typeof(global::System.String);
            _typeTable[17] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.DashboardMetricRow>);
            _typeTable[18] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.DashboardMetricRow>);
            _typeTable[19] = typeof(global::LandeVio.App.WinUI.DashboardMetricRow);
            _typeTable[20] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.DashboardTableRow>);
            _typeTable[21] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.DashboardTableRow>);
            _typeTable[22] = typeof(global::LandeVio.App.WinUI.DashboardTableRow);
            _typeTable[23] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.ProductRow>);
            _typeTable[24] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.ProductRow>);
            _typeTable[25] = typeof(global::LandeVio.App.WinUI.ProductRow);
            _typeTable[26] = typeof(global::LandeVio.Domain.Inventory.Product);
            _typeTable[27] = typeof(global::Microsoft.UI.Xaml.Visibility);
            _typeTable[28] = typeof(global::Microsoft.UI.Xaml.Media.Brush);
            _typeTable[29] = typeof(global::Microsoft.UI.Xaml.Media.ImageSource);
            _typeTable[30] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.CartRow>);
            _typeTable[31] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.CartRow>);
            _typeTable[32] = typeof(global::LandeVio.App.WinUI.CartRow);
            _typeTable[33] = typeof(global::LandeVio.Domain.Sales.SaleLine);
            _typeTable[34] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.InventoryRow>);
            _typeTable[35] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.InventoryRow>);
            _typeTable[36] = typeof(global::LandeVio.App.WinUI.InventoryRow);
            _typeTable[37] = typeof(global::LandeVio.Domain.Inventory.InventoryLot);
            _typeTable[38] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.AnalyticsCardRow>);
            _typeTable[39] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.AnalyticsCardRow>);
            _typeTable[40] = typeof(global::LandeVio.App.WinUI.AnalyticsCardRow);
            _typeTable[41] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.MetricBarRow>);
            _typeTable[42] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.MetricBarRow>);
            _typeTable[43] = typeof(global::LandeVio.App.WinUI.MetricBarRow);
            _typeTable[44] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.ComparisonMetricRow>);
            _typeTable[45] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.ComparisonMetricRow>);
            _typeTable[46] = typeof(global::LandeVio.App.WinUI.ComparisonMetricRow);
            _typeTable[47] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.SupplierRow>);
            _typeTable[48] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.SupplierRow>);
            _typeTable[49] = typeof(global::LandeVio.App.WinUI.SupplierRow);
            _typeTable[50] = typeof(global::LandeVio.Domain.Inventory.Supplier);
            _typeTable[51] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.SupplierItemRow>);
            _typeTable[52] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.SupplierItemRow>);
            _typeTable[53] = typeof(global::LandeVio.App.WinUI.SupplierItemRow);
            _typeTable[54] = typeof(global::LandeVio.Domain.Inventory.SupplierCatalogItem);
            _typeTable[55] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.PurchaseRow>);
            _typeTable[56] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.PurchaseRow>);
            _typeTable[57] = typeof(global::LandeVio.App.WinUI.PurchaseRow);
            _typeTable[58] = typeof(global::LandeVio.Domain.Inventory.PurchaseInvoice);
            _typeTable[59] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.NavItemRow>);
            _typeTable[60] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.NavItemRow>);
            _typeTable[61] = typeof(global::LandeVio.App.WinUI.NavItemRow);
            _typeTable[62] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.SaleSummaryRow>);
            _typeTable[63] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.SaleSummaryRow>);
            _typeTable[64] = typeof(global::LandeVio.App.WinUI.SaleSummaryRow);
            _typeTable[65] = typeof(global::LandeVio.Domain.Sales.SaleTransaction);
            _typeTable[66] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.CustomerRow>);
            _typeTable[67] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.CustomerRow>);
            _typeTable[68] = typeof(global::LandeVio.App.WinUI.CustomerRow);
            _typeTable[69] = typeof(global::LandeVio.Domain.Customers.Customer);
            _typeTable[70] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.FinanceRow>);
            _typeTable[71] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.FinanceRow>);
            _typeTable[72] = typeof(global::LandeVio.App.WinUI.FinanceRow);
            _typeTable[73] = typeof(global::LandeVio.Domain.Finance.FinanceEntry);
            _typeTable[74] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.CustomerDebtRow>);
            _typeTable[75] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.CustomerDebtRow>);
            _typeTable[76] = typeof(global::LandeVio.App.WinUI.CustomerDebtRow);
            _typeTable[77] = typeof(global::LandeVio.Domain.Finance.CustomerDebtAccount);
            _typeTable[78] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.SupplierPayableRow>);
            _typeTable[79] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.SupplierPayableRow>);
            _typeTable[80] = typeof(global::LandeVio.App.WinUI.SupplierPayableRow);
            _typeTable[81] = typeof(global::LandeVio.Domain.Finance.SupplierPayable);
            _typeTable[82] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.TransferRow>);
            _typeTable[83] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.TransferRow>);
            _typeTable[84] = typeof(global::LandeVio.App.WinUI.TransferRow);
            _typeTable[85] = typeof(global::LandeVio.Domain.Network.StockTransfer);
            _typeTable[86] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.StockLocationRow>);
            _typeTable[87] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.StockLocationRow>);
            _typeTable[88] = typeof(global::LandeVio.App.WinUI.StockLocationRow);
            _typeTable[89] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.ExpiryReminderRow>);
            _typeTable[90] = typeof(global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.ExpiryReminderRow>);
            _typeTable[91] = typeof(global::LandeVio.App.WinUI.ExpiryReminderRow);
            _typeTable[92] = typeof(global::System.Int32);
            _typeTable[93] = typeof(global::LibVLCSharp.Platforms.Windows.VideoView);
            _typeTable[94] = typeof(global::LibVLCSharp.Platforms.Windows.VideoView<global::LibVLCSharp.Platforms.Windows.InitializedEventArgs>);
            _typeTable[95] = typeof(global::LibVLCSharp.Platforms.Windows.VideoViewBase);
            _typeTable[96] = typeof(global::System.String[]);
            _typeTable[97] = typeof(global::System.Array);
            _typeTable[98] = typeof(global::LibVLCSharp.Shared.MediaPlayer);
            _typeTable[99] = typeof(global::LibVLCSharp.Shared.Internal);
            _typeTable[100] = typeof(global::SharpDX.DXGI.AlphaMode);
            _typeTable[101] = typeof(global::System.Enum);
            _typeTable[102] = typeof(global::System.ValueType);
            _typeTable[103] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
            _typeTable[104] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>);
        }

                private int LookupTypeIndexByName(string typeName)
        {
            if (_typeNameTable == null)
            {
                InitTypeTables();
            }

            for (int i=0; i<_typeNameTable.Length; i++)
            {
                if (string.CompareOrdinal(_typeNameTable[i], typeName) == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        private int LookupTypeIndexByType(global::System.Type type)
        {
            if (_typeTable == null)
            {
                InitTypeTables();
            }

            for (int i=0; i<_typeTable.Length; i++)
            {
                if (type == _typeTable[i])
                {
                    return i;
                }
            }

            return -1;
        }

                private object Activate_0_XamlControlsResources() { return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources(); }
                private object Activate_4_ProgressRing() { return new global::Microsoft.UI.Xaml.Controls.ProgressRing(); }
                private object Activate_9_ProgressBar() { return new global::Microsoft.UI.Xaml.Controls.ProgressBar(); }
                private object Activate_14_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<string>(); }
                private object Activate_15_Collection() { return new global::System.Collections.ObjectModel.Collection<string>(); }
                private object Activate_17_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.DashboardMetricRow>(); }
                private object Activate_18_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.DashboardMetricRow>(); }
                private object Activate_20_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.DashboardTableRow>(); }
                private object Activate_21_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.DashboardTableRow>(); }
                private object Activate_23_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.ProductRow>(); }
                private object Activate_24_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.ProductRow>(); }
                private object Activate_30_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.CartRow>(); }
                private object Activate_31_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.CartRow>(); }
                private object Activate_34_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.InventoryRow>(); }
                private object Activate_35_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.InventoryRow>(); }
                private object Activate_38_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.AnalyticsCardRow>(); }
                private object Activate_39_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.AnalyticsCardRow>(); }
                private object Activate_41_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.MetricBarRow>(); }
                private object Activate_42_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.MetricBarRow>(); }
                private object Activate_44_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.ComparisonMetricRow>(); }
                private object Activate_45_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.ComparisonMetricRow>(); }
                private object Activate_47_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.SupplierRow>(); }
                private object Activate_48_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.SupplierRow>(); }
                private object Activate_51_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.SupplierItemRow>(); }
                private object Activate_52_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.SupplierItemRow>(); }
                private object Activate_55_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.PurchaseRow>(); }
                private object Activate_56_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.PurchaseRow>(); }
                private object Activate_59_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.NavItemRow>(); }
                private object Activate_60_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.NavItemRow>(); }
                private object Activate_62_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.SaleSummaryRow>(); }
                private object Activate_63_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.SaleSummaryRow>(); }
                private object Activate_66_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.CustomerRow>(); }
                private object Activate_67_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.CustomerRow>(); }
                private object Activate_70_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.FinanceRow>(); }
                private object Activate_71_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.FinanceRow>(); }
                private object Activate_74_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.CustomerDebtRow>(); }
                private object Activate_75_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.CustomerDebtRow>(); }
                private object Activate_78_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.SupplierPayableRow>(); }
                private object Activate_79_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.SupplierPayableRow>(); }
                private object Activate_82_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.TransferRow>(); }
                private object Activate_83_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.TransferRow>(); }
                private object Activate_86_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.StockLocationRow>(); }
                private object Activate_87_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.StockLocationRow>(); }
                private object Activate_89_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.ExpiryReminderRow>(); }
                private object Activate_90_Collection() { return new global::System.Collections.ObjectModel.Collection<global::LandeVio.App.WinUI.ExpiryReminderRow>(); }
                private object Activate_93_VideoView() { return new global::LibVLCSharp.Platforms.Windows.VideoView(); }
                private object Activate_103_TreeViewNode() { return new global::Microsoft.UI.Xaml.Controls.TreeViewNode(); }

        private void StaticInitializer_0_XamlControlsResources() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle); }
        private void StaticInitializer_4_ProgressRing() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle); }
        private void StaticInitializer_7_ProgressRingTemplateSettings() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle); }
        private void StaticInitializer_9_ProgressBar() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar).TypeHandle); }
        private void StaticInitializer_11_ProgressBarTemplateSettings() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings).TypeHandle); }
        private void StaticInitializer_12_MainWindow() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::LandeVio.App.WinUI.MainWindow).TypeHandle); }
        private void StaticInitializer_14_ObservableCollection() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<string>).TypeHandle); }
        private void StaticInitializer_15_Collection() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<string>).TypeHandle); }
        private void StaticInitializer_17_ObservableCollection() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::LandeVio.App.WinUI.DashboardMetricRow>).TypeHandle); }
    }
}

#pragma warning restore 0105
